/*
 * Exception that keeps the table name and query text of a failed query. The table name is put in
 * front of the message, but the query text is only reachable through Query.
 */
using System;

using SqlEx = System.Data.SqlClient.SqlException;

namespace AppEngine.AppException
{
    public class QueryException : Exception
    {
        private string _tablename;
        private string _query;

        public QueryException(string Msg, string TableName, string QueryString) :
            base(TableName + ": " + Msg)
        {
            _tablename = TableName;
            _query = QueryString;
        }

        public string TableName
        {
            get { return _tablename;  }
        }

        public string Query
        {
            get { return _query;  }
        }
    }
}
