/*
 * Table-scoped exception for a failed SQL statement, whose message is the cause's message followed
 * by a new line, "SQL: " and the statement text. Only the SqlException overload fills
 * SQLException; the general-exception overload leaves it null, so callers must check it.
 */
using System;

using SqlEx = System.Data.SqlClient.SqlException;

namespace AppEngine.AppException
{
    public class DBSQLException : DBException
    {
        private string _SQL;
        private SqlEx _SQLException;

        public DBSQLException(string TableName, string SQL, SqlEx ex)
            : base(ex.Message + "\nSQL: " + SQL, TableName, ex)
        {
            _SQL = SQL;
            _SQLException = ex;
        }

        public DBSQLException(string TableName, string SQL, System.Exception ex)
            : base(ex.Message + "\nSQL: " + SQL, TableName, ex)
        {
            _SQL = SQL;
            _SQLException = null;
        }

        public string SQL
        {
            get { return _SQL; }
        }

        public SqlEx SQLException
        {
            get { return _SQLException; }
        }
    }
}
