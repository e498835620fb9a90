/*
 * Copies one group of guide records and their per-year model values into an Oracle table.
 * ProcessOnOsiris opens the connection, optionally clears the table through RecreateTable, and
 * groups the models by guide id. It then flattens each guide into an OsirisRecord with one column
 * per model year. Records go to ExecuteOnOracle in batches of ten, and each batch is sent as one
 * generated PL/SQL block that updates by f_codigo or inserts. After every batch, the guides'
 * processing state becomes 2 on success or 3 on failure and is saved in bulk.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Galterex.Process.Data.Dao;
using Galterex.Process.Data;
using AppEngine.Data;
using AppEngine.Data.Dao.dbengine;

using System.Text.RegularExpressions;
using System.Data;

namespace ConsultaFasecolda
{
    public partial class FasecoldaInfo
    {
        // estadísticas de operación
        public Int64 TotalMillisecondsElapsed
        {
            // Adds up every entry of times; with no entries the total is 0.
            get
            {
                Int64 accum = 0;
                foreach (Int64 ms in times)
                    accum += ms;
                return accum;
            }
        }
        /// <summary>
        /// Uses integer division, so the average is truncated: timings of 10, 20 and 25 ms give 55
        /// / 3 = 18.
        /// </summary>
        public Int64 AVGMillisecondsElapsed
        {
            get
            {
                Int64 accum = 0;
                foreach (Int64 ms in times)
                    accum += ms;
                // With no timings recorded the average is 0.
                return times.Count == 0 ? 0 : accum / times.Count;
            }
        }
        public Int32 PageLoaded { get; private set; }

        /// <summary>
        /// row_group selects which guide and model rows are loaded, and clear_before asks for the
        /// target table to be emptied or recreated first. The steps run in a fixed order: connect,
        /// optional console test, clear, load the rows, then build the records and flush them in
        /// batches.
        /// </summary>
        public void ProcessOnOsiris(String row_group, Boolean clear_before)
        {
            // años
            Int32 year_actual = Configurations.getLocalDate(DateTime.UtcNow).Year; // año actual
            // The current year comes from the local date, not UTC, so near New Year the local
            // calendar decides it. If the local year is 2025, year_plus_1 is 2026, and the model
            // loop treats 2026 models as next-year models.
            Int32 year_plus_1 = year_actual + 1; // siguiente año

            MainController.WriteLog(
                "FasecoldaInfo.ProcessOnOsiris()"
                , "Conectando base de datos ORACLE"
                , false
                , null);

            // crear conexión
            DBOracle db = new DBOracle(DBOracle.BuildConnectionString(
                oracle_host
                , oracle_ssid
                , oracle_user
                , oracle_pwd
                , oracle_port));

            // prueba de conexión
            MainController.WriteLog("TestOracleConnection()"
                , "Parametrización base de datos ORACLE"
                , false
                , new Dictionary<String, String>()
                {
                    { "Host", oracle_host }
                    , { "SSID", oracle_ssid }
                    , { "Port", oracle_port.ToString() }
                    , { "User", oracle_user }
                    , { "Pwd", new String('*', oracle_pwd.Length) }
                    , { "Table", oracle_table }
                }
            );

            // In console mode only, a test query against dual shows that the connection works and
            // prints each column padded to 15 characters. An exception here is only printed, and
            // processing goes on either way.
            if (MainController.IsConsole)
            {
                Console.WriteLine();
                Console.WriteLine();
                try
                {
                    Console.WriteLine("Ejecutando consulta de pruebas:");
                    Console.WriteLine();

                    // The using block disposes the DataTable after printing.
                    using (DataTable table = db.Data("select * from dual"))
                    {
                        foreach (DataColumn column in table.Columns)
                            Console.Write(String.Format("{0,-15} |", column.ColumnName));
                        foreach (DataRow row in table.Rows)
                        {
                            Console.WriteLine();
                            foreach (Object value in row.ItemArray)
                                Console.Write(String.Format("{0,-15} |", value.ToString()));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception:");
                    Console.WriteLine(ex.Message);
                }
                Console.WriteLine();
                Console.WriteLine();
            }

            // limpieza de tabla
            if (clear_before)
            {
                MainController.WriteLog("FasecoldaInfo.ProcessOnOsiris()"
                    , String.Format("[{0}] Ejecutando limpieza de datos previos en ORACLE", schedule._ID)
                    , false
                    , new Dictionary<String, String>()
                    {
                        { "Group", row_group }
                    });
                try
                {
                    // Failures while clearing are logged and processing continues: records are
                    // then upserted into whatever table state is left, marked as a partial load.
                    RecreateTable(db);
                }
                catch (Exception ex)
                {
                    MainController.WriteLog(
                        "FasecoldaInfo.ProcessOnOsiris()"
                        , String.Format("[{0}] Error al ejecutar limpieza de datos previos en ORACLE", schedule._ID)
                        , true
                        , new Dictionary<String, String>()
                        {
                            { "Group", row_group }
                            , { "exception", ex.Message }
                        }
                    );
                    // Resetting the flag makes every record below carry f_parcial = "SI", because
                    // the table state is no longer known to be clean.
                    clear_before = false;
                }
            }

            MainController.WriteLog(
                "FasecoldaInfo.ProcessOnOsiris()"
                , String.Format("[{0}] Obtener lista de registros para procesamiento ORACLE", schedule._ID)
                , false
                , null);
            // buscar lista de registros
            TFasecoldaCambiosGuia[] lista_guias = TFasecoldaCambiosGuia.GetList(row_group);

            // buscar los modelos
            Dictionary<Int32, List<TFasecoldaCambiosGuiaModelo>> guia_modelo = new Dictionary<Int32, List<TFasecoldaCambiosGuiaModelo>>();
            // Builds a lookup from guide id to that guide's models, keeping the order GetList
            // returned them in. That order matters because later models in the loop below can
            // overwrite earlier ones. A guide with no models gets no year columns.
            foreach (TFasecoldaCambiosGuiaModelo modelo in TFasecoldaCambiosGuiaModelo.GetList(row_group))
            {
                if (!guia_modelo.ContainsKey(modelo._ID_FasecoldaCambiosGuia))
                    guia_modelo[modelo._ID_FasecoldaCambiosGuia] = new List<TFasecoldaCambiosGuiaModelo>();

                // If adding a model fails, the failure is logged and only that model is dropped;
                // the loop continues with the next one.
                try
                {
                    guia_modelo[modelo._ID_FasecoldaCambiosGuia].Add(modelo);
                }
                catch (Exception ex)
                {
                    MainController.WriteLog("FasecoldaInfo.ProcessOnOsiris()"
                        , String.Format("[{0}] Memory Error. Error al agregar modelo a diccionario de guía.", schedule._ID)
                        , true
                        , new Dictionary<String, String>()
                        {
                            { "Group", row_group }
                            , { "exception", ex.Message }
                        });
                }
            }

            // recorrer registros para guardar informacion
            MainController.WriteLog(
                "FasecoldaInfo.ProcessOnOsiris()"
                , String.Format("[{0}] Procesando {1} registros", schedule._ID, lista_guias.Length)
                , false
                , null);
            // Counts the guides handled so far; it drives the flush every ten guides.
            Int32 numero_registros = 0;

            // control para actualizar en bloque
            List<TFasecoldaCambiosGuia> guide_to_update = new List<TFasecoldaCambiosGuia>();
            // planificador_list and guide_to_update grow together, one entry per guide, so each
            // batch sends its records and marks the matching guides.
            List<OsirisRecord> planificador_list = new List<OsirisRecord>();

            foreach (TFasecoldaCambiosGuia guia in lista_guias)
            {
                // crear nuevo registro para guardar valores
                OsirisRecord r = new OsirisRecord();

                // cargar campos desde tabla de planificación 1 a 1
                r.Field("f_registro", Configurations.getLocalDate(guia._DCreated).ToString("dd/MM/yyyy HH:mm:ss"));
                // "NO" only when clearing was requested and succeeded; otherwise "SI".
                r.Field("f_parcial", !clear_before ? "SI" : "NO");
                r.Field("f_novedad", guia._Field_novedad);
                r.Field("f_marca", guia._Field_marca);
                r.Field("f_clase", guia._Field_clase);
                r.Field("f_codigo", guia._Field_codigo);
                r.Field("f_homolocodigo", guia._Field_homoloCodigo);
                r.Field("f_referencia1", guia._Field_referenciaUno);
                r.Field("f_referencia2", guia._Field_referenciaDos);
                r.Field("f_referencia3", guia._Field_referenciaTres);
                r.Field("f_peso", guia._Field_peso);
                r.Field("f_idservicio", guia._Field_servicioId);
                r.Field("f_servicio", guia._Field_servicio);
                r.Field("f_bcpp", guia._Field_bcpp);
                r.Field("f_importado", guia._Field_importadoMostrar);
                r.Field("f_potencia", guia._Field_potencia);
                r.Field("f_tipocaja", guia._Field_tipoCaja);
                r.Field("f_cilindraje", guia._Field_cilindraje);
                r.Field("f_nacionalidad", guia._Field_nacionalidad);
                r.Field("f_capacidadpasajeros", guia._Field_capacidadPasajeros);
                r.Field("f_capacidadcarga", guia._Field_capacidadCarga);
                r.Field("f_puertas", guia._Field_puertas);
                r.Field("f_aireacondicionado", guia._Field_aireAcondicionadoMostrar);
                r.Field("f_ejes", guia._Field_ejes);
                r.Field("f_estado", guia._Field_estadoId);
                r.Field("f_combustible", guia._Field_combustible);
                r.Field("f_transmision", guia._Field_transmision);
                // f_um also decides which model values are accepted in the year loop below.
                r.Field("f_um", guia._Field_um);
                r.Field("f_pesocategoria", guia._Field_pesoCategoria);

                // recorrer modelos
                if (guia_modelo.ContainsKey(guia._ID))
                {
                    // Each model fills a column named after its year, such as f_2023. Example with
                    // year_actual 2025: a 2023 USADO model is copied at once. A 2025 NUEVO model
                    // is copied only if f_2025 is still unset. A 2024 NUEVO model is copied only
                    // when f_um is true.
                    foreach (TFasecoldaCambiosGuiaModelo modelo in guia_modelo[guia._ID])
                    {
                        // cargar campos desde tabla de modelos
                        String f_field_name = "f_" + modelo._Model.ToString();

                        // First case: a used model of this year or an earlier one is always
                        // copied.
                        if ((modelo._Model <= year_actual && modelo._estado == USADO))
                        {
                            // solo obtener los usados de años anteriores
                            // Es una versión que no fuá modificada, se puede copiar directamente
                            r.Model(f_field_name, modelo._valor);
                        }
                        else if (modelo._Model == year_actual && !r.Exist(f_field_name))
                        {
                            // si el modelo de año actual es NUEVO y no ha sido reportado
                            // significa que el modelo disponible es un nuevo, se debe cargar

                            // cargar "usado" o "nuevo" del año actual
                            r.Model(f_field_name, modelo._valor);
                        }
                        else
                        {
                            // Next-year models first get 0d written, so a 2026 NUEVO model on a
                            // guide without UM leaves 0 in f_2026.
                            if (modelo._Model == year_plus_1)
                            {
                                // siguiente año. 
                                // si existe modelo usado y nuevo debería tomarse el nuevo. 
                                // por lo tanto, si se lee el usado omitirlo. El nuevo reemplaza

                                r.Model(f_field_name, 0d);

                                // With UM active, a next-year USADO value is written and the rest
                                // of the checks are skipped.
                                if (guia._Field_um && modelo._estado == USADO)
                                {
                                    // si la UM está activa y el estado es USADO
                                    r.Model(f_field_name, modelo._valor);
                                    continue;
                                }
                            }

                            // Here a USADO value is always accepted, and a NUEVO value only when
                            // the guide has UM. This covers both a current-year model that the
                            // second case rejected and a next-year model without UM.
                            if (modelo._estado == USADO || (modelo._estado == NUEVO && guia._Field_um))
                                // cargar modelo USADO de años anteriores
                                // se acepta nuevos del siguiente año si existe un registro UM --> (año+1 null, año+1 usado, año null, año+1 usado)
                                r.Model(f_field_name, modelo._valor);
                        }
                    }
                }

                // marcar campo de procesamiento nuevo
                numero_registros++;
                // State 1 marks the guide as in progress. ExecuteOnOracle later changes it to 2 or
                // 3 and saves it.
                guia._ProcState = 1;
                guide_to_update.Add(guia);
                planificador_list.Add(r);

                // With 23 guides, batches go out after guides 10 and 20, and the last 3 are sent
                // after the loop.
                if (numero_registros % 10 == 0)
                {
                    // ejecutar cada 10 registros

                    // query a osiris
                    ExecuteOnOracle(db, row_group, planificador_list, guide_to_update);

                    // limpiar control de registros en procesamiento
                    guide_to_update.Clear();
                    // Clearing both lists after each flush keeps a batch from resending records or
                    // remarking guides from earlier batches.
                    planificador_list.Clear();
                }
            }
            
            // si hay registros, realizar guardado ORACLE
            if (planificador_list.Count > 0)
                ExecuteOnOracle(db, row_group, planificador_list, guide_to_update);

            // fin
            MainController.WriteLog("FasecoldaInfo.ProcessOnOsiris()"
                , "Procesamiento ORACLE finalizado"
                , false
                , null);
        }


        /// <summary>
        /// When use_droptable is set, the table is dropped and recreated from OsirisRecord's field
        /// definitions. A failed DROP is logged and the CREATE is still attempted, and a CREATE
        /// failure propagates to the caller. Otherwise only the rows are deleted and the structure
        /// is kept; a failed DELETE is logged and propagates too.
        /// </summary>
        private void RecreateTable(DBOracle dbOracle)
        {
            // use_droptable chooses between recreating the structure and deleting only the rows.
            if (use_droptable)
            {
                try
                {
                    MainController.WriteLog("FasecoldaInfo.RecreateTable()"
                        , "Eliminando Table [" + oracle_table + "] en ORACLE"
                        , false
                        , null);
                    // A failing DROP, for example when the table does not exist, is logged, and
                    // the CREATE below still runs.
                    dbOracle.Execute("DROP TABLE " + oracle_table);
                    MainController.WriteLog("FasecoldaInfo.RecreateTable()"
                        , "Table [" + oracle_table + "] eliminada"
                        , false
                        , null);
                }
                catch (Exception ex)
                {
                    MainController.WriteLog("FasecoldaInfo.RecreateTable()"
                        , "Error al eliminar Table [" + oracle_table + "]"
                        , true
                        , new Dictionary<String, String>()
                        {
                            { "exception", ex.Message }
                        });
                }

                MainController.WriteLog("FasecoldaInfo.RecreateTable()"
                    , "Creando Table [" + oracle_table + "] en ORACLE"
                    , false
                    , null);
                // Columns come from OsirisRecord.CreateTableFields. The same text is used for the
                // PL/SQL record type in ExecuteOnOracle, so the table and the record type have the
                // same columns. An exception here reaches ProcessOnOsiris, which then marks the
                // load as partial.
                dbOracle.Execute(
                    "CREATE TABLE " + oracle_table + "("
                    + OsirisRecord.CreateTableFields()
                    + ")");
                MainController.WriteLog("FasecoldaInfo.RecreateTable()"
                    , "Table [" + oracle_table + "] creada"
                    , false
                    , null);
            }
            else
            {
                try
                {
                    MainController.WriteLog("FasecoldaInfo.RecreateTable()"
                        , "Eliminando Información [" + oracle_table + "] en ORACLE. Se mantiene estructura"
                        , false
                        , null);
                    // Removes all rows but keeps the columns.
                    dbOracle.Execute("DELETE FROM " + oracle_table);
                    MainController.WriteLog("FasecoldaInfo.RecreateTable()"
                        , "Información en Table [" + oracle_table + "] eliminada"
                        , false
                        , null);
                }
                catch (Exception ex)
                {
                    MainController.WriteLog("FasecoldaInfo.RecreateTable()"
                        , "Error al eliminar Información en Table [" + oracle_table + "]"
                        , true
                        , new Dictionary<String, String>()
                        {
                            { "exception", ex.Message }
                        });
                    // Rethrowing lets ProcessOnOsiris notice the failure and mark the records as
                    // partial.
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds one anonymous PL/SQL block for the whole batch, runs it, then records the outcome
        /// on the matching guides and saves them. Errors are logged here and not rethrown, so the
        /// caller's loop goes on with the next batch.
        /// </summary>
        private void ExecuteOnOracle(DBOracle dbOracle, String row_group, List<OsirisRecord> list, List<TFasecoldaCambiosGuia> guide_to_update)
        {
            MainController.WriteLog("FasecoldaInfo.ProcessOnOsiris()"
                , String.Format("[{0}] Lanzando guardado en ORACLE", schedule._ID)
                , false
                , null);

            StringBuilder values = new StringBuilder();

            // Each record renders its own text for position i, from 0 to Count - 1, one per line.
            // The block's loop later reads v_records(i) from FIRST to LAST.
            for (int i = 0; i < list.Count; i++)
                values.Append(list[i].v_record(i)).Append("\n");

            StringBuilder on_update = new StringBuilder();
            StringBuilder on_fields = new StringBuilder();
            StringBuilder on_values = new StringBuilder();

            foreach (String fieldname in OsirisRecord.ListTableFields)
            {
                // In the UPDATE, NVL keeps the column's existing value when the incoming field is
                // null, so a partial record does not blank out stored data.
                on_update.Append("\n" + fieldname + " = NVL(v_records(i)." + fieldname + ", " + fieldname + "),");
                on_fields.Append(fieldname + ",");
                // In the INSERT, a null incoming field falls back to ''.
                on_values.Append("\nNVL(v_records(i)." + fieldname + ", ''),");
            }
            // The "--END--" marker sits after the trailing comma, so Replace(",--END--", "")
            // removes that last comma. For example, "a,b,--END--" becomes "a,b".
            on_update.Append("--END--");
            on_fields.Append("--END--");
            on_values.Append("--END--");

            // Declared outside the try so the catch can log the exact text that failed.
            String oracle_exec = String.Empty;
            // Inside the block, each record first tries an UPDATE matched on f_codigo. When
            // SQL%ROWCOUNT is 0 it inserts instead, so f_codigo acts as the upsert key. The block
            // commits at its end.
            try
            {
                // ejecutar query a osiris
                oracle_exec ="DECLARE\n"
                        + "	TYPE t_record_type IS RECORD ("
                        + OsirisRecord.CreateTableFields()
                        + ");\n"
                        + "	TYPE t_records_type IS TABLE OF t_record_type INDEX BY BINARY_INTEGER;\n"
                        + "	v_records t_records_type;\n"
                        + "	v_count NUMBER;\n"
                        + "BEGIN\n"
                        + values.ToString()
                        + "\n\n"
                        + "FOR i IN v_records.FIRST .. v_records.LAST LOOP\n"
                        + "UPDATE " + oracle_table + " SET"

                        // campos a actualizar
                        + on_update.Replace(",--END--", String.Empty)
                        + "\nWHERE f_codigo = v_records(i).f_codigo;\n"
                        + "\nIF SQL%ROWCOUNT = 0 THEN\n"
                        + String.Format("INSERT INTO {0}({1})\n", oracle_table, on_fields.Replace(",--END--", String.Empty))
                        + "VALUES ("
                        + on_values.Replace(",--END--", String.Empty)
                        + ");\n"
                        + "END IF;\n"
                        + "END LOOP;\n"
                        + "COMMIT;\n"
                        + "END;";
                // The count logged below is whatever Execute returns for the block.
                Int32 afected = dbOracle.Execute(oracle_exec);

                // marcar proceso de actualización
                foreach (var g in guide_to_update)
                    g._ProcState = 2;

                MainController.WriteLog("FasecoldaInfo.ProcessOnOsiris()", String.Format("Guardado en ORACLE existoso. {0} rows changed", afected), false, null);
            }
            catch (Exception ex)
            {
                // marcar con error
                foreach (var g in guide_to_update)
                    g._ProcState = 3;

                MainController.WriteLog("FasecoldaInfo.ProcessOnOsiris()"
                    , String.Format("[{0}] Error al guardar modelos de Guia en OSIRIS", schedule._ID)
                    , true
                    , new Dictionary<String, String>()
                    {
                        { "Group", row_group }
                        , { "exception", ex.Message }
                        , { "query", oracle_exec }
                    });
            }
            finally
            {
                // The finally block saves the states whether the Oracle step succeeded (2) or
                // failed (3). A failed save is logged and not rethrown, so the next batch still
                // runs.
                try
                {
                    // actualizar proceso
                    TableBase.Update_Massive(guide_to_update.ToArray());
                }
                catch (Exception ex)
                {
                    MainController.WriteLog(
                        "FasecoldaInfo.ProcessOnOsiris()"
                        , String.Format("[{0}] Error en TFasecoldaCambiosGuia.Update_Massive", schedule._ID)
                        , true
                        , new Dictionary<String, String>()
                        {
                            { "Count", guide_to_update.Count.ToString() }
                            , { "exception", ex.Message }
                        });
                }
            }
        }

    }
}
