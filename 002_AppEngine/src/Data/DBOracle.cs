/*
 * Runs SQL text against an Oracle database through the managed client: Data returns the result set
 * as a DataTable and Execute returns the count of affected rows. Each call opens its own
 * connection from the stored string and disposes it before returning, so nothing is shared between
 * calls.
 */
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace AppEngine.Data
{
    /// <summary>
    /// Acceso a una base de datos Oracle: consultas a DataTable y sentencias con filas afectadas
    /// </summary>
    public class DBOracle
    {
        private readonly string connection_string;

        public DBOracle(string ConnectionString)
        {
            connection_string = ConnectionString;
        }

        public static string BuildConnectionString(string host, string ssid, string user, string pwd, int port)
        {
            // Arguments are reordered in the template: index 1 is the port and index 2 the SID, so
            // host h, port 1521 and SID S give HOST=h, PORT=1521 and SID=S.
            return string.Format("Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1}))(CONNECT_DATA=(SID={2})));User Id={3};Password={4};",
                host, port, ssid, user, pwd);
        }

        public DataTable Data(string query)
        {
            using (OracleConnection connection = new OracleConnection(connection_string))
            {
                connection.Open();
                using (OracleCommand command = new OracleCommand(query, connection))
                using (OracleDataAdapter adapter = new OracleDataAdapter(command))
                {
                    DataTable table = new DataTable();
                    adapter.Fill(table);
                    return table;
                }
            }
        }

        public int Execute(string sql)
        {
            using (OracleConnection connection = new OracleConnection(connection_string))
            {
                connection.Open();
                using (OracleCommand command = new OracleCommand(sql, connection))
                    return command.ExecuteNonQuery();
            }
        }
    }
}
