// Oracle client stand-in (not Oracle's client): the members of Oracle.ManagedDataAccess.Client that
// AppEngine.Data.DBOracle calls, doing the work in SQLite through Mono.Data.Sqlite. Each SID is one
// database file, <SID>.sqlite, in the folder named by ORACLE_STANDIN_DIR; its table __account holds
// the one user and password it accepts. It runs SELECT (dual included), CREATE TABLE, DROP TABLE,
// DELETE and the PL/SQL upsert block that ConsultaFasecolda builds (v_records assignments, UPDATE
// with NVL per record, INSERT when no row matched f_codigo, COMMIT).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleException : DbException
    {
        public int Number { get; }

        internal OracleException(int number, string message) : base(string.Format("ORA-{0:00000}: {1}", number, message))
        {
            Number = number;
        }

        /// <summary>
        /// SQLite errors are matched by message text to a few ORA numbers, and every other error
        /// becomes ORA-00604 carrying the SQLite message; the Oracle client reports the server's
        /// own error numbers.
        /// </summary>
        internal static OracleException From(SqliteException e)
        {
            Match table = Regex.Match(e.Message, @"no such table: (\S+)");
            if (table.Success) return new OracleException(942, "table or view does not exist");
            if (e.Message.Contains("syntax error")) return new OracleException(900, "invalid SQL statement");
            if (e.Message.Contains("already exists")) return new OracleException(955, "name is already used by an existing object");
            if (e.Message.Contains("no such column")) return new OracleException(904, "invalid identifier");
            return new OracleException(604, "error occurred at recursive SQL level 1: " + e.Message);
        }
    }

    public sealed class OracleConnection : IDisposable
    {
        private readonly string connection_string;
        internal SqliteConnection Database { get; private set; }

        public OracleConnection(string connectionString)
        {
            connection_string = connectionString;
        }

        public void Open()
        {
            string Part(string pattern) => Regex.Match(connection_string, pattern, RegexOptions.IgnoreCase).Groups[1].Value.Trim();
            string host = Part(@"HOST\s*=\s*([^)]+)");
            string sid = Part(@"(?:SID|SERVICE_NAME)\s*=\s*([^)]+)");
            string user = Part(@"User Id\s*=\s*([^;]*)");
            string password = Part(@"Password\s*=\s*([^;]*)");
            // Only a loopback host is accepted, and any other host gives ORA-12541 at once, with
            // no network attempt as the Oracle client would make.
            if (host != "127.0.0.1" && host != "localhost" && host != "::1")
                throw new OracleException(12541, "TNS:no listener");
            string file = Path.Combine(Environment.GetEnvironmentVariable("ORACLE_STANDIN_DIR") ?? ".", sid + ".sqlite");
            if (sid.Length == 0 || !File.Exists(file))
                throw new OracleException(12505, "TNS:listener does not currently know of SID given in connect descriptor");
            Database = new SqliteConnection("Data Source=" + file);
            Database.Open();
            using (SqliteCommand check = new SqliteCommand("SELECT COUNT(*) FROM __account WHERE upper(user) = upper(@u) AND password = @p", Database))
            {
                check.Parameters.AddWithValue("@u", user);
                check.Parameters.AddWithValue("@p", password);
                if (Convert.ToInt32(check.ExecuteScalar()) == 0)
                {
                    Dispose();
                    throw new OracleException(1017, "invalid username/password; logon denied");
                }
            }
            // Each open adds a one-row dual table to the file when it is missing, since SQLite has
            // no built-in dual as Oracle has.
            using (SqliteCommand dual = new SqliteCommand("CREATE TABLE IF NOT EXISTS dual(DUMMY VARCHAR2(1)); INSERT INTO dual SELECT 'X' WHERE NOT EXISTS (SELECT 1 FROM dual);", Database))
                dual.ExecuteNonQuery();
        }

        public void Dispose()
        {
            if (Database != null) Database.Dispose();
            Database = null;
        }
    }

    public sealed class OracleCommand : IDisposable
    {
        private static readonly Regex Assignment = new Regex(@"v_records\((\d+)\)\.(\w+)\s*:=\s*(NULL|'((?:[^']|'')*)')\s*;", RegexOptions.IgnoreCase);

        private readonly string text;
        private readonly OracleConnection connection;

        public OracleCommand(string commandText, OracleConnection connection)
        {
            // Trailing semicolons are stripped from every command here; the Oracle client sends
            // the text as given, and rejects a plain SQL statement ending in a semicolon with
            // ORA-00911.
            text = commandText.Trim().TrimEnd(';');
            this.connection = connection;
        }

        public int ExecuteNonQuery()
        {
            try
            {
                // Any text starting with DECLARE or BEGIN is handled only as the upsert block, not
                // run as general PL/SQL.
                if (Regex.IsMatch(text, @"^(DECLARE|BEGIN)\b", RegexOptions.IgnoreCase)) return RunUpsertBlock();
                using (SqliteCommand command = new SqliteCommand(text, connection.Database))
                    return command.ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                throw OracleException.From(e);
            }
        }

        internal IDataReader ExecuteReader()
        {
            try
            {
                // ExecuteReader is internal and takes no CommandBehavior here, unlike the public
                // method of the Oracle client.
                return new SqliteCommand(text, connection.Database).ExecuteReader();
            }
            catch (SqliteException e)
            {
                throw OracleException.From(e);
            }
        }

        /// <summary>
        /// For each v_records entry: UPDATE keeping stored values where the record's are NULL, then
        /// INSERT when no row matched f_codigo; all in one transaction, committed at the end.
        /// </summary>
        private int RunUpsertBlock()
        {
            string table = Regex.Match(text, @"\bUPDATE\s+(\w+)\s+SET", RegexOptions.IgnoreCase).Groups[1].Value;
            string[] fields = Regex.Match(text, @"\bINSERT\s+INTO\s+\w+\s*\(([^)]*)\)", RegexOptions.IgnoreCase).Groups[1].Value
                .Split(',').Select(f => f.Trim()).Where(f => f.Length > 0).ToArray();
            SortedDictionary<int, Dictionary<string, string>> records = new SortedDictionary<int, Dictionary<string, string>>();
            foreach (Match m in Assignment.Matches(text))
            {
                int index = int.Parse(m.Groups[1].Value);
                if (!records.ContainsKey(index)) records[index] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Oracle treats '' as NULL
                records[index][m.Groups[2].Value] = m.Groups[3].Value.ToUpper() == "NULL" || m.Groups[4].Value.Length == 0 ? null : m.Groups[4].Value.Replace("''", "'");
            }
            int changed = 0;
            using (SqliteTransaction transaction = connection.Database.BeginTransaction())
            {
                foreach (Dictionary<string, string> record in records.Values)
                {
                    using (SqliteCommand update = new SqliteCommand(string.Format("UPDATE {0} SET {1} WHERE f_codigo = @f_codigo", table,
                        string.Join(", ", fields.Select(f => f + " = IFNULL(@" + f + ", " + f + ")"))), connection.Database, transaction))
                    using (SqliteCommand insert = new SqliteCommand(string.Format("INSERT INTO {0}({1}) VALUES({2})", table,
                        string.Join(", ", fields), string.Join(", ", fields.Select(f => "@" + f))), connection.Database, transaction))
                    {
                        foreach (string f in fields)
                        {
                            object value = record.TryGetValue(f, out string v) && v != null ? (object)v : DBNull.Value;
                            update.Parameters.AddWithValue("@" + f, value);
                            insert.Parameters.AddWithValue("@" + f, value);
                        }
                        int rows = update.ExecuteNonQuery();
                        changed += rows == 0 ? insert.ExecuteNonQuery() : rows;
                    }
                }
                transaction.Commit();
            }
            return changed;
        }

        public void Dispose()
        {
        }
    }

    public sealed class OracleDataAdapter : IDisposable
    {
        private readonly OracleCommand command;

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            command = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            using (IDataReader reader = command.ExecuteReader())
                dataTable.Load(reader);
            return dataTable.Rows.Count;
        }

        public void Dispose()
        {
        }
    }
}
