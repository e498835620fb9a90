using AppEngine.Data.Dao.dbengine;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace AppEngine.Data
{
    /// <summary>
    /// Class to create SQL statements based on a DataBase Table.
    /// </summary>
    [DebuggerNonUserCode]
    public sealed class TableInfo
    {


        /// <summary>
        /// Initializes a new instance of the <see cref="TableInfo"/> class.
        /// </summary>
        /// <param name="table_name">Name of the Table.</param>
        [DebuggerNonUserCode]
        public TableInfo(string table_name)
        {

            TableName = table_name;
            logquery = null;
            q = new StringBuilder();
            // The check goes through the shared table cache, so an existing table is read and
            // cached when the object is constructed.
            if (!DataBaseInfo.GetTableInformation(TableName).Exist)
            {
                // The whole cache is cleared before the throw, so one missing table discards the
                // cached information of every table.
                DataBaseInfo.ResetState();
                throw new AppEngine.AppException.DBException("No existe la tabla " + TableName, TableName);
            }
        }

        // PROPIEDADES PUBLICAS

        /// <summary>
        /// Gets the name of the table.
        /// </summary>
        [DebuggerNonUserCode]
        public string _TableName
        {
            get { return TableName; }
        }
        /// <summary>
        /// Gets the number of rows that exist in the related database table.
        /// </summary>
        [DebuggerNonUserCode]
        public int _Count
        {
            get
            {
                // Runs a COUNT query against the database on every read; the result is never
                // cached.
                return this.Query().Result(QueryBuilder.AggregateFunction.COUNT).GetInt();
            }
           
        }
        /// <summary>
        /// Gets the number of columns in the related database table.
        /// </summary>
        [DebuggerNonUserCode]
        public int _CountFields
        {
            get { return DataBaseInfo.GetTableInformation(TableName).CountColumns; }
        }
        /// <summary>
        /// Gets a data list with the names of the columns in the related database table, ordered by the number of the position in the related table.
        /// </summary>
        [DebuggerNonUserCode]
        public string[] _Fields
        {
            get { return DataBaseInfo.GetTableInformation(TableName).ColumnNames; }
        }
        /// <summary>
        /// Gets a data list with the full names [tablename.fieldname] of the columns in the related database table, ordered by the number of the position in the related table.
        /// </summary>
        [DebuggerNonUserCode]
        public string[] _FieldNames
        {
            get { return DataBaseInfo.GetTableInformation(TableName).ColumnFullNames; }
        }
        /// <summary>
        /// Gets a data list with the data types [in net] of the columns in the related database table, ordered by the number of the position in the related table.
        /// </summary>
        [DebuggerNonUserCode]
        public Type[] _FieldTypes
        {
            get { return DataBaseInfo.GetTableInformation(TableName).ColumnTypes; }
        }
        /// <summary>
        /// Gets a data list with the data types [in db] of the columns in the related database table, ordered by the number of the position in the related table.
        /// </summary>
        [DebuggerNonUserCode]
        public string[] _FieldDBTypes
        {
            get { return DataBaseInfo.GetTableInformation(TableName).DBColumnTypes; }
        }
        /// <summary>
        /// Gets a data list with the string data types length of the columns in the related database table, ordered by the number of the position in the related table.
        /// </summary>
        public int[] _FieldLength
        {
            get { return DataBaseInfo.GetTableInformation(TableName).DBColumnStringLength; }
        }

        // FIN PROPIEDADES
        // METODOS PUBLICOS

        /// <summary>
        /// Gets a QueryBuilder [empty and associated to the TableInfo instance] used to build a query conditions inside Database.
        /// </summary>
        /// <returns>A QueryBuilder instance.</returns>
        [DebuggerNonUserCode]
        public QueryBuilder Query()
        {
            return new QueryBuilder(this);
        }
        /// <summary>
        /// Deletes from database all rows that match the query conditions.
        /// </summary>
        [DebuggerNonUserCode]
        public int DeleteRows(QueryBuilder Query)
        {
            // Stops conditions built for one table from being used to delete rows in another
            // table.
            if (Query.TableName != this.TableName)
            {
                throw new AppEngine.AppException.DBException("La tabla del objeto QueryBuilder [" + Query.TableName + "] no coincide TableInfo [" + TableName + "]", TableName);
            }
            int deleted = 0;
            // The condition text is appended to SQL as it is. If it is empty, the statement ends
            // in "WHERE " and will not run.
            string don = Query.GetConditionOnly();
            string count_query = "SELECT COUNT(0) FROM " + TableName + WHERE + don;
            string delete_query = "DELETE TOP(5000) FROM " + TableName + WHERE + don;
            // The number of 5000-row batches is the row count divided by 5000 and rounded up. For
            // example, 12001 rows gives Ceiling(2.4002) = 3 batches.
            int rows = (int)Math.Ceiling((int)SQLOperations.GetUniqueValue(count_query) / 5000.0);
            for (int i = 0; i < rows; i++)
            {
                deleted += SQLOperations.ExeCommand(delete_query);
            }
            // Catches rows that still match after the planned batches, such as rows inserted in
            // the meantime. It keeps deleting until the count reaches zero.
            while ((int)SQLOperations.GetUniqueValue(count_query) > 0)
            {
                deleted += SQLOperations.ExeCommand(delete_query);
            }

            // Se eliminan 5000 por cada vuelta, ya para acabar se elimina lo que reste, hasta que el count marque que no quedan por eliminar
            return deleted;
        }

        const string SELECT = " SELECT ";
        const string FROM = " FROM ";
        const string WHERE = " WHERE ";
        string TableName;
        StringBuilder q;

        private LogFileQuery logquery;
        public LogFileQuery ToLogFile
        {
            get
            {
                if (logquery == null)
                    logquery = new LogFileQuery(this);
                return logquery;
            }
        }
        const string ORDERBY = " ORDER BY ";
        public StoreProcedureCall StoreProcedureCall(string storeProcedureName)
        {
            return new StoreProcedureCall(storeProcedureName);
        }
    }
}
