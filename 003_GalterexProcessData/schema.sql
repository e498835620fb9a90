-- Tables of Galterex.Process.Data (SQL Server). Each T* class reads and writes the table named as its
-- Dao class without the "Table" prefix; the columns follow the nested Fields enum of that class.

CREATE TABLE [FasecoldaSchedule] (
    [_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [_Description] NVARCHAR(256) NULL,
    [_ParameterInfo] NVARCHAR(256) NULL,
    [_IsEnabled] BIT NULL,
    [_IsDeleted] BIT NULL,
    [_Indefinitely] BIT NULL,
    [_StartDate] DATETIME NULL,
    [_EndDate] DATETIME NULL,
    [_ScheduleDays] INT NULL,
    [_StartTime] INT NULL,
    [_ClearData] BIT NULL,
    [_Avaliable] BIT NULL,
    [_Date] DATETIME NULL
);

CREATE TABLE [FasecoldaScheduleLastExecution] (
    [_ID] INT PRIMARY KEY,
    [_LastExecution] DATETIME NULL
);

CREATE TABLE [Module] (
    [_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [_Name] NVARCHAR(256) NULL,
    [_Description] NVARCHAR(256) NULL,
    [_Available] BIT NULL
);

CREATE TABLE [UserModule] (
    [_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [_ID_User] INT NULL,
    [_ID_Module] INT NULL
);

CREATE TABLE [AppUser] (
    [_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [_Name] NVARCHAR(256) NULL,
    [_IsEnabled] BIT NULL
);

CREATE TABLE [TokenizerUser] (
    [_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [_KeyName] NVARCHAR(256) NULL,
    [_KeyValue] NVARCHAR(256) NULL,
    [_IsEnabled] BIT NULL,
    [_DCreated] DATETIME NULL
);

CREATE TABLE [TokenizerToken] (
    [_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [_ID_TokenizerUser] INT NULL,
    [_Token] NVARCHAR(256) NULL,
    [_Hash] NVARCHAR(256) NULL,
    [_IsExpired] BIT NULL,
    [_DCreated] DATETIME NULL,
    [_LastUse] DATETIME NULL,
    [_UseCount] INT NULL
);

CREATE TABLE [AppConfiguration] (
    [_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [_Module] NVARCHAR(256) NULL,
    [_Name] NVARCHAR(256) NULL,
    [_Value] NVARCHAR(256) NULL
);

CREATE TABLE [FasecoldaCambiosGuia] (
    [_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [_RowGroup] NVARCHAR(256) NULL,
    [_DCreated] DATETIME NULL,
    [_ProcState] INT NULL,
    [_Field_novedad] NVARCHAR(256) NULL,
    [_Field_marca] NVARCHAR(256) NULL,
    [_Field_clase] NVARCHAR(256) NULL,
    [_Field_codigo] NVARCHAR(256) NULL,
    [_Field_homoloCodigo] NVARCHAR(256) NULL,
    [_Field_referenciaUno] NVARCHAR(256) NULL,
    [_Field_referenciaDos] NVARCHAR(256) NULL,
    [_Field_referenciaTres] NVARCHAR(256) NULL,
    [_Field_peso] NVARCHAR(256) NULL,
    [_Field_servicioId] NVARCHAR(256) NULL,
    [_Field_servicio] NVARCHAR(256) NULL,
    [_Field_bcpp] NVARCHAR(256) NULL,
    [_Field_importadoMostrar] NVARCHAR(256) NULL,
    [_Field_potencia] NVARCHAR(256) NULL,
    [_Field_tipoCaja] NVARCHAR(256) NULL,
    [_Field_cilindraje] NVARCHAR(256) NULL,
    [_Field_nacionalidad] NVARCHAR(256) NULL,
    [_Field_capacidadPasajeros] NVARCHAR(256) NULL,
    [_Field_capacidadCarga] NVARCHAR(256) NULL,
    [_Field_puertas] NVARCHAR(256) NULL,
    [_Field_aireAcondicionadoMostrar] NVARCHAR(256) NULL,
    [_Field_ejes] NVARCHAR(256) NULL,
    [_Field_estadoId] NVARCHAR(256) NULL,
    [_Field_combustible] NVARCHAR(256) NULL,
    [_Field_transmision] NVARCHAR(256) NULL,
    [_Field_um] BIT NULL,
    [_Field_pesoCategoria] NVARCHAR(256) NULL
);

CREATE TABLE [FasecoldaCambiosGuiaModelo] (
    [_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [_ID_FasecoldaCambiosGuia] INT NULL,
    [_RowGroup] NVARCHAR(256) NULL,
    [_DCreated] DATETIME NULL,
    [_Model] INT NULL,
    [_estado] NVARCHAR(256) NULL,
    [_valor] FLOAT NULL
);
