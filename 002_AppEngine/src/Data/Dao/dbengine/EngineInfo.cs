using System;

namespace AppEngine.Data.Dao.dbengine
{
    /// <summary>
    /// Static class with information about SQL server, like service name or server name.
    /// </summary>
    public static class EngineInfo
    {
        /// <summary>
        /// SQL Server version.
        /// </summary>
        public static string Version()
        { 
            // The casts assume the column types SQL Server returns for these functions.
            // @@SERVERNAME can be NULL, and the string cast then gives null.
            return (string) SQLOperations.GetUniqueValue("SELECT @@VERSION;");
        }
        /// <summary>
        /// Number of bytes returned by a SELECT statement on a text or image column.
        /// </summary>
        public static int TextSize()
        { 
            // @@TEXTSIZE, @@SPID and @@MAX_CONNECTIONS are int in SQL Server, so unboxing to int
            // matches them.
            return (int) SQLOperations.GetUniqueValue("SELECT @@TEXTSIZE;");
        }
        /// <summary>
        /// Current session process ID (PID) number.
        /// </summary>
        public static int SPID()
        { 
            return (int) SQLOperations.GetUniqueValue("SELECT @@SPID;");
        }
        /// <summary>
        /// Name of service connected to.
        /// </summary>
        public static string ServiceName()
        { 
            return (string) SQLOperations.GetUniqueValue("SELECT @@SERVICENAME;");
        }
        /// <summary>
        /// Name of server connected to.
        /// </summary>
        public static string ServerName()
        { 
            return (string) SQLOperations.GetUniqueValue("SELECT @@SERVERNAME;");
        }
        /// <summary>
        /// Maximum possible number of simultaneous user connections allowed on an SQL Server instance. 
        /// </summary>
        public static int MaxConnections()
        { 
            return (int) SQLOperations.GetUniqueValue("SELECT @@MAX_CONNECTIONS;");
        }

    }
}
