/*
 * Wraps a SQL Server connection failure together with the connection string that was used and the
 * result of a communication check run against that server. If the string cannot be parsed, SC gets
 * an "INVALID: " prefix and no check runs. Otherwise Test holds the output of
 * EngineTools.CheckCommunication, or the text of any exception that check raises.
 */
using System;

using SqlCB = System.Data.SqlClient.SqlConnectionStringBuilder;
using SqlEx = System.Data.SqlClient.SqlException;

using AppEngine.Data.Tools.SQLServer;

namespace AppEngine.AppException
{
    public class DBConnectionException : Exception
    {
        private SqlCB _SCBuilder;
        private string _SC;
        private string _test;

        public string SC
        {
            get { return _SC; }
        }

        public string Test
        {
            get { return _test; }
        }

        public SqlCB SCBuilder
        {
            get { return _SCBuilder; }
        }

        public DBConnectionException(string Msg, SqlEx ex, string StringConnection)
            : base(Msg, ex)
        {
            SqlCB Builder = null;
            // The builder is assigned to its field before SC, so a parse failure leaves SCBuilder
            // null.
            try { Builder = new SqlCB(StringConnection); _SCBuilder = Builder; _SC = StringConnection; }
            catch { _SC = "INVALID: " + StringConnection; return; }

            try
            {
                EngineTools test = new EngineTools(Builder);
                _test = test.CheckCommunication();
            }
            catch (Exception e) { _test = "Problemas durante la realización del test de comunicación sobre la base de datos.\nException: " + e.Message; }
        }
    }
}
