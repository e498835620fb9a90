/*
 * Database exception that records a table name and puts it in front of the message, so "not found"
 * for table T reads "T: not found". The second constructor also keeps an inner exception.
 */
using System;

using AppEngine.Data.Tools.SQLServer;

namespace AppEngine.AppException
{
    public class DBException : Exception
    {
        private string _TableName;

        public DBException(string Msg, string TableName) : 
            base(TableName + ": " + Msg)
        {
            _TableName = TableName;
        }

        public DBException(string Msg, string TableName, Exception exception) :
            base(TableName + ": " + Msg, exception)
        {
            _TableName = TableName;
        }

        public string TableName
        {
            get { return _TableName; }
        }
    }
}
