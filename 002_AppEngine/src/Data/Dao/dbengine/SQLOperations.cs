/*
 * Runs SQL Server text commands, queries and stored procedures over a self-managed list of
 * ConnectionManager entries, each wrapping one SqlConnection plus busy and opened flags.
 * GetConnection holds the static _lock while it works: it hands out the first entry that is opened
 * and not working, starts background reconnects for closed entries, and calls add_connection to
 * open new ones up to the PoolConnection setting. Every execution method loops up to
 * MAX_TRY_EXECUTIONS times: it takes an entry, runs the command and clears IsWorking in a finally.
 * On a SqlException it closes the entry and retries only for class 20 or higher or a message
 * containing "timeout". A timer started by add_connection periodically closes and removes entries
 * idle past MaxIddleConnectionMinutes and renumbers the rest. Settings are read by Initialize from
 * the static constructor, while the connection string itself is read by the first Connect.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using AppEngine.AppException;
using AppEngine.Lib;
using AppEngine.Settings;

namespace AppEngine.Data.Dao.dbengine
{
    /// <summary>
    /// Utilidades para operaciones básicas de acceso a datos
    /// </summary>
    public abstract class SQLOperations
    {
        /// <summary>
        /// Utilidades para operaciones con el Administrador de Base de datos SQL
        /// </summary>
        private class ConnectionManager
        {
            /// <summary>
            /// Marks the entry as handed out to a caller. GetConnection sets it to true when it
            /// returns the entry, and every execution method sets it back to false in a finally, so
            /// the scans skip the entry while it is true. The setter drives the stopwatch only on
            /// transitions: false to true restarts it from zero and true to false stops it.
            /// Repeated writes of the same value leave the stopwatch alone, so CurrentElapse is the
            /// time spent by the current caller.
            /// </summary>
            public bool IsWorking
            {
                get
                {
                    return is_working;
                }
                set
                {
                    if (!is_working)
                    {
                        // Siempre que seea true se incia el evaluador
                        if (value) elapse_checker.Restart();
                    }

                    if (is_working && !value)
                    {
                        elapse_checker.Stop();
                    }

                    is_working = value;
                }
            }
            /// <summary>
            /// True only after the SqlConnection reached the Open state, set either directly in
            /// Connect or later by Connection_StateChange. CloseConnection and every failed Connect
            /// set it back to false. GetConnection treats an entry that is not opened as needing a
            /// reconnect, not as lost for good.
            /// </summary>
            public bool IsOpened { get; private set; }
            /// <summary>
            /// Guard flag raised for the whole body of Connect and lowered in its finally or by
            /// Connection_StateChange. While it is true, a second Connect and any CloseConnection
            /// return at once, and GetConnection does not launch another background Connect for the
            /// entry.
            /// </summary>
            public bool ConnectionInProgress { get; private set; }
            private bool is_working;

            /// <summary>
            /// Measures how long the entry has been working; only the IsWorking setter starts and
            /// stops it.
            /// </summary>
            private Stopwatch elapse_checker = new Stopwatch();

            /// <summary>
            /// SQL text, or "SP: name" for procedures, recorded by GetConnection's first scan when
            /// it hands the entry out, and printed in the slow-execution log. The fallback hand-out
            /// path does not touch it, so it can hold an earlier statement.
            /// </summary>
            public string LastQuery;
            /// <summary>
            /// Underlying ADO.NET connection. It is null after CloseConnection and after GetReader
            /// passes its connection to the returned reader. The execution methods use it directly
            /// once GetConnection returns.
            /// </summary>
            public SqlConnection connection;
            /// <summary>
            /// UTC time of the last hand-out, or of creation in add_connection. The idle check
            /// compares it with DateTime.UtcNow against MaxIddleConnectionMinutes.
            /// </summary>
            public DateTime last_use;

            /// <summary>
            /// Per-entry copy of the static connection string, with an Application Name prefix
            /// added when the configured string has none.
            /// </summary>
            private string string_connection;

            /// <summary>
            /// Position of the entry in Connections, used in logs. It is -1 while add_connection is
            /// still opening the entry, then the list count at the moment the entry is appended,
            /// and it is reassigned after the idle check removes entries.
            /// </summary>
            public int CurrentIndex;

            /// <summary>
            /// Shared by all entries: maps a full connection string to the UTC time of its last
            /// network-related open failure. Connect refuses to open that string for one minute
            /// after the recorded time. Each new failure overwrites the time and nothing removes
            /// the key, so only the one-minute comparison decides.
            /// </summary>
            private static ConcurrentDictionary<string, DateTime> blacklist = new ConcurrentDictionary<string, DateTime>();

            /// <summary>
            /// Milliseconds of the current or last working period. After IsWorking goes false the
            /// stopwatch keeps the stopped value until the next hand-out restarts it.
            /// </summary>
            public long CurrentElapse()
            {
                return elapse_checker.ElapsedMilliseconds;
            }

            public void CloseConnection()
            {
                // Closing is skipped entirely while Connect runs on this entry, for example when
                // the idle timer reaches an entry that a background Connect is opening.
                if (ConnectionInProgress)
                {
                    return;
                }

                // The slow-execution map is shared with GetConnection, so this connection's id is
                // removed under the same lock. Monitor locks are reentrant, so callers that
                // already hold _lock, such as the idle check, can call this method without
                // deadlocking.
                lock (SQLOperations._lock)
                {
                    if (connection != null && SQLOperations.last_check_for_elapse.ContainsKey(connection.ClientConnectionId))
                    {
                        SQLOperations.last_check_for_elapse.Remove(connection.ClientConnectionId);
                    }
                }

                // Dispose closes the SqlConnection. Nulling the field and clearing both flags make
                // GetConnection see this entry as closed and start a new Connect for it on its
                // next scan. Clearing IsWorking also stops the stopwatch.
                if (connection != null) connection.Dispose();
                connection = null;
                IsOpened = false;
                IsWorking = false;
                Log.RegisterEvent(string.Format("Conexión cerrada [{0}]", CurrentIndex));
            }

            /// <summary>
            /// Abrir conexión a la base de datos
            /// </summary>
            public void Connect()
            {
                // Opens or reopens this entry's SqlConnection synchronously and records the
                // outcome only in IsOpened. Open failures are logged, not thrown, so callers such
                // as add_connection and the background reconnects in GetConnection must check
                // IsOpened afterwards. An entry that is already open returns without touching its
                // connection.
                if (ConnectionInProgress)
                {
                    return;
                }
                // Set before any work so that a concurrent Connect or CloseConnection backs off.
                // The finally of the try below clears it on every later return path, including the
                // blacklist return.
                ConnectionInProgress = true;

                // Nothing in this class clears IsOpened when the server drops a link, so the live
                // State is checked too. A connection in any other state is rebuilt below.
                if (IsOpened && connection.State == System.Data.ConnectionState.Open)
                {
                    // This return comes before the try, so its finally does not run and the flag
                    // has to be cleared here.
                    ConnectionInProgress = false;
                    return;
                }

                try
                {
                    // A previous SqlConnection, for example one left over from a failed open, is
                    // disposed before it is replaced.
                    if (connection != null) connection.Dispose();

                    // StringConnection keeps the value Initialize assigned until
                    // ReadStringConnection first runs, so the first Connect of the process takes
                    // this branch. Clearing Initialized makes Initialize run again in full, which
                    // also replaces the Connections list and resets the counters before the string
                    // is read from configuration.
                    if (string.IsNullOrEmpty(StringConnection))
                    {
                        Initialized = false;
                        Initialize();
                        ReadStringConnection();
                    }

                    // The static string is copied first, so the Application Name prefix changes
                    // only this entry's copy while the blacklist keeps using the unprefixed static
                    // string.
                    string_connection = StringConnection;

                    // Example: a network-related failure recorded at 10:00:00 makes a Connect at
                    // 10:00:40 compute 0.67 minutes and return without opening, with IsOpened
                    // still false. A Connect at 10:01:05 computes 1.08 and goes on to open.
                    if (blacklist.ContainsKey(StringConnection))
                    {
                        double elapse = (DateTime.UtcNow - blacklist[StringConnection]).TotalMinutes;
                        if (elapse < 1)
                        {
                            Log.RegisterEvent("La conexión actual está marcada en BlackList por problemas de red", Log.RegisterEventType.Warning, "StartTime: [" + blacklist[StringConnection].ToString("HH:mm:ss") + "]", "CurrentTime: [" + DateTime.UtcNow.ToString("HH:mm:ss") + "]", string.Format("MinutesElapsed: [{0}]", elapse));
                            return;
                        }
                    }

                    // The substring test is case-sensitive. The prefix carries the current tick
                    // count, so every entry gets a distinct connection string. ADO.NET pools
                    // connections by exact connection string, so each entry also gets its own
                    // ADO.NET pool.
                    if (!string_connection.Contains("Application Name"))
                    {
                        string_connection = "Application Name=AppEngine_" + DateTime.UtcNow.Ticks.ToString() + ";" + string_connection;
                    }

                    try
                    {
                        connection = new SqlConnection(string_connection);
                        if (connection == null)
                        {
                            Log.RegisterEvent("No es posible inicializar objecto SqlConnection", Log.RegisterEventType.Error);
                            return;
                        }

                        try
                        {
                            // This diagnostic dump has its own try, so a failure while reading
                            // connection properties never stops the open.
                            if (SQLOperations.IsDebug)
                            {
                                Log.RegisterEvent("Parámetros de conexión", Log.RegisterEventType.Normal,
                                    string.Format("ClientConnectionId: {0}", connection.ClientConnectionId),
                                    string.Format("ConnectionTimeout: {0}", connection.ConnectionTimeout),
                                    "Database: " + connection.Database,
                                    "DataSource: " + connection.DataSource,
                                    string.Format("PacketSize: {0}", connection.PacketSize),
                                    string.Format("StatisticsEnabled: {0}", connection.StatisticsEnabled),
                                    "WorkstationId: " + connection.WorkstationId
                                );
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.RegisterEvent("Error al imprimir información de la conexión en el log", Log.RegisterEventType.Error,
                               ex.Message
                            );
                        }

                        try
                        {
                            connection.Open();
                        }
                        catch (SqlException ex)
                        {
                            // Only SqlException text containing "network-related" blacklists the
                            // string; any other SQL error is just rethrown. Both cases land in the
                            // outer catch, which logs, clears the flags and disposes the
                            // connection, so the caller sees IsOpened false and no exception.
                            if (ex.Message.Contains("network-related"))
                            {
                                // The key is the unprefixed StringConnection, not this entry's
                                // copy, so every entry built from the same configuration is
                                // blocked for the minute.
                                blacklist[StringConnection] = DateTime.UtcNow;
                                Log.RegisterEvent("Error de conexión a la base de datos por problemas de red. Se marca en BlackList por un minuto", Log.RegisterEventType.Warning,
                                "StartTime: [" + DateTime.UtcNow.ToString("HH:mm:ss") + "]"
                            );
                            }
                            throw;
                        }

                        // Polls at most five times with 50 ms sleeps, so at most 250 ms is spent
                        // waiting while the state reads Connecting. Any other state ends the wait
                        // at once.
                        for (int i = 0; i < 5; i++)
                        {
                            try
                            {
                                if (connection.State == ConnectionState.Connecting)
                                {
                                    Log.RegisterEvent("OpenConnection: Estado Connecting. Esperando 50ms", Log.RegisterEventType.Normal);
                                    Thread.Sleep(50);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            catch (NullReferenceException)
                            {
                                // If the connection object is found null while polling, the entry
                                // is reported closed and Connect returns; the finally still clears
                                // ConnectionInProgress.
                                IsWorking = false;
                                IsOpened = false;
                                return;
                            }
                        }
                        // The Open state marks the entry usable and not working. In any other
                        // state Connect returns with IsOpened false, and the StateChange handler
                        // can set it later when the connection reports Open.
                        if (connection.State == ConnectionState.Open)
                        {
                            IsOpened = true;
                            IsWorking = false;
                        }
                        else
                        {
                            Log.RegisterEvent("OpenConnection: Estado " + connection.State.ToString() + ". Registrando Listener de cambio de estado asíncrono", Log.RegisterEventType.Normal);
                            connection.StateChange += Connection_StateChange;
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.RegisterEvent("Error al abrir una conexión a la base de datos", ex,
                            Log.RegisterEventType.Error
                            );

                        // The connection string is logged with the Password keyword removed by
                        // SqlConnectionStringBuilder, so the password value is not written to the
                        // log.
                        SqlConnectionStringBuilder safe_connection = new SqlConnectionStringBuilder(connection.ConnectionString);
                        safe_connection.Remove("Password");
                        Log.RegisterEvent("StringConnection: " + safe_connection.ConnectionString, Log.RegisterEventType.Normal);
                        IsWorking = false;
                        IsOpened = false;
                        try
                        {
                            // Dispose is wrapped so that a failure while disposing cannot escape
                            // Connect.
                            if (connection != null) connection.Dispose();
                        }
                        catch
                        {
                        }
                        return;
                    }
                }
                finally
                {
                    ConnectionInProgress = false;
                }
            }

            /// <summary>
            /// Handles the StateChange event that Connect registers when it returns short of Open.
            /// It clears ConnectionInProgress and marks the entry opened when the new state is
            /// Open; it never sets IsOpened back to false.
            /// </summary>
            private void Connection_StateChange(object sender, StateChangeEventArgs e)
            {
                ConnectionInProgress = false;
                if (connection.State == System.Data.ConnectionState.Open)
                {
                    IsOpened = true;
                }
            }
        }

        /// <summary>
        /// Shared lock for Connections, CurrentCountConnections and last_check_for_elapse.
        /// GetConnection holds it for its whole body, including add_connection and every sleep, so
        /// callers that need a connection are served one at a time.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Pool entries. The scans always start at index 0, so entries at lower indexes are reused
        /// first.
        /// </summary>
        private static List<ConnectionManager> Connections;

        /// <summary>
        /// Cached Connections.Count, refreshed after each add and remove; every scan loops up to
        /// this value rather than reading the list count.
        /// </summary>
        private static int CurrentCountConnections = 0;

        /// <summary>
        /// Upper bound on entries, from the PoolConnection setting with a default of 50.
        /// add_connection stops adding once CurrentCountConnections reaches it.
        /// </summary>
        private static int MAX_CONNECTIONS;

        /// <summary>
        /// Base connection string shared by all entries. ReadStringConnection fills it and appends
        /// a Password part when none is present.
        /// </summary>
        private static string StringConnection;

        /// <summary>
        /// IsDebug setting; it turns on per-statement logging of SQL and procedure parameters, and
        /// the idle-check logs.
        /// </summary>
        private static bool IsDebug;

        /// <summary>
        /// MaxDBExecutions setting, default 3. It sets the attempts made by each execution method
        /// and also the number of add rounds and wait rounds inside GetConnection.
        /// </summary>
        private static int MAX_TRY_EXECUTIONS;

        /// <summary>
        /// DBConnectionSummaryAfter setting, default 20. When more entries than this exist,
        /// add_connection logs the state of every entry.
        /// </summary>
        private static int PRINT_CONNECTION_SUMMARY_AFTER;

        /// <summary>
        /// TimeMeasure setting; when true, each execution logs its elapsed time in its finally.
        /// </summary>
        private static bool TimeMeasure = false;

        /// <summary>
        /// logExtendedCheckConnections setting, default true; it turns on the idle-check logs even
        /// without IsDebug.
        /// </summary>
        private static bool logExtendedCheckConnections = false;

        /// <summary>
        /// Idle-check timer, null while none is running. start_check_connections creates one only
        /// when this is null, and the idle check disposes and nulls it when exactly one entry is
        /// left.
        /// </summary>
        private static System.Timers.Timer check_connections = null;

        /// <summary>
        /// Counts every GetConnection call, so each retry of an execution method adds one.
        /// </summary>
        private static long ExecutionCount = 0;

        /// <summary>
        /// Local time of the last Initialize, exposed through _StartTime and printed in the
        /// idle-check log.
        /// </summary>
        private static DateTime StartTime;

        /// <summary>
        /// Highest value CurrentCountConnections has reached, updated after each successful add.
        /// </summary>
        private static int TopConnections = 0;

        /// <summary>
        /// Counts add_connection passes, one per loop pass, including passes turned away by the
        /// pool limit or the retry cap.
        /// </summary>
        private static int AddConnectionRequestCount = 0;

        /// <summary>
        /// MaxIddleConnectionMinutes setting, default 4. The idle check closes entries whose
        /// last_use is older than this.
        /// </summary>
        private static int MaxIddleConnectionMinutes;

        /// <summary>
        /// True after Initialize completes. Connect clears it to force a full reinitialization when
        /// the connection string has not been read yet.
        /// </summary>
        public static bool Initialized { get; private set; } = false;

        /// <summary>
        /// Runs Initialize once before the class is first used; the connection string is read
        /// later, by the first Connect.
        /// </summary>
        static SQLOperations()
        {
            Initialize();
        }

        /// <summary>
        /// Inicializar el objeto Administrador de conexiones
        /// </summary>
        private static void Initialize()
        {

            // Returns at once when already initialized. Otherwise it resets all static pool state
            // and counters, reads the settings through ConfigurationManager with their defaults,
            // and logs them. Initialized is set only at the end, so a failure while logging leaves
            // it false and the next call repeats the whole reset.
            if (Initialized)
            {
                return;
            }

            // Replacing the list discards any listed entries without closing them.
            Connections = new List<ConnectionManager>();
            CurrentCountConnections = 0;
            check_connections = null;
            // Clearing the string makes the next Connect call ReadStringConnection.
            StringConnection = string.Empty;

            ExecutionCount = 0;
            StartTime = DateTime.Now;
            TopConnections = 0;

            AddConnectionRequestCount = 0;



            // Defaults apply when ConfigurationManager has no value. The settings are read only
            // here, so later configuration changes take effect only on a new Initialize.
            MAX_CONNECTIONS = ConfigurationManager.GetInt("PoolConnection", 50);
            IsDebug = ConfigurationManager.GetBool("IsDebug", false);
            MAX_TRY_EXECUTIONS = ConfigurationManager.GetInt("MaxDBExecutions", 3);
            TimeMeasure = ConfigurationManager.GetBool("TimeMeasure", false);
            MaxIddleConnectionMinutes = ConfigurationManager.GetInt("MaxIddleConnectionMinutes", 4);
            logExtendedCheckConnections = ConfigurationManager.GetBool("logExtendedCheckConnections", true);
            PRINT_CONNECTION_SUMMARY_AFTER = ConfigurationManager.GetInt("DBConnectionSummaryAfter", 20);

            try
            {
                // If logging throws, Initialize returns with Initialized false and skips the
                // float-format check below.
                Log.RegisterEvent("Inicializando objectos de acceso a datos", Log.RegisterEventType.Normal,
                    "MAX_CONNECTIONS: [" + MAX_CONNECTIONS.ToString() + "]",
                    "IsDebug: [" + IsDebug.ToString() + "]",
                    "MAX_TRY_EXECUTIONS: [" + MAX_TRY_EXECUTIONS.ToString() + "]",
                    "TimeMeasure: [" + TimeMeasure.ToString() + "]",
                    "MaxIddleConnectionMinutes: [" + MaxIddleConnectionMinutes.ToString() + "]",
                    "logExtendedCheckConnections: [" + logExtendedCheckConnections.ToString() + "]",
                    "Float/Double Print Format: [" + (0.99f).ToString() + "]"
                    );

                if (IsDebug)
                {
                    Log.RegisterEvent("StringConnection", Log.RegisterEventType.Normal, StringConnection);
                }
            }
            catch
            {
                Initialized = false;
                return;
            }

            // Float formatting follows the current culture. Where 0.99 prints with a comma,
            // numbers concatenated into SQL text would break or change the statement, so an error
            // is logged, though initialization still completes.
            if ((0.99f).ToString().Contains(","))
            {
                Log.RegisterEvent("El formato de impresión Float/Double puede causar errores en las sentencias SQL", Log.RegisterEventType.Error);
            }
            Initialized = true;
        }

        /// <summary>
        /// Obtener cadena de Conexión
        /// </summary>
        private static void ReadStringConnection()
        {
            // Loads the connection string into StringConnection, running Initialize first if
            // needed. When the text has no "Password" substring, a Password part from GetPwd is
            // appended, with a separating semicolon only if the string does not already end in
            // one, so "Server=a;Database=b" becomes "Server=a;Database=b;Password=...". Advice
            // about clear-text passwords, Max Pool Size and Connect TimeOut is logged only on the
            // first call.
            if (!Initialized)
            {
                Initialize();
            }

            // The value returned by ConfigurationManager replaces the previous string. The
            // Contains tests are case-sensitive, so a lower-case "password=" key does not count as
            // present.
            StringConnection = ConfigurationManager.GetStringConnection();

            if (!StringConnection.Contains("Password"))
            {
                StringConnection += (StringConnection.TrimEnd().EndsWith(";") ? "" : ";") + GetPwd();
            }
            else if (ShowRecommendations)
            {
                Log.RegisterEvent("StringConnection. El password se encuentra en texto claro. Se recomienda cifrarlo en la configuración [dbpwd]", Log.RegisterEventType.Warning);
            }

            if (ShowRecommendations)
            {
                if (!StringConnection.Contains("Max Pool Size"))
                {
                    Log.RegisterEvent("StringConnection. Se recomienda incluir el parámetro [Max Pool Size] en la cadena de conexión", Log.RegisterEventType.Warning);
                }

                if (!StringConnection.Contains("Connect TimeOut"))
                {
                    Log.RegisterEvent("StringConnection. Se recomienda incluir el parámetro [Connect TimeOut] en la cadena de conexión", Log.RegisterEventType.Warning);
                }
                ShowRecommendations = false;
            }
        }

        /// <summary>
        /// Obtener clave de acceso
        /// </summary>
        /// <returns></returns>
        private static string GetPwd()
        {
            // Reads the dbpwd setting and returns "Password=" followed by the result of
            // Crypto.Decrypt. When the setting is absent or empty, Decrypt is called with an empty
            // string instead.
            string crypted = ConfigurationManager.GetString("dbpwd", string.Empty);
            if (string.IsNullOrEmpty(crypted))
            {
                return "Password=" + Crypto.Decrypt("");
            }
            else
            {
                return "Password=" + Crypto.Decrypt(crypted);
            }
        }

        /// <summary>
        /// Cleared after the first ReadStringConnection, so its advice is logged once per process.
        /// </summary>
        private static bool ShowRecommendations = true;

        /// <summary>
        /// Inicializar método de comprobación de conexiones
        /// </summary>
        private static void start_check_connections()
        {
            // The interval is the DatabaseChecks minutes, default 5, times 60000 ms, so 5 gives
            // 300000 ms. Only one timer exists at a time: while one runs this returns early, so
            // later calls from add_connection do nothing until the idle check disposes it. Elapsed
            // fires repeatedly on thread-pool threads.
            int minutes = ConfigurationManager.GetInt("DatabaseChecks", 5);

            if (check_connections != null) return;

            check_connections = new System.Timers.Timer(60000 * minutes); // Cada [minutes]min
            Log.RegisterEvent("CheckConnections. Iniciando verificador de conexiones asíncrono", Log.RegisterEventType.Normal, "DatabaseChecks: [" + minutes.ToString() + "min]");
            check_connections.Elapsed += Check_connections_Elapsed;
            check_connections.Start();
        }

        /// <summary>
        /// Imprimir mensaje de error de comando SQL (Excepción SQL)
        /// </summary>
        /// <param name="ex"></param>
        private static void PrintSQLError(SqlException ex, string source_method)
        {
            // Writes three log entries for a SqlException: the exception's own properties, its
            // Data dictionary, and one entry per item of Errors. Each block has its own try, so a
            // failure in one, such as a null TargetSite, still lets the others run; nothing is
            // rethrown.
            try
            {
                Log.RegisterEvent("SQLOperations. SQL Error detail:", Log.RegisterEventType.Error,
                    string.Format("ClientConnectionID: [{0}]", ex.ClientConnectionId),
                    string.Format("ErrorCount: [{0}]", ex.Errors.Count),
                    "HelpLink: [" + ex.HelpLink + "]",
                    string.Format("HResult: [{0}]", ex.HResult),
                    string.Format("LineNumber: [{0}]", ex.LineNumber),
                    "Message: [" + ex.Message + "]",
                    string.Format("Number: [{0}]", ex.Number),
                    "Procedure: [" + ex.Procedure + "]",
                    "Server: [" + ex.Server + "]",
                    "Source: [" + ex.Source + "]",
                    string.Format("State: [{0}]", ex.State),
                    "MethodInvoked: [" + ex.TargetSite.Name + "]",
                    "SourceMethod: [" + source_method + "]"
                    );
            }
            catch (Exception ex1)
            {
                Log.RegisterEvent("Error al imprimir ErrorDetail", ex1, Log.RegisterEventType.Error);
            }

            try
            {
                List<string> data_details = new List<string>();
                // Each Data key is logged with its value as "key : [value]", all in one entry.
                foreach (object key in ex.Data.Keys)
                {
                    data_details.Add(string.Format("{0} : [{1}]", key, ex.Data[key]));
                }

                Log.RegisterEvent("SQLOperations. DataError Details", Log.RegisterEventType.Error, data_details.ToArray());
            }
            catch (Exception ex1)
            {
                Log.RegisterEvent("Error al imprimir ErrorData Details", ex1, Log.RegisterEventType.Error);
            }

            try
            {
                // One log entry per SqlError, numbered from 0 in the message.
                for (int i = 0, j = ex.Errors.Count; i < j; i++)
                {
                    Log.RegisterEvent(
                        "SQLOperations. Error " + i.ToString() + " details",
                        Log.RegisterEventType.Error,
                        "Source: [" + ex.Errors[i].Source + "]",
                        string.Format("Number: [{0}]", ex.Errors[i].Number),
                        string.Format("State: [{0}]", ex.Errors[i].State),
                        string.Format("Class: [{0}]", ex.Errors[i].Class),
                        "Server: [" + ex.Errors[i].Server + "]",
                        "Message: [" + ex.Errors[i].Message + "]",
                        "Procedure: [" + ex.Errors[i].Procedure + "]",
                        string.Format("LineNumber: [{0}]", ex.Errors[i].LineNumber)
                        );
                }
            }
            catch (Exception ex1)
            {
                Log.RegisterEvent("Error al imprimir ErrorCount Details", ex1, Log.RegisterEventType.Error);
            }
        }

        /// <summary>
        /// Verificar el estado de las conexiones activa
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void Check_connections_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Idle check run by the timer. It logs pool statistics, then under _lock removes every
            // entry whose last_use is more than MaxIddleConnectionMinutes old, closing it first,
            // and then renumbers CurrentIndex. The test uses only last_use, which is set when an
            // entry is handed out, not when its work ends.
            DateTime now = DateTime.UtcNow;
            int closed = 0;
            if (IsDebug || logExtendedCheckConnections)
            {
                Log.RegisterEvent("CheckConnections. Ejecutando chequeo de conexiones", Log.RegisterEventType.Normal,
                    string.Format("TransaccionesSQL: [{0}]", ExecutionCount),
                    "FechaHora de inicio: [" + _StartTime.ToString("MMM-dd HH:mm:ss") + "]",
                    string.Format("Pico de conexiones: [{0}]", TopConnections),
                    string.Format("Nuevas conexiones solicitadas: [{0}]", AddConnectionRequestCount),
                    string.Format("Conexiones actuales: [{0}]", CurrentCountConnections)
                    );
            }

            lock (_lock)
            {
                // The index advances only when an entry is kept, because Remove shifts the next
                // entry into the current slot. Example: with [A idle, B recent, C idle], A is
                // removed and B moves to 0; B is kept and i becomes 1; C is removed, and the list
                // ends as [B] with a count of 1.
                for (int i = 0; i < CurrentCountConnections;)
                {
                    ConnectionManager connection = Connections[i];
                    // Both times are UTC, so local clock changes do not affect the difference.
                    TimeSpan diff = now - connection.last_use;
                    if (diff.TotalMinutes > MaxIddleConnectionMinutes)
                    {
                        if (IsDebug || logExtendedCheckConnections)
                        {
                            Log.RegisterEvent("CheckConnections", Log.RegisterEventType.Normal,
                                "Cerrando conexión: [" + connection.CurrentIndex.ToString() + "]",
                                "Ultimo uso hace: [" + diff.TotalMinutes.ToString("0.0") + " minutos]",
                                "Ultimo uso: [" + connection.last_use.ToString("HH:mm:ss") + "]"
                                );
                        }
                        closed++;
                        try
                        {
                            connection.CloseConnection();
                        }
                        catch(Exception ex1)
                        {
                            Log.RegisterEvent("Error al cerrar conexión. Objeto eliminado", Log.RegisterEventType.Normal,
                                "Cerrando conexión: [" + connection.CurrentIndex.ToString() + "]",
                                "Ultimo uso hace: [" + diff.TotalMinutes.ToString("0.0") + " minutos]",
                                "Ultimo uso: [" + connection.last_use.ToString("HH:mm:ss") + "]",
                                "Exception: [" + ex1.Message + "]"
                                );
                        }
                        // The entry is removed even when CloseConnection threw, so a broken entry
                        // does not stay in the list. CurrentCountConnections is refreshed at once
                        // because the loop bound depends on it.
                        Connections.Remove(connection);
                        CurrentCountConnections = Connections.Count;
                    }
                    else
                    {
                        i++;
                    }
                }

                // After removals the survivors are renumbered 0 to n-1, so CurrentIndex again
                // matches list positions and stays unique when add_connection gives the next entry
                // Connections.Count.
                if (closed > 0 && CurrentCountConnections > 0)
                {
                    for (int j = 0; j < CurrentCountConnections; j++)
                    {
                        Connections[j].CurrentIndex = j;
                    }
                }
            }

            // Runs outside the lock. Only a count of exactly one stops and disposes the timer;
            // with zero or several entries it keeps firing. The next successful add_connection
            // starts a new timer when none exists.
            if (CurrentCountConnections == 1)
            {
                if (IsDebug || logExtendedCheckConnections)
                {
                    Log.RegisterEvent("CheckConnections. Apagando verificador de conexiones asíncrono", Log.RegisterEventType.Normal);
                }

                if (check_connections != null)
                {
                    check_connections.Stop();
                    check_connections.Dispose();
                    check_connections = null;
                }
            }
        }

        /// <summary>
        /// Añadir nueva conexión, si es necesario
        /// </summary>
        private static void add_connection()
        {
            // Tries to open one new entry and append it to Connections; it is called only from
            // GetConnection, so it runs while _lock is held. Each pass creates a fresh
            // ConnectionManager and calls Connect, looping until one reports IsOpened; failed
            // objects are dropped and never listed. It returns without adding when the pool is
            // full, which is checked on every pass, or on the sixth pass.
            int reconnect = 0;
            ConnectionManager connection;
            do
            {
                reconnect++;
                AddConnectionRequestCount++;

                // Each pass is logged with its attempt number before the limits are checked.
                Log.RegisterEvent("Solicitando nueva conexión a la base de datos", Log.RegisterEventType.Normal, "Intento: [" + reconnect + "]");

                if (CurrentCountConnections >= MAX_CONNECTIONS)
                {
                    Log.RegisterEvent(string.Format("Máximo de conexiones alcanzado {0}/{1}", CurrentCountConnections, MAX_CONNECTIONS));
                    return;
                }

                // Example: passes 1 to 5 each call Connect, and on pass 6 reconnect is 6 and the
                // method gives up. When the string is blacklisted every Connect returns at once,
                // so all five passes finish without waiting.
                if (reconnect > 5)
                {
                    Log.RegisterEvent("No se crea nueva conexión por reintentos de conexión. #" + reconnect.ToString());
                    return;
                }

                // A new object per pass, so a failed Connect leaves no state on the entry that is
                // finally added.
                connection = new ConnectionManager();

                // last_use is stamped before Connect, so the idle check does not treat a new entry
                // as stale before its first hand-out.
                connection.last_use = DateTime.UtcNow;
                connection.CurrentIndex = -1;

                // Iniciar conexión a la base de datos
                connection.Connect();

            } while (!connection.IsOpened);

            // Assigned before Add, so the index equals the new entry's position in the list.
            connection.CurrentIndex = Connections.Count;

            Connections.Add(connection);
            CurrentCountConnections = Connections.Count;

            // The count is always positive after the Add; start_check_connections returns early
            // when a timer already exists.
            if (CurrentCountConnections > 0)
            {
                start_check_connections();
            }

            // Above the configured threshold, the log lists every entry's flags, elapsed working
            // time and last use.
            if (CurrentCountConnections > PRINT_CONNECTION_SUMMARY_AFTER)
            {
                List<string> param = new List<string>();
                param.Add("CurrentIndexConnection: [" + connection.CurrentIndex.ToString() + "]");
                param.Add("CurrentCountConnections: [" + CurrentCountConnections.ToString() + "]");

                for (int i = 0; i < Connections.Count; i++)
                {
                    ConnectionManager _ = Connections[i];
                    param.Add("-----");
                    param.Add(string.Format("Index:         {0}", i));
                    param.Add(string.Format("IsOpened:      {0}", _.IsOpened));
                    param.Add(string.Format("IsWorking:     {0}", _.IsWorking));
                    param.Add(string.Format("CurrentElapse: {0}ms", _.CurrentElapse()));
                    param.Add("LastUse:       " + _.last_use.ToString("MMMdd HH:mm:ss"));
                }

                Log.RegisterEvent("Conexión creada", Log.RegisterEventType.Normal, param.ToArray());
            }
            else
            {
                Log.RegisterEvent("Conexión creada", Log.RegisterEventType.Normal, "CurrentIndexConnection: [" + connection.CurrentIndex.ToString() + "]", "CurrentCountConnections: [" + CurrentCountConnections.ToString() + "]");
            }

            TopConnections = TopConnections < CurrentCountConnections ? CurrentCountConnections : TopConnections;
        }

        /// <summary>
        /// Maps each SqlConnection id to the tick count at which a slow execution was last logged.
        /// GetConnection sets it to 0 on hand-out so the next slow period is logged at once, and
        /// CloseConnection and GetReader remove the id. Accessed under _lock.
        /// </summary>
        private static Dictionary<Guid, long> last_check_for_elapse = new Dictionary<Guid, long>();

        /// <summary>
        /// Obtener conexión por medio de Singleton
        /// </summary>
        /// <returns></returns>
        private static ConnectionManager GetConnection(string query, bool ForceNewConnection = false)
        {
            // Returns an entry marked working for the caller, or throws DBConnectionException.
            // Phase one, skipped when ForceNewConnection is true, scans for an opened, non-working
            // entry and starts background reconnects for closed ones. Phase two calls
            // add_connection up to MAX_TRY_EXECUTIONS times, sleeping 250 ms after each round that
            // leaves no opened entry. Phase three rescans up to MAX_TRY_EXECUTIONS times with 250
            // ms sleeps. Callers clear IsWorking without the lock, so a waiting scan can see
            // entries free up.
            lock (_lock)
            {
                ExecutionCount++;

                if (!ForceNewConnection)
                {
                    int increase = 0;
                    int reset = 0;
                    // Entries are examined in list order, so the lowest-indexed free entry is
                    // reused first.
                    for (int i = 0; i < CurrentCountConnections; i++)
                    {
                        ConnectionManager connection = Connections[i];
                        if (connection.IsWorking)
                        {
                            // Working entries are never handed out. One busy for 5000 ms or more
                            // gets a warning with its last query and the current stack trace, at
                            // most once per 3 seconds per connection id, since 30000000 ticks of
                            // 100 ns each is 3 s. A stored timestamp of 0 or less, as set at
                            // hand-out, means the warning is logged immediately.
                            if (connection.CurrentElapse() >= 5000)
                            {
                                DateTime now = DateTime.UtcNow;
                                long now_ticks = now.Ticks;
                                long previus_check_timestamp = last_check_for_elapse.ContainsKey(connection.connection.ClientConnectionId) ? last_check_for_elapse[connection.connection.ClientConnectionId] : 0;
                                if (previus_check_timestamp <= 0 || ((now_ticks - previus_check_timestamp) > 30000000))
                                {
                                    last_check_for_elapse[connection.connection.ClientConnectionId] = now_ticks;

                                    Log.RegisterEvent("Conexión Summary. Time execution more than 5000ms", Log.RegisterEventType.Warning,
                                        string.Format("Index:         {0}", i),
                                        string.Format("IsOpened:      {0}", connection.IsOpened),
                                        string.Format("IsWorking:     {0}", connection.IsWorking),
                                        string.Format("CurrentElapse: {0}ms", connection.CurrentElapse()),
                                        string.Format("ConnectionId:  {0}", connection.connection.ClientConnectionId),
                                        "Query/Stack:   In the following section:"
                                        );

                                    Log.RegisterPlainData("» START LAST QUERY «");

                                    Log.RegisterPlainData(connection.LastQuery);

                                    Log.RegisterPlainData("» END LAST QUERY «");



                                    List<String> lst_data = new List<String>();

                                    // The stack trace is taken on this thread, so it shows the
                                    // caller waiting for a connection, not the code running the
                                    // slow statement.
                                    StackTrace stackTrace = new StackTrace(true);

                                    StackFrame[] stackFrames = stackTrace.GetFrames();



                                    foreach (StackFrame stackFrame in stackFrames)

                                    {

                                        System.Reflection.MethodBase methodBase = stackFrame.GetMethod();

                                        lst_data.Add(string.Format("Método: {0}, Clase: {1}, Línea: {2} File:{3}", methodBase.Name, methodBase.DeclaringType, stackFrame.GetFileLineNumber(), stackFrame.GetFileName()));

                                    }


                                    Log.RegisterPlainData("» STACK TRACE «");

                                    Log.RegisterPlainData(String.Join("\n", lst_data.ToArray()));

                                    Log.RegisterPlainData("» END STACK TRACE «");
                                }
                            }

                            continue;
                        }

                        // A closed entry that is not already connecting gets Connect on a
                        // thread-pool task. The scan does not wait for it, so the entry becomes
                        // usable only on a later scan. The captured variable is declared inside
                        // the loop, so each task gets its own entry.
                        if (!connection.IsOpened)
                        {
                            if (!connection.ConnectionInProgress)
                            {
                                increase++;
                                Task.Run(() =>
                                {
                                    connection.Connect();
                                });
                            }

                            // When increase is a multiple of five, the scan restarts at index 0
                            // after 50 ms, giving background connects time to finish. Because
                            // increase starts at 0, a closed entry that is already connecting, met
                            // before any task is started, triggers a restart at once. After a
                            // restart increase is 1, so the next restart needs four more started
                            // connects. reset up to 3 allows four restarts, at most 200 ms of
                            // sleeping.
                            if (increase % 5 == 0 && reset <= 3)
                            {
                                // The loop's i++ brings the scan back to index 0
                                i = -1;
                                increase = 1;
                                reset++;
                                Log.RegisterEvent(string.Format("Esperando 50ms para verificar conexión disponible desde índice 0. CurrentIndex: {0}. ConnectCount: {1}. ResetCount: {2}. Connections.Count: {3}", i + 1, increase, reset, Connections.Count));
                                Thread.Sleep(50);
                            }

                            continue;
                        }

                        // On hand-out the slow-log timestamp is reset, IsWorking restarts the
                        // stopwatch, and last_use and LastQuery are stamped for the idle check and
                        // the slow-execution log.
                        last_check_for_elapse[connection.connection.ClientConnectionId] = 0;
                        connection.IsWorking = true;
                        connection.last_use = DateTime.UtcNow;
                        connection.LastQuery = query;
                        return connection;
                    }
                }

                // Reached when the scan found nothing or ForceNewConnection was set. After each
                // add_connection the pool is checked, and the flag all_closed is set, ending the
                // loop, as soon as any opened entry is found. When the pool is full add_connection
                // adds nothing, so the loop still ends if some entry is open; otherwise it sleeps
                // 250 ms per round.
                for (int i = 0; i < MAX_TRY_EXECUTIONS; i++)
                {
                    Log.RegisterEvent(string.Format("Obtener conexión nueva para el POOL. Try: {0}/{1} ConnectionStack:{2}. ForceNewConnection: {3}", i, MAX_TRY_EXECUTIONS, Connections.Count, ForceNewConnection));

                    add_connection();
                    if (CurrentCountConnections > 0)
                    {
                        bool all_closed = false;
                        for (int ii = 0; ii < CurrentCountConnections; ii++)
                        {
                            if (Connections[ii].IsOpened)
                            {
                                all_closed = true;
                                break;
                            }
                        }

                        if (all_closed) break;
                    }

                    Log.RegisterEvent(string.Format("No se encuentra conexión disponible después de solicitar una nueva. Esperando 250ms. Try: {0}/{1} ConnectionStack:{2}", i, MAX_TRY_EXECUTIONS, Connections.Count), Log.RegisterEventType.Warning);

                    Thread.Sleep(250);
                }

                // Takes the first opened, non-working entry, which under ForceNewConnection need
                // not be the one just added; LastQuery is not stamped on this path. With the
                // default of 3, phases two and three together sleep at most 1.5 s before the
                // exception, plus any time spent inside Connect.
                if (CurrentCountConnections > 0)
                {
                    for (int i = 0; i < MAX_TRY_EXECUTIONS; i++)
                    {
                        for (int j = 0; j < CurrentCountConnections; j++)
                        {
                            ConnectionManager connection = Connections[j];
                            if (connection.IsOpened && !connection.IsWorking)
                            {
                                connection.IsWorking = true;
                                connection.last_use = DateTime.UtcNow;
                                return connection;
                            }
                        }

                        Log.RegisterEvent(string.Format("Existen conexiones abiertas pero todas trabajando. Esperando 250ms. Try: {0}/{1} ConnectionStack:{2}", i, MAX_TRY_EXECUTIONS, Connections.Count), Log.RegisterEventType.Warning);

                        Thread.Sleep(250);
                    }
                }

                Log.RegisterEvent(string.Format("No se logra obtener una conexión. ConnectionStack:{0}", Connections.Count), Log.RegisterEventType.Error);

                throw new DBConnectionException("No es posible iniciar una conexión a la base de datos", null, StringConnection);
            }
        }

        /// <summary>
        /// Ejecutar comando SQL (Insert, Delete, Update), sólo devuelvo el número de filas que se afectó.
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static int ExeCommand(StringBuilder SQL)
        {
            // Converts the builder and delegates to the string overload.
            return ExeCommand(SQL.ToString());
        }

        /// <summary>
        /// Ejecutar comando SQL (Insert, Delete, Update), sólo devuelvo el número de filas que se afectó.
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static int ExeCommand(string SQL)
        {
            // Runs a text statement with ExecuteNonQuery and returns the affected row count. Each
            // attempt takes an entry from GetConnection. A SqlException closes the entry and is
            // retried only when its Class is 20 or more or its message contains the lower-case
            // text "timeout"; any other SqlException stops the loop. Non-SQL exceptions close the
            // entry and always retry.
            Stopwatch measure_time = null;
            SqlException ex = null;
            ConnectionManager connection;
            int i = 1;
            for (; i <= MAX_TRY_EXECUTIONS; i++)
            {
                // GetConnection runs outside the try, so a DBConnectionException from it ends the
                // method directly without retry.
                connection = GetConnection(SQL);

                if (IsDebug)
                {
                    Log.RegisterEvent("SQLOperations", Log.RegisterEventType.Normal,
                        string.Format("Lap: [{0}]", i),
                        string.Format("Connection: [{0}]", connection.CurrentIndex),
                        string.Format("ConnectionId: [{0}]", connection.connection.ClientConnectionId),
                        "ExeCommand (SQL): " + SQL);
                }

                try
                {
                    // The command is disposed after each attempt. The connection belongs to the
                    // entry and is not disposed here.
                    using (SqlCommand command = new SqlCommand(SQL, connection.connection))
                    {
                        command.CommandType = CommandType.Text;

                        if (TimeMeasure)
                        {
                            measure_time = new Stopwatch();
                            measure_time.Start();
                        }

                        try
                        {
                            // Returning passes through the finally, which clears IsWorking and
                            // frees the entry for the next caller; the connection itself stays
                            // open in the pool.
                            return command.ExecuteNonQuery();
                        }
                        catch (SqlException ex1)
                        {
                            // The entry is closed before the retry decision, so the next attempt
                            // gets a different or reopened connection.
                            connection.CloseConnection();
                            ex = ex1;
                            // On SQL Server, errors of class 20 and above close the connection;
                            // the second test matches by message text only.
                            if (ex1.Class >= 20 || ex1.Message.Contains("timeout"))
                            {
                                Log.RegisterEvent("Error en la ejecución de un query. ExeCommand", ex1, Log.RegisterEventType.Error);
                                continue;
                            }
                            break;
                        }
                        finally
                        {
                            // On the error path CloseConnection has already cleared IsWorking;
                            // this covers the success path.
                            connection.IsWorking = false;
                            if (TimeMeasure)
                            {
                                measure_time.Stop();
                                Log.RegisterEvent("Watchdog. ExeCommand()", Log.RegisterEventType.Normal,
                                new string[] { "TimeElapsed: [" + measure_time.ElapsedMilliseconds.ToString() + "ms]" },
                                SQL);
                            }
                        }
                    }
                }
                catch (Exception ex1)
                {
                    connection.CloseConnection();
                    Log.RegisterEvent("ExeCommand(). Error en ejecución de sentencia SQL. Se lanza reintento", ex1, Log.RegisterEventType.Error, "SQL:" + SQL);
                    continue;
                }
            }

            // After the loop, i is the failing attempt when a non-retryable error broke out, or
            // MAX_TRY_EXECUTIONS + 1 when every attempt was used, so with the default of 3 the log
            // reads 4. ex keeps the last SqlException even if later attempts failed with other
            // exceptions, and that SqlException is the one wrapped and thrown.
            if (ex != null)
            {
                Log.RegisterEvent("ExeCommand()", ex, Log.RegisterEventType.Error,
                    new string[] {
                        "Intentos de ejecución: [" + i.ToString() + " veces]",
                        "Class: [" + ex.Class.ToString() + "]" },
                    SQL.Replace(";", ";\r\n"));
                PrintSQLError(ex, "ExeCommand()");
                throw new Exception("ExeCommand(). Error", ex);
            }

            // Reached only when every attempt failed with a non-SQL exception, or when the loop
            // ran zero times because MAX_TRY_EXECUTIONS is below 1.
            throw new DBException("No fue posible obtener información de la base de datos. ExeCommand(). Intentos:" + i.ToString(), string.Empty);
        }

        /// <summary>
        /// Obtener tabla a partir de un query SQL
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static DataTable GetData(StringBuilder SQL)
        {
            // Converts the builder and delegates to the string overload.
            return GetData(SQL.ToString());
        }

        /// <summary>
        /// Obtener tabla a partir de un query SQL
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static DataTable GetData(string SQL)
        {
            // Fills a DataTable from a text query with SqlDataAdapter, using the same retry rules
            // as ExeCommand. MissingSchemaAction.Add creates columns from the result without key
            // information, so duplicate rows are accepted. Fill leaves an already open connection
            // open, so the entry goes back to the pool usable. After a failure the partly filled
            // table is disposed before throwing.
            DataTable data_table = null;
            Stopwatch measure_time = null;
            ConnectionManager connection;
            SqlException ex = null;
            int i = 1;
            for (; i <= MAX_TRY_EXECUTIONS; i++)
            {
                connection = GetConnection(SQL);

                if (IsDebug)
                {
                    Log.RegisterEvent("SQLOperations", Log.RegisterEventType.Normal,
                        "Lap: [" + i.ToString() + "]",
                        "Connection: [" + connection.CurrentIndex.ToString() + "]",
                        "GetData (SQL): " + SQL);
                }
                try
                {
                    using (SqlDataAdapter adapter = new SqlDataAdapter(SQL, connection.connection))
                    {
                        adapter.MissingSchemaAction = MissingSchemaAction.Add;
                        // A new table per attempt, so rows from a failed attempt never mix with
                        // those of a retry.
                        data_table = new DataTable();
                        if (TimeMeasure)
                        {
                            measure_time = new Stopwatch();
                            measure_time.Start();
                        }

                        try
                        {
                            adapter.Fill(data_table);
                            return data_table;
                        }
                        catch (SqlException ex1)
                        {
                            connection.CloseConnection();
                            ex = ex1;
                            if (ex1.Class >= 20 || ex1.Message.Contains("timeout"))
                            {
                                Log.RegisterEvent("Error en la ejecución de un query. GetData", ex1, Log.RegisterEventType.Error);
                                continue;
                            }

                            break;
                        }
                        finally
                        {
                            connection.IsWorking = false;
                            if (TimeMeasure)
                            {
                                measure_time.Stop();
                                Log.RegisterEvent("Watchdog. GetData()", Log.RegisterEventType.Normal,
                                 "TimeElapsed: [" + measure_time.ElapsedMilliseconds.ToString() + "ms]",
                                 "SQL: " + SQL);
                            }
                        }
                    }
                }
                catch (Exception ex1)
                {
                    connection.CloseConnection();
                    Log.RegisterEvent("GetData(). Error en ejecución de sentencia SQL. Se lanza reintento", ex1, Log.RegisterEventType.Error, "SQL:" + SQL);
                    continue;
                }

            }
            if (data_table != null)
            {
                data_table.Dispose();
            }
            if (ex != null)
            {
                Log.RegisterEvent("GetData()", ex, Log.RegisterEventType.Error,
                    new string[] {
                        "Intentos de ejecución: [" + i.ToString() + " veces]",
                        "Class: [" + ex.Class.ToString() + "]" },
                    SQL.Replace(";", ";\r\n"));
                PrintSQLError(ex, "GetData()");
                throw new Exception("GetData(). Error", ex);
            }

            throw new DBException("No fue posible obtener información de la base de datos. GetData(). Intentos:" + i.ToString(), string.Empty);
        }

        /// <summary>
        /// Devolver un valor de base de datos a partir de una consulta SQL
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static int[] GetIntArray(StringBuilder SQL)
        {
            // Converts the builder and delegates to the string overload.
            return GetIntArray(SQL.ToString());
        }

        /// <summary>
        /// Devolver un valor de base de datos a partir de una consulta SQL
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static int[] GetIntArray(string SQL)
        {
            // Runs GetData and copies column 0 of each row into an int array, disposing the table
            // afterwards. The cast unboxes, so the column must hold exactly int: a bigint, decimal
            // or DBNull value throws InvalidCastException. A result with no rows gives an empty
            // array.
            using (DataTable data = GetData(SQL))
            {
                int total_records = data.Rows.Count;
                if (total_records <= 0)
                {
                    return new int[] { };
                }
                int[] result = new int[total_records];
                for (int i = 0; i < total_records; i++)
                {
                    result[i] = (int)data.Rows[i][0];
                }
                return result;
            }
        }

        /// <summary>
        /// Devolver DataReader con consulta SQL
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static SqlDataReader GetReader(StringBuilder SQL)
        {
            // Converts the builder and delegates to the string overload.
            return GetReader(SQL.ToString());
        }

        /// <summary>
        /// Devolver DataReader con consulta SQL
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static SqlDataReader GetReader(string SQL)
        {
            // Returns an open SqlDataReader on the connection of one pool entry, retrying like
            // ExeCommand. On success the SqlConnection is detached from the entry, so the caller
            // must close or dispose the reader to release that connection.
            ConnectionManager connection;
            SqlException ex = null;
            int i = 1;
            for (; i <= MAX_TRY_EXECUTIONS; i++)
            {
                connection = GetConnection(SQL);

                if (IsDebug)
                {
                    Log.RegisterEvent("SQLOperations", Log.RegisterEventType.Normal,
                        "Lap: [" + i.ToString() + "]",
                        "Connection: [" + connection.CurrentIndex.ToString() + "]",
                        "GetReader (SQL): " + SQL);
                }
                try
                {
                    using (SqlCommand cmd = new SqlCommand(SQL, connection.connection))
                    {
                        cmd.CommandType = CommandType.Text;
                        try
                        {
                            // The reader takes the connection along and closes it when it is
                            // closed; the pool's entry opens a new one, so no other query runs
                            // on a connection whose reader is still open.
                            SqlDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                            // The id is dropped from the slow-log map, and the field is nulled so
                            // that CloseConnection neither disposes the reader's connection nor
                            // looks up its id. CloseConnection then marks the entry closed, and
                            // the next GetConnection scan opens a new connection for the same
                            // entry.
                            lock (_lock) last_check_for_elapse.Remove(connection.connection.ClientConnectionId);
                            connection.connection = null;
                            connection.CloseConnection();
                            return reader;
                        }
                        catch (SqlException ex1)
                        {
                            connection.CloseConnection();
                            ex = ex1;
                            if (ex1.Class >= 20 || ex1.Message.Contains("timeout"))
                            {
                                Log.RegisterEvent("Error en la ejecución de un query. GetReader", ex1, Log.RegisterEventType.Error);
                                continue;
                            }
                            break;
                        }
                        finally
                        {
                            // Also runs after the CloseConnection on the success path, leaving the
                            // entry closed and free.
                            connection.IsWorking = false;
                        }
                    }
                }
                catch (Exception ex1)
                {
                    connection.CloseConnection();
                    Log.RegisterEvent("GetReader(). Error en ejecución de sentencia SQL. Se lanza reintento", ex1, Log.RegisterEventType.Error, "SQL:" + SQL);
                    continue;
                }

            }

            if (ex != null)
            {
                Log.RegisterEvent("GetReader()", ex, Log.RegisterEventType.Error,
                    new string[] {
                        "Intentos de ejecución: [" + i.ToString() + " veces]",
                        "Class: [" + ex.Class.ToString() + "]" },
                    SQL.Replace(";", ";\r\n"));
                PrintSQLError(ex, "GetReader()");
                throw new Exception("GetReader(). Error", ex);
            }

            throw new DBException("No fue posible obtener información de la base de datos. GetReader(). Intentos:" + i.ToString(), string.Empty);
        }

        /// <summary>
        /// Devolver un valor de base de datos a partir de una consulta SQL
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static object GetUniqueValue(StringBuilder SQL)
        {
            // Converts the builder and delegates to the string overload.
            return GetUniqueValue(SQL.ToString());
        }

        /// <summary>
        /// Devolver un valor de base de datos a partir de una consulta SQL
        /// </summary>
        /// <param name="SQL"></param>
        /// <returns></returns>
        public static object GetUniqueValue(string SQL)
        {
            // Runs ExecuteScalar, which returns the first column of the first row, with the retry
            // rules of ExeCommand. A SQL NULL is turned into null, and ExecuteScalar also gives
            // null when no row comes back, so callers cannot tell these two cases apart.
            Stopwatch measure_time = null;
            SqlException ex = null;
            ConnectionManager connection;
            int i = 1;
            for (; i <= MAX_TRY_EXECUTIONS; i++)
            {
                connection = GetConnection(SQL);

                if (IsDebug)
                {
                    Log.RegisterEvent("SQLOperations", Log.RegisterEventType.Normal,
                        "Lap: [" + i.ToString() + "]",
                        "Connection: [" + connection.CurrentIndex.ToString() + "]",
                        "GetUniqueValue (SQL): " + SQL);
                }
                try
                {
                    using (SqlCommand command = new SqlCommand(SQL, connection.connection))
                    {
                        command.CommandType = CommandType.Text;
                        if (TimeMeasure)
                        {
                            measure_time = new Stopwatch();
                            measure_time.Start();
                        }
                        try
                        {
                            object result;
                            result = command.ExecuteScalar();
                            // DBNull.Value is the single DBNull instance, so a reference
                            // comparison is enough.
                            result = result == DBNull.Value ? null : result;
                            return result;
                        }
                        catch (SqlException ex1)
                        {
                            connection.CloseConnection();
                            ex = ex1;
                            if (ex1.Class >= 20 || ex1.Message.Contains("timeout"))
                            {
                                Log.RegisterEvent("Error en la ejecución de un query. GetUniqueValue", ex1, Log.RegisterEventType.Error);
                                continue;
                            }
                            break;
                        }
                        finally
                        {
                            connection.IsWorking = false;
                            if (TimeMeasure)
                            {
                                measure_time.Stop();
                                Log.RegisterEvent("Watchdog. GetUniqueValue()", Log.RegisterEventType.Normal,
                                "TimeElapsed: [" + measure_time.ElapsedMilliseconds.ToString() + "ms]",
                                "SQL: " + SQL);
                            }
                        }
                    }
                }
                catch (Exception ex1)
                {
                    connection.CloseConnection();
                    Log.RegisterEvent("GetUniqueValue(). Error en ejecución de sentencia SQL. Se lanza reintento", ex1, Log.RegisterEventType.Error, "SQL:" + SQL);
                    continue;
                }

            }

            if (ex != null)
            {
                Log.RegisterEvent("GetUniqueValue()", ex, Log.RegisterEventType.Error,
                    new string[] {
                        "Intentos de ejecución: [" + i.ToString() + " veces]",
                        "Class: [" + ex.Class.ToString() + "]" },
                    SQL.Replace(";", ";\r\n"));
                PrintSQLError(ex, "GetUniqueValue()");
                throw new Exception("GetUniqueValue(). Error", ex);
            }

            throw new DBException("No fue posible obtener información de la base de datos. GetUniqueValue(). Intentos:" + i.ToString(), string.Empty);
        }

        /// <summary>
        /// Ejecutar St
        /// </summary>
        /// <param name="Procedure"></param>
        internal static void ExeProcedure(SqlCommand Procedure)
        {
            // Executes a caller-built stored-procedure command with ExecuteNonQuery and the retry
            // rules of ExeCommand. The command is disposed in the finally, so the caller must not
            // reuse it after this call. Parameters are logged with IsDebug, and with their values
            // again when the call finally fails.
            Stopwatch measure_time = null;
            ConnectionManager connection;
            SqlException ex = null;
            int i = 1;
            for (; i <= MAX_TRY_EXECUTIONS; i++)
            {
                // The text recorded as LastQuery is the procedure name with an "SP: " prefix.
                connection = GetConnection("SP: " + Procedure.CommandText);

                if (IsDebug)
                {
                    int params_count = Procedure.Parameters.Count;
                    StringBuilder _p = new StringBuilder();
                    for (int j = 0; j < params_count; j++)
                    {
                        SqlParameter param = Procedure.Parameters[j];
                        _p.Append(param.ParameterName).Append(":").Append(param.SqlDbType.ToString()).Append(" = ").Append(param.Value).Append("\r\n");
                    }
                    Log.RegisterEvent("SQLOperations", Log.RegisterEventType.Normal,
                        new string[] {
                            "Lap: [" + i.ToString() + "]",
                            "Connection: [" + connection.CurrentIndex.ToString() + "]",
                            "ExeProcedure (SQL): " + Procedure.CommandText },
                        _p.ToString());
                }

                try
                {
                    // The command is bound to each attempt's connection, so a retry runs on the
                    // newly handed-out connection. If the assignment throws, CloseConnection also
                    // clears IsWorking and the attempt is retried without recording ex, so a run
                    // of only such failures ends in DBException.
                    Procedure.Connection = connection.connection;
                }
                catch (Exception ex_pexeption)
                {
                    connection.CloseConnection();
                    Log.RegisterEvent("ExeProcedure(). Estableciendo conexión activa en procedimiento. Se lanza reintento", ex_pexeption, Log.RegisterEventType.Error);
                    continue;
                }

                if (TimeMeasure)
                {
                    measure_time = new Stopwatch();
                    measure_time.Start();
                }
                try
                {
                    Procedure.ExecuteNonQuery();
                    return;
                }
                catch (SqlException ex1)
                {
                    connection.CloseConnection();
                    ex = ex1;
                    if (ex1.Class >= 20 || ex1.Message.Contains("timeout"))
                    {
                        Log.RegisterEvent("Error en la ejecución de un query. ExeProcedure", ex1, Log.RegisterEventType.Error);
                        continue;
                    }
                    break;
                }
                finally
                {
                    connection.IsWorking = false;
                    Procedure.Dispose();

                    if (TimeMeasure)
                    {
                        measure_time.Stop();
                        Log.RegisterEvent("Watchdog. ExeProcedure()", Log.RegisterEventType.Normal,
                        "TimeElapsed: [" + measure_time.ElapsedMilliseconds.ToString() + "ms]",
                        "StoreProcedure: [" + Procedure.CommandText + "]");
                    }

                }

            }

            // Parameter names and values are collected for the failure log.
            StringBuilder strParam = new StringBuilder();
            strParam.Append("Parámetros:\r\n");
            foreach (SqlParameter param in Procedure.Parameters)
            {
                strParam.Append("\r\n").Append(param.ParameterName).Append(": ").Append(param.Value);
            }

            if (ex != null)
            {
                Log.RegisterEvent("ExeProcedure()", ex, Log.RegisterEventType.Error,
                    new string[] {
                        "Intentos de ejecución: [" + i.ToString() + " veces]",
                        "Class: [" + ex.Class.ToString() + "]",
                        "StoreProcedure: [" + Procedure.CommandText + "]" },
                    strParam.ToString());
                PrintSQLError(ex, "ExeProcedure()");
                throw new Exception("ExeProcedure(). Error", ex);
            }

            throw new DBException("No fue posible obtener información de la base de datos. GetProcedure(). Intentos:" + i.ToString(), string.Empty);

        }

        /// <summary>
        /// Obtener tabla a partir de un procedimiento almacenado
        /// </summary>
        /// <param name="Procedure"></param>
        /// <returns></returns>
        internal static DataTable GetDataFromProcedure(SqlCommand Procedure)
        {
            // Fills a DataTable from a caller-built stored-procedure command.
            // MissingSchemaAction.AddWithKey copies key and uniqueness information, so duplicate
            // rows can raise ConstraintException during Fill. ex is typed Exception because
            // non-SQL exceptions from Fill are also recorded and retried. stop ends the outer
            // retry loop after a constraint failure that repeats or after a non-retryable
            // SqlException.
            Stopwatch measure_time = null;
            Exception ex = null;
            ConnectionManager connection;
            DataTable data_table = null;
            int i = 1;
            for (; i <= MAX_TRY_EXECUTIONS; i++)
            {
                connection = GetConnection("SP: " + Procedure.CommandText);

                if (IsDebug)
                {
                    int params_count = Procedure.Parameters.Count;
                    StringBuilder _p = new StringBuilder();
                    for (int j = 0; j < params_count; j++)
                    {
                        SqlParameter param = Procedure.Parameters[j];
                        _p.Append(param.ParameterName).Append(":").Append(param.SqlDbType.ToString()).Append(" = ").Append(param.Value).Append("\r\n");
                    }

                    Log.RegisterEvent("SQLOperations", Log.RegisterEventType.Normal,
                        new string[] {
                            "Lap: [" + i.ToString() + "]",
                            "Connection: [" + connection.CurrentIndex.ToString() + "]",
                            "GetDataFromProcedure (SQL): " + Procedure.CommandText },
                        _p.ToString());
                }
                try
                {
                    Procedure.Connection = connection.connection;
                }
                catch (Exception ex_pexeption)
                {
                    connection.CloseConnection();
                    Log.RegisterEvent("GetDataFromProcedure(). Estableciendo conexión activa en procedimiento. Se lanza reintento", ex_pexeption, Log.RegisterEventType.Error);
                    continue;
                }

                bool stop = false;
                using (SqlDataAdapter adapter = new SqlDataAdapter(Procedure))
                {
                    data_table = new DataTable();
                    adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    if (TimeMeasure)
                    {
                        measure_time = new Stopwatch();
                        measure_time.Start();
                    }
                    int x = 0;
                    // Handles the constraint case: the first ConstraintException clears the rows,
                    // turns off Unique on every column and fills again. The finally runs on each
                    // pass, so IsWorking is cleared and the command disposed before the refill.
                    while (true)
                    {
                        try
                        {
                            x++;
                            adapter.Fill(data_table);
                            return data_table;
                        }
                        catch (ConstraintException ex1)
                        {
                            if (x < 2)
                            {
                                data_table.Clear();
                                foreach (var item in data_table.Columns)
                                {
                                    ((DataColumn)item).Unique = false;
                                }
                                continue;
                            }
                            // On the second failure the error rows are logged with their state,
                            // error text and values. j is tested after each row, so after the
                            // seventh row "..." is added and the listing stops. ex is not set on
                            // this path, so the method ends with DBException, not a wrapped
                            // exception.
                            List<string> param = new List<string>();
                            DataRow[] error = data_table.GetErrors();
                            param.Add("Filas con error: " + error.Length);
                            int j = 0;
                            foreach (var item in error)
                            {
                                param.Add("-- Row: " + item.RowState.ToString());
                                param.Add("Error: " + item.RowError);
                                foreach (var col in item.ItemArray)
                                {
                                    param.Add("Col: " + col.ToString());
                                }
                                if (j++ > 5)
                                {
                                    param.Add("...");
                                    break;
                                }
                            }
                            Log.RegisterEvent("Error  en la ejecución de un query. GetDataFromProcedure", ex1, Log.RegisterEventType.Error, param.ToArray());
                            stop = true;
                            break;
                        }
                        catch (SqlException ex1)
                        {
                            connection.CloseConnection();
                            ex = ex1;
                            // A retryable SqlException leaves stop false, so leaving the inner
                            // loop moves the outer loop to its next attempt; a non-retryable one
                            // sets stop and ends the retries.
                            if (ex1.Class >= 20 || ex1.Message.Contains("timeout"))
                            {
                                Log.RegisterEvent("Error en la ejecución de un query. GetDataFromProcedure", ex1, Log.RegisterEventType.Error);
                                break;
                            }
                            stop = true;
                            break;
                        }
                        catch (Exception ex1)
                        {
                            // Any other exception closes the entry, is kept in ex and is retried
                            // on the next outer attempt.
                            connection.CloseConnection();
                            ex = ex1;
                            Log.RegisterEvent("Error  en la ejecución de un query. GetDataFromProcedure", ex1, Log.RegisterEventType.Error);
                            break;
                        }
                        finally
                        {
                            connection.IsWorking = false;
                            Procedure.Dispose();

                            if (TimeMeasure)
                            {
                                measure_time.Stop();
                                Log.RegisterEvent("Watchdog. GetDataFromProcedure()", Log.RegisterEventType.Normal,
                                "TimeElapsed: [" + measure_time.ElapsedMilliseconds.ToString() + "ms]",
                                "StoreProcedure: [" + Procedure.CommandText + "]");
                            }
                        }
                    }
                }

                if (stop) break;
            }
            // The table and command are disposed before the failure log, which still reads the
            // command's text and parameters.
            if (data_table != null)
            {
                data_table.Dispose();
            }
            if (Procedure != null)
            {
                Procedure.Dispose();
            }
            StringBuilder strParam = new StringBuilder();
            strParam.Append("Parámetros:\r\n");
            foreach (SqlParameter param in Procedure.Parameters)
            {
                strParam.Append("\r\n").Append(param.ParameterName).Append(": ").Append(param.Value);
            }

            if (ex != null)
            {
                // Only a SqlException carries Class and the detailed error dump.
                bool is_sql_excp = ex is SqlException;
                Log.RegisterEvent("GetDataFromProcedure()", ex, Log.RegisterEventType.Error,
                    new string[] {
                        "Intentos de ejecución: [" + i.ToString() + " veces]",
                        "Class: [" + (is_sql_excp ? ((SqlException)ex).Class.ToString() : string.Empty) + "]",
                        "StoreProcedure: [" + Procedure.CommandText + "]" },
                    strParam.ToString());
                if (is_sql_excp)
                {
                    PrintSQLError((SqlException)ex, "GetDataFromProcedure()");
                }
                throw new Exception("GetDataFromProcedure(). Error", ex);
            }

            throw new DBException("No fue posible obtener información de la base de datos. GetDataFromProcedure(). Intentos:" + i.ToString(), string.Empty);
        }

        /// <summary>
        /// Obtener un valor por medio de un procedimiento almacenado
        /// </summary>
        /// <param name="Procedure"></param>
        /// <returns></returns>
        internal static object GetUniqueValueFromProcedure(SqlCommand Procedure)
        {
            // Stored-procedure version of GetUniqueValue: ExecuteScalar on the caller's command,
            // SQL NULL mapped to null, the retry rules of ExeCommand, and the command disposed in
            // the finally of each attempt.
            Stopwatch measure_time = null;
            ConnectionManager connection;
            SqlException ex = null;
            int i = 1;
            for (; i <= MAX_TRY_EXECUTIONS; i++)
            {
                connection = GetConnection("SP: " + Procedure.CommandText);

                if (IsDebug)
                {
                    int params_count = Procedure.Parameters.Count;
                    StringBuilder _p = new StringBuilder();
                    for (int j = 0; j < params_count; j++)
                    {
                        SqlParameter param = Procedure.Parameters[j];
                        _p.Append(param.ParameterName).Append(":").Append(param.SqlDbType.ToString()).Append(" = ").Append(param.Value).Append("\r\n");
                    }
                    Log.RegisterEvent("SQLOperations", Log.RegisterEventType.Normal,
                        new string[] {
                            "Lap: [" + i.ToString() + "]",
                            "Connection: [" + connection.CurrentIndex.ToString() + "]",
                            "GetUniqueValueFromProcedure (SQL): " + Procedure.CommandText },
                        _p.ToString());
                }
                try
                {
                    Procedure.Connection = connection.connection;
                }
                catch (Exception ex_pexeption)
                {
                    connection.CloseConnection();
                    Log.RegisterEvent("GetUniqueValueFromProcedure(). Estableciendo conexión activa en procedimiento. Se lanza reintento", ex_pexeption, Log.RegisterEventType.Error);
                    continue;
                }
                if (TimeMeasure)
                {
                    measure_time = new Stopwatch();
                    measure_time.Start();
                }

                try
                {
                    object result = Procedure.ExecuteScalar();
                    result = result == DBNull.Value ? null : result;
                    return result;
                }
                catch (SqlException ex1)
                {
                    connection.CloseConnection();
                    ex = ex1;
                    if (ex1.Class >= 20 || ex1.Message.Contains("timeout"))
                    {
                        Log.RegisterEvent("Error en la ejecución de un query. GetUniqueValueFromProcedure", ex1, Log.RegisterEventType.Error);
                        continue;
                    }
                    break;
                }
                finally
                {
                    connection.IsWorking = false;
                    Procedure.Dispose();
                    if (TimeMeasure)
                    {
                        measure_time.Stop();
                        Log.RegisterEvent("Watchdog. GetUniqueValueFromProcedure()", Log.RegisterEventType.Normal,
                        "TimeElapsed: [" + measure_time.ElapsedMilliseconds.ToString() + "ms]",
                        "StoreProcedure: [" + Procedure.CommandText + "]");
                    }
                }

            }

            StringBuilder strParam = new StringBuilder();
            strParam.Append("Parámetros:\r\n");
            foreach (SqlParameter param in Procedure.Parameters)
            {
                strParam.Append("\r\n").Append(param.ParameterName).Append(": ").Append(param.Value);
            }

            if (ex != null)
            {
                Log.RegisterEvent("GetUniqueValueFromProcedure()", ex, Log.RegisterEventType.Error,
                    new string[] {
                        "Intentos de ejecución: [" + i.ToString() + " veces]",
                        "Class: [" + ex.Class.ToString() + "]",
                        "StoreProcedure: [" + Procedure.CommandText + "]" },
                    strParam.ToString());
                PrintSQLError(ex, "GetUniqueValueFromProcedure()");
                throw new Exception("GetUniqueValueFromProcedure(). Error", ex);
            }

            throw new DBException("No fue posible obtener información de la base de datos. GetUniqueValueFromProcedure(). Intentos:" + i.ToString(), string.Empty);
        }

        /// <summary>
        /// Builds a stored-procedure command from the public properties of arguments and returns
        /// the table filled by sp_getdata.
        /// </summary>
        public static DataTable SP_GetData(string sp_name, object arguments)
        {
            var Procedure = sp_create_command(sp_name, arguments);
            return sp_getdata(Procedure);
        }
        /// <summary>
        /// Builds the same command as SP_GetData and runs it through sp_getdata, discarding the
        /// returned table, so the procedure runs through a DataAdapter fill.
        /// </summary>
        public static void SP_Execute(string sp_name, object arguments)
        {
            var Procedure = sp_create_command(sp_name, arguments);
            sp_getdata(Procedure);
        }

        private static SqlCommand sp_create_command(string sp_name, object arguments)
        {
            // Creates a StoredProcedure command named sp_name with one input parameter per public
            // property of the runtime type of arguments, named exactly as the property. Example:
            // new { Id = 5, Name = "x" } gives Id as Int with value 5 and Name as VarChar with
            // value "x". A null arguments yields no parameters, and a null property value is
            // assigned as null, not as DBNull.Value.
            var Procedure = new SqlCommand(sp_name);
            Procedure.CommandType = CommandType.StoredProcedure;
            if (arguments != null)
            {
                foreach (var arg in arguments.GetType().GetProperties())
                {
                    SqlParameter param = new SqlParameter(arg.Name, sp_getdbtype(arg.PropertyType));
                    param.Direction = ParameterDirection.Input;
                    param.Value = arg.GetValue(arguments);
                    Procedure.Parameters.Add(param);
                }
            }
            return Procedure;
        }

        private static SqlDbType sp_getdbtype(Type Type)
        {
            // Matches exact types only: int, DateTime and decimal map to their SqlDbType, and
            // every other type becomes VarChar. That includes long, bool, Guid and nullable types
            // such as int?, whose Type differs from typeof(int).
            if (Type == typeof(int))
                return SqlDbType.Int;
            if (Type == typeof(DateTime))
                return SqlDbType.DateTime;
            if (Type == typeof(decimal))
                return SqlDbType.Decimal;

            return SqlDbType.VarChar;
        }

        private static void sp_execute(SqlCommand Procedure)
        {
            // Same flow as ExeProcedure: bind the command to each attempt's connection, run
            // ExecuteNonQuery, retry on class 20 or higher or on "timeout" messages, and dispose
            // the command in the finally.
            Stopwatch measure_time = null;
            ConnectionManager connection;
            SqlException ex = null;
            int i = 1;
            for (; i <= MAX_TRY_EXECUTIONS; i++)
            {
                connection = GetConnection("SP: " + Procedure.CommandText);

                if (IsDebug)
                {
                    int params_count = Procedure.Parameters.Count;
                    StringBuilder _p = new StringBuilder();
                    for (int j = 0; j < params_count; j++)
                    {
                        SqlParameter param = Procedure.Parameters[j];
                        _p.Append(param.ParameterName).Append(":").Append(param.SqlDbType.ToString()).Append(" = ").Append(param.Value).Append("\r\n");
                    }
                    Log.RegisterEvent("SQLOperations", Log.RegisterEventType.Normal,
                        new string[] {
                            "Lap: [" + i.ToString() + "]",
                            "Connection: [" + connection.CurrentIndex.ToString() + "]",
                            "ExeProcedure (SQL): " + Procedure.CommandText },
                        _p.ToString());
                }

                try
                {
                    Procedure.Connection = connection.connection;
                }
                catch (Exception ex_pexeption)
                {
                    connection.CloseConnection();
                    Log.RegisterEvent("ExeProcedure(). Estableciendo conexión activa en procedimiento. Se lanza reintento", ex_pexeption, Log.RegisterEventType.Error);
                    continue;
                }

                if (TimeMeasure)
                {
                    measure_time = new Stopwatch();
                    measure_time.Start();
                }
                try
                {
                    Procedure.ExecuteNonQuery();
                    return;
                }
                catch (SqlException ex1)
                {
                    connection.CloseConnection();
                    ex = ex1;
                    if (ex1.Class >= 20 || ex1.Message.Contains("timeout"))
                    {
                        Log.RegisterEvent("Error en la ejecución de un query. ExeProcedure", ex1, Log.RegisterEventType.Error);
                        continue;
                    }
                    break;
                }
                finally
                {
                    connection.IsWorking = false;
                    Procedure.Dispose();

                    if (TimeMeasure)
                    {
                        measure_time.Stop();
                        Log.RegisterEvent("Watchdog. ExeProcedure()", Log.RegisterEventType.Normal,
                        "TimeElapsed: [" + measure_time.ElapsedMilliseconds.ToString() + "ms]",
                        "StoreProcedure: [" + Procedure.CommandText + "]");
                    }
                }

            }

            StringBuilder strParam = new StringBuilder();
            strParam.Append("Parámetros:\r\n");
            foreach (SqlParameter param in Procedure.Parameters)
            {
                strParam.Append("\r\n").Append(param.ParameterName).Append(": ").Append(param.Value);
            }

            if (ex != null)
            {
                Log.RegisterEvent("ExeProcedure()", ex, Log.RegisterEventType.Error,
                    new string[] {
                        "Intentos de ejecución: [" + i.ToString() + " veces]",
                        "Class: [" + ex.Class.ToString() + "]",
                        "StoreProcedure: [" + Procedure.CommandText + "]" },
                    strParam.ToString());
                PrintSQLError(ex, "ExeProcedure()");
                throw new Exception("ExeProcedure(). Error", ex);
            }

            throw new DBException("No fue posible obtener información de la base de datos. GetProcedure(). Intentos:" + i.ToString(), string.Empty);
        }
        private static DataTable sp_getdata(SqlCommand Procedure)
        {
            // Like GetDataFromProcedure without the constraint handling. Only SqlException is
            // caught inside an attempt, so a ConstraintException raised under AddWithKey, or any
            // other exception from Fill, leaves the method after the finally clears IsWorking and
            // disposes the command. In that case the entry is not closed.
            Stopwatch measure_time = null;
            SqlException ex = null;
            ConnectionManager connection;
            DataTable data_table = null;
            int i = 1;
            for (; i <= MAX_TRY_EXECUTIONS; i++)
            {
                connection = GetConnection("SP: " + Procedure.CommandText);

                if (IsDebug)
                {
                    int params_count = Procedure.Parameters.Count;
                    StringBuilder _p = new StringBuilder();
                    for (int j = 0; j < params_count; j++)
                    {
                        SqlParameter param = Procedure.Parameters[j];
                        _p.Append(param.ParameterName).Append(":").Append(param.SqlDbType.ToString()).Append(" = ").Append(param.Value).Append("\r\n");
                    }

                    Log.RegisterEvent("SQLOperations", Log.RegisterEventType.Normal,
                        new string[] {
                            "Lap: [" + i.ToString() + "]",
                            "Connection: [" + connection.CurrentIndex.ToString() + "]",
                            "GetDataFromProcedure (SQL): " + Procedure.CommandText },
                        _p.ToString());
                }
                try
                {
                    Procedure.Connection = connection.connection;
                }
                catch (Exception ex_pexeption)
                {
                    connection.CloseConnection();
                    Log.RegisterEvent("GetDataFromProcedure(). Estableciendo conexión activa en procedimiento. Se lanza reintento", ex_pexeption, Log.RegisterEventType.Error);
                    continue;
                }
                using (SqlDataAdapter adapter = new SqlDataAdapter(Procedure))
                {
                    data_table = new DataTable();
                    adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                    if (TimeMeasure)
                    {
                        measure_time = new Stopwatch();
                        measure_time.Start();
                    }
                    try
                    {
                        adapter.Fill(data_table);
                        return data_table;
                    }
                    catch (SqlException ex1)
                    {
                        connection.CloseConnection();
                        ex = ex1;
                        if (ex1.Class >= 20 || ex1.Message.Contains("timeout"))
                        {
                            Log.RegisterEvent("Error en la ejecución de un query. GetDataFromProcedure", ex1, Log.RegisterEventType.Error);
                            continue;
                        }

                        break;
                    }
                    finally
                    {
                        connection.IsWorking = false;
                        Procedure.Dispose();

                        if (TimeMeasure)
                        {
                            measure_time.Stop();
                            Log.RegisterEvent("Watchdog. GetDataFromProcedure()", Log.RegisterEventType.Normal,
                            "TimeElapsed: [" + measure_time.ElapsedMilliseconds.ToString() + "ms]",
                            "StoreProcedure: [" + Procedure.CommandText + "]");
                        }
                    }
                }
            }
            if (data_table != null)
            {
                data_table.Dispose();
            }

            StringBuilder strParam = new StringBuilder();
            strParam.Append("Parámetros:\r\n");
            foreach (SqlParameter param in Procedure.Parameters)
            {
                strParam.Append("\r\n").Append(param.ParameterName).Append(": ").Append(param.Value);
            }

            if (ex != null)
            {
                Log.RegisterEvent("GetDataFromProcedure()", ex, Log.RegisterEventType.Error,
                    new string[] {
                        "Intentos de ejecución: [" + i.ToString() + " veces]",
                        "Class: [" + ex.Class.ToString() + "]",
                        "StoreProcedure: [" + Procedure.CommandText + "]" },
                    strParam.ToString());
                PrintSQLError(ex, "GetDataFromProcedure()");
                throw new Exception("GetDataFromProcedure(). Error", ex);
            }

            throw new DBException("No fue posible obtener información de la base de datos. GetDataFromProcedure(). Intentos:" + i.ToString(), string.Empty);
        }
        private static object sp_getvalue(SqlCommand Procedure)
        {
            // Same flow as GetUniqueValueFromProcedure: ExecuteScalar on the caller's command in
            // each attempt, with SQL NULL returned as null.
            Stopwatch measure_time = null;
            ConnectionManager connection;
            SqlException ex = null;
            int i = 1;
            for (; i <= MAX_TRY_EXECUTIONS; i++)
            {
                connection = GetConnection("SP: " + Procedure.CommandText);

                if (IsDebug)
                {
                    int params_count = Procedure.Parameters.Count;
                    StringBuilder _p = new StringBuilder();
                    for (int j = 0; j < params_count; j++)
                    {
                        SqlParameter param = Procedure.Parameters[j];
                        _p.Append(param.ParameterName).Append(":").Append(param.SqlDbType.ToString()).Append(" = ").Append(param.Value).Append("\r\n");
                    }
                    Log.RegisterEvent("SQLOperations", Log.RegisterEventType.Normal,
                        new string[] {
                            "Lap: [" + i.ToString() + "]",
                            "Connection: [" + connection.CurrentIndex.ToString() + "]",
                            "GetUniqueValueFromProcedure (SQL): " + Procedure.CommandText },
                        _p.ToString());
                }
                try
                {
                    Procedure.Connection = connection.connection;
                }
                catch (Exception ex_pexeption)
                {
                    connection.CloseConnection();
                    Log.RegisterEvent("GetUniqueValueFromProcedure(). Estableciendo conexión activa en procedimiento. Se lanza reintento", ex_pexeption, Log.RegisterEventType.Error);
                    continue;
                }
                if (TimeMeasure)
                {
                    measure_time = new Stopwatch();
                    measure_time.Start();
                }

                try
                {
                    object result = Procedure.ExecuteScalar();
                    result = result == DBNull.Value ? null : result;
                    return result;
                }
                catch (SqlException ex1)
                {
                    connection.CloseConnection();
                    ex = ex1;
                    if (ex1.Class >= 20 || ex1.Message.Contains("timeout"))
                    {
                        Log.RegisterEvent("Error en la ejecución de un query. GetUniqueValueFromProcedure", ex1, Log.RegisterEventType.Error);
                        continue;
                    }
                    break;
                }
                finally
                {
                    connection.IsWorking = false;
                    Procedure.Dispose();
                    if (TimeMeasure)
                    {
                        measure_time.Stop();
                        Log.RegisterEvent("Watchdog. GetUniqueValueFromProcedure()", Log.RegisterEventType.Normal,
                        "TimeElapsed: [" + measure_time.ElapsedMilliseconds.ToString() + "ms]",
                        "StoreProcedure: [" + Procedure.CommandText + "]");
                    }
                }

            }

            StringBuilder strParam = new StringBuilder();
            strParam.Append("Parámetros:\r\n");
            foreach (SqlParameter param in Procedure.Parameters)
            {
                strParam.Append("\r\n").Append(param.ParameterName).Append(": ").Append(param.Value);
            }

            if (ex != null)
            {
                Log.RegisterEvent("GetUniqueValueFromProcedure()", ex, Log.RegisterEventType.Error,
                    new string[] {
                        "Intentos de ejecución: [" + i.ToString() + " veces]",
                        "Class: [" + ex.Class.ToString() + "]",
                        "StoreProcedure: [" + Procedure.CommandText + "]" },
                    strParam.ToString());
                PrintSQLError(ex, "GetUniqueValueFromProcedure()");
                throw new Exception("GetUniqueValueFromProcedure(). Error", ex);
            }

            throw new DBException("No fue posible obtener información de la base de datos. GetUniqueValueFromProcedure(). Intentos:" + i.ToString(), string.Empty);
        }
        internal static DataTable GetSchema(string CollectionName, string[] restrictionValues)
        {
            Stopwatch measure_time = null;
            // Forces GetConnection past its reuse scan, so a new entry is added when the pool has
            // room, though the entry handed back is the first opened, free one. There is no retry:
            // the schema call runs once, and a failure is logged with the restriction values and
            // rethrown.
            ConnectionManager connection = GetConnection("Connection.GetSchema()", true);

            if (TimeMeasure)
            {
                measure_time = new Stopwatch();
                measure_time.Start();
            }
            try
            {
                // CollectionName and restrictionValues go straight to SqlConnection.GetSchema on
                // the entry's open connection.
                return connection.connection.GetSchema(CollectionName, restrictionValues);
            }
            catch (Exception ex)
            {
                Log.RegisterEvent("Error al obtener esquema de tabla. GetSchema. CollectionName: " + CollectionName, ex, Log.RegisterEventType.Error, restrictionValues);
                throw;
            }
            finally
            {
                // Releases the entry for reuse without closing it, on success and on failure
                // alike.
                connection.IsWorking = false;
                if (TimeMeasure)
                {
                    measure_time.Stop();
                    Log.RegisterEvent("Watchdog", Log.RegisterEventType.Normal,
                     "Sentence: GetSchema()",
                     "ElapsedTime: [" + measure_time.ElapsedMilliseconds.ToString() + "ms]");
                }
            }
        }

        /// <summary>
        /// Read-only views of the pool counters. _StartTime is local time, unlike the UTC last_use
        /// stamps.
        /// </summary>
        public static long _ExecutionCount { get { return ExecutionCount; } }

        public static DateTime _StartTime { get { return StartTime; } }

        public static int _TopConnections { get { return TopConnections; } }

        public static int _AddConnectionRequestCount { get { return AddConnectionRequestCount; } }
    }
}
