using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Linq;
using System.Timers;
using AppEngine;
using AppEngine.Lib;

namespace AppEngine.Data.Dao.dbengine
{
    /// <summary>
    /// Class to get information about Database structure, about tables and columns.
    /// </summary>
    public class DataBaseInfo
    {
        /// <summary>
        /// Class that encapsulates SQL information about a Table structure.
        /// </summary>
        public class TableStructureInformation
        {
            private string table_name;
            private string hash;
            private int count_columns;
            private string[] field_names;
            private string[] full_field_names;
            private Type[] field_types;
            private string[] db_type_names;
            private int[] db_string_lengths;
            private bool exist;
            private void read_fields()
            {
                Log.RegisterEvent("Leyendo campos de tabla " + table_name);
                // Lectura directa de información de cabecera. Produce un objeto SQLDataReader de una fila
                using (SqlDataReader reader = SQLOperations.GetReader("SELECT TOP 1 * FROM [" + table_name.Replace("]", "]]") + "];"))
                {
                    count_columns = reader.FieldCount;
                    field_names = new string[count_columns];
                    field_types = new Type[count_columns];
                    full_field_names = new string[count_columns];
                    string field_name;
                    for (int i = 0; i < count_columns; i++)
                    {
                        // Obtención del nombre de campo
                        field_name = reader.GetName(i);
                        field_names[i] = field_name;
                        field_types[i] = reader.GetFieldType(i);
                        full_field_names[i] = table_name + "." + field_name;
                    }
                }
                // The object replaces the cache entry for its own table name. This also happens
                // for objects that were never cached, because the table did not exist.
                DataBaseInfo.cache[table_name] = this;
            }
            /// <summary>
            /// Gets a value indicating whether this table exist in database.
            /// </summary>
            public bool Exist { get { return exist; } }
            /// <summary>
            /// Gets the table hash, used to check changes on table structure.
            /// </summary>
            public string Hash { get { return hash; } }
            /// <summary>
            /// Gets the number of columns in the related database table.
            /// </summary>
            public int CountColumns { get { if (count_columns == 0) read_fields(); return count_columns; } }
            /// <summary>
            /// Gets a data list with the names of the columns in the related database table, ordered by the number of the position in the related table.
            /// </summary>
            public string[] ColumnNames { get { if (count_columns == 0) read_fields(); return field_names; } }
            /// <summary>
            /// Gets a data list with the full names [tablename.fieldname] of the columns in the related database table, ordered by the number of the position in the related table.
            /// </summary>
            public string[] ColumnFullNames { get { if (count_columns == 0) read_fields(); return full_field_names; } }
            /// <summary>
            /// Gets a data list with the data types [in net] of the columns in the related database table, ordered by the number of the position in the related table.
            /// </summary>
            public System.Type[] ColumnTypes { get { if (count_columns == 0) read_fields(); return field_types; } }
            /// <summary>
            /// Gets a data list with the data types [in db] of the columns in the related database table, ordered by the number of the position in the related table.
            /// </summary>
            public string[] DBColumnTypes { get {
                    if (db_type_names == null)
                    {
                        using (DataTable dt = SQLOperations.GetSchema(SqlClientMetaDataCollectionNames.Columns, new string[] { null, null, table_name, null }))
                        {
                            int rows = dt.Rows.Count;
                            // An empty schema result is returned without being cached, so the
                            // schema is queried again on the next read.
                            if (rows <= 0)
                                return new string[] { };
                            db_type_names = new string[rows];
                            foreach (DataRow row in dt.Rows)
                            {
                                // ORDINAL_POSITION is 1-based, so column n goes to slot n-1. The
                                // array is sized from the row count, so ordinals with gaps would
                                // overflow it.
                                db_type_names[(int)row[4] - 1] = (string)row[7];
                            }
                        }
                    }
                    return db_type_names;
                }
            }
            /// <summary>
            /// Gets a data list with the string data types length of the columns in the related database table, ordered by the number of the position in the related table.
            /// </summary>
            public int[] DBColumnStringLength { get {
                    if (db_string_lengths == null)
                    {
                        using (DataTable dt = SQLOperations.GetSchema(SqlClientMetaDataCollectionNames.Columns, new string[] { null, null, table_name, null }))
                        {
                            int rows = dt.Rows.Count;
                            if (rows <= 0)
                                return new int[] { };
                            db_string_lengths = new int[rows];
                            foreach (DataRow row in dt.Rows)
                            {
                                object v = row[8];
                                // CHARACTER_MAXIMUM_LENGTH is NULL for types that are not strings,
                                // and those are stored as 0. SQL Server reports max types as -1.
                                if (System.DBNull.Value.Equals(v))
                                    v = 0;
                                db_string_lengths[(int)row[4] - 1] = (v!=null) ? (int)v : 0;
                            }
                        }
                    }
                    return db_string_lengths;
                }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="TableStructureInformation"/> class, setting the table name.
            /// </summary>
            /// <param name="TableName">Name of the Table.</param>
            public TableStructureInformation(string TableName)
            {
                table_name = TableName;
                count_columns = 0;
                hash = string.Empty;
                field_names = null;
                field_types = null;
                full_field_names = null;
                db_type_names = null;
                db_string_lengths = null;
                exist = false;

                // Comprobacion de que existe la tabla
                try {
                    // A failure to read the schema is logged and then treated as "table does not
                    // exist".
                    using (DataTable dt = SQLOperations.GetSchema(SqlClientMetaDataCollectionNames.Tables, new string[] { null, null, TableName, null }))
                    {
                        exist = (dt.Rows.Count > 0);
                    }
                }catch(Exception w) {
                    Log.RegisterEvent("Error al obtener esquemda de tabla", w, Log.RegisterEventType.Error);
                }
                if (!exist)
                    return;

                // Comprobacion de cambios
                DateTime modify = (DateTime)SQLOperations.GetUniqueValue("SELECT modify_date FROM SYS.tables WHERE name = '" + TableName.Replace("'", "''") + "'");
                // The hash depends only on the last-change date formatted to the second.
                // Check_tables_Elapsed compares it using the same format.
                hash = Lib.Crypto.GetMD5(modify.ToString("yyyyMMMdd_HHmmss"));
            }
        }

        static Dictionary<string, TableStructureInformation> cache;
        private const string HASH_DATETIME_FORMAT = "yyyyMMMdd_HHmmss";
        private const int SCHEMA_TABLE_NAME = 2;
        private const int SCHEMA_COLUMN_NAME = 3;
        private const int SCHEMA_ORDINAL_POSITION = 4;
        private const int SCHEMA_DATA_TYPE = 7;
        private const int SCHEMA_CHARACTER_MAXIMUM_LENGTH = 8;
        /// <summary>
        /// Initializes the <see cref="DataBaseInfo"/> class, setting the static timer for structure check it changes.
        /// </summary>
        static DataBaseInfo()
        {
            cache = null;
            // Minutes from configuration, with a default of 60; 60 gives 3,600,000 ms. The timer
            // runs Check_tables_Elapsed on that period.
            System.Timers.Timer time_check = new System.Timers.Timer((1000*60) * AppEngine.Settings.ConfigurationManager.GetInt("DatabaseStructureChecks",60));
            time_check.Elapsed += Check_tables_Elapsed;
            time_check.Start();
        }
        /// <summary>
        /// Resets the cache of table information, obtained from query last change date to table schema and stored into a dictionary.
        /// </summary>
        public static void ResetState()
        {
            cache = new Dictionary<string, TableStructureInformation>();
        }
        private static void Check_tables_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Throws if the cache is still null, which is the case until the first lookup or
            // ResetState.
            if (cache.Count <= 0)
                return;
            const string DATETIME_FORMAT = "yyyyMMMdd_HHmmss";
            string name;
            DateTime changed;
            TableStructureInformation tsi;
            // Only the 10 tables changed most recently are checked, so a changed table outside
            // those 10 keeps its stale entry.
            using (DataTable dt = SQLOperations.GetData("SELECT top 10 name, modify_date FROM SYS.tables ORDER BY modify_date DESC"))
            {
                foreach (DataRow row in dt.Rows)
                {
                    name = (string)row[0];
                    changed = (DateTime)row[1];
                    if (cache.TryGetValue(name, out tsi))
                    {
                        if (tsi.Hash != Lib.Crypto.GetMD5(changed.ToString(DATETIME_FORMAT)))
                        {
                            // Only entries whose stored hash differs from the new one are dropped;
                            // they are read again on the next lookup.
                            cache.Remove(name);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Gets the table information.
        /// </summary>
        /// <param name="table_name">Name of the table.</param>
        /// <returns>TableStructureInformation.</returns>
        public static TableStructureInformation GetTableInformation(string table_name)
        {
            if (string.IsNullOrEmpty(table_name))
                return new TableStructureInformation("no_table");
            if (cache == null)
                cache = new Dictionary<string, TableStructureInformation>();
            // Cache keys are case-sensitive, so the same table written with different casing is
            // read and cached once for each spelling.
            if (cache.ContainsKey(table_name))
                return cache[table_name];

            TableStructureInformation tabla = new TableStructureInformation(table_name);

            // Intento de guardar en la caché
            if(tabla.Exist)
            {
                try
                {
                    cache[table_name] = tabla;
                }
                catch (Exception e) // No se guarda en caché, pero no se interrumpe el proceso normal de ejecución. Se lanza aviso de posible error grave.
                {
                    Log.GetLog("DataBaseInfo::TableStructureInformation.GetTableInformation(table_name)"
                        ,"No es posible guardar en caché información de la tabla. Se reinicializa el Diccionario contenedor", Log.RegisterEventType.Error)
                                .AddException(e).WriteLog(false);
                    // The cache is cleared after a failed store, so all table information is read
                    // again.
                    cache = new Dictionary<string,TableStructureInformation>(); // Se inicializa el diccionario
                }
            }
             return tabla; // Se devuelve el valor consultado en la BBDD
        }

    }
}
