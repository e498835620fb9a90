/*
 * DBException variant that passes only the message and the table name up to its base.
 */
using SqlEx = System.Data.SqlClient.SqlException;

namespace AppEngine.AppException
{
    public class DBNotFoundException : DBException
    {
        private string _SQL;
        private SqlEx _SQLException;

        public DBNotFoundException(string msg, string TableName) : base(msg, TableName) { } 
    }
}
