/*
 * Sets en-US as the process culture, reads the debug and verbosity switches from configuration,
 * points the logger at a daily file, then parses the command line. The -c and -d switches only set
 * flags, so parsing continues after them. The -?, -t, -tp, -pc and -pn switches each do one job
 * and return without starting the scheduler. Otherwise a Service is created and either run
 * in-process, where StartExecution blocks until its worker thread ends, or handed to the service
 * control manager. WriteLog is the shared logger that Service and OsirisRecord call, and it echoes
 * to the console when IsConsole is set.
 */
using AppEngine.Lib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Text;

namespace ConsultaFasecolda
{
   ///<summary>
   ///Mainform to application
   ///</summary>
   static class MainController
   {
      /// <summary>
      /// Module key under which TestOracleConnection reads its Oracle settings; Service declares
      /// the same string privately for its own settings.
      /// </summary>
      public const string MODULE_NAME = "FasecoldaScheduler";                
      /// <summary>
      /// Set only by -c; when true, WriteLog echoes to stdout and Main runs the scheduler
      /// in-process instead of through the service control manager.
      /// </summary>
      public static bool IsConsole { get; private set; } = false;
      /// <summary>
      /// Starts from the IsDebug setting and can be forced on by -d; the worker loop checks it
      /// before every diagnostic log line.
      /// </summary>
      public static bool DebugMode { get; private set; } = false;
      /// <summary>
      /// Both default to true but only matter while DebugMode is on: ListEvents logs schedule
      /// listings and per-schedule skip reasons, and RunningEvents logs a "Running..." line on
      /// every worker pass.
      /// </summary>
      public static bool VerboseListEvents { get; private set; }
      public static bool VerboseRunning { get; private set; }

      [STAThread]
      public static void Main(string[] args)
      {
         // Define regional settings
         var fixedCulture = new System.Globalization.CultureInfo("en-US");
         // Setting the process-wide defaults makes threads started later, such as the Service
         // worker and its thread-pool tasks, format numbers and dates as en-US.
         System.Globalization.CultureInfo.DefaultThreadCurrentCulture = fixedCulture;
         System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = fixedCulture;
         DebugMode = AppEngine.Settings.ConfigurationManager.GetBool("IsDebug", false);
         VerboseListEvents = AppEngine.Settings.ConfigurationManager.GetBool("ListEvents", true);
         VerboseRunning = AppEngine.Settings.ConfigurationManager.GetBool("RunningEvents", true);
         // Log path
         Log.AppName = "ConsultaFasecolda";
         setLogPath();
         // Arguments are read in order, and a switch that takes a value consumes the next element
         // through ++i, e.g. -t "select 1 from dual" passes the quoted query as that next element.
         for (var i = 0; i < args.Length; i++)
         {
            string param = args[i];
            // Only the first character decides whether an argument is a switch; arguments starting
            // with anything else match no case and are skipped.
            switch (param[0])
            {
               // Comodines
               case '-':
               case '/':
                  {
                     // The outer switch accepts '/' too, so "/c" is read as "-c".
                     switch ("-" + param.Substring(1).ToLower())
                     {
                        // These two only set flags and let the loop go on, so they combine, e.g.
                        // "-c -d" runs on the console in debug mode.
                        case "-c":
                           IsConsole = true;
                           break;
                        case "-d":
                           DebugMode = true;
                           break;
                        // This switch and the four after it end Main right after their job, so no
                        // Service is ever created for them.
                        case "-?":
                           ShowHelp();
                           return;
                        case "-t":
                           TestOracleConnection(args[++i], false);
                           return;
                        case "-tp":
                           TestOracleConnection(args[++i], true);
                           return;
                        // -pc and -pn both run FasecoldaInfo's constructor on the row-group
                        // argument, passing true and false respectively; the help text describes
                        // that flag as clearing earlier Oracle data first.
                        case "-pc":
                           WriteLog("Console", "Iniciando procesamiento con ClearBefore activo", false);
                           FasecoldaInfo fi = new FasecoldaInfo(args[++i], true);
                           WriteLog("Console", "Procesamiento finalizado", false);
                           return;
                        case "-pn":
                           WriteLog("Console", "Iniciando procesamiento sin limpiar datos previos", false);
                           FasecoldaInfo fi2 = new FasecoldaInfo(args[++i], false);
                           WriteLog("Console", "Procesamiento finalizado", false);
                           return;
                     }
                  }
                  break;
            }
         }
         // Reached only when no returning switch was seen.
         Service service = new Service();
         if (IsConsole)
         {
            try
            {
               // Starts the worker thread and, because IsConsole is set, blocks on its Join until
               // the loop ends.
               service.StartExecution();
            }
            catch (Exception ex)
            {
               Log.RegisterEvent("Error crítico en servicio: " + BuildExceptionMessage(ex), Log.RegisterEventType.Error);
            }
         }
         else
         {
            try
            {
               // Blocks while the service control manager drives the OnStart, OnPause and OnStop
               // handlers; on both paths an exception is logged with its inner-exception chain
               // instead of being rethrown.
               ServiceBase.Run(service);
            }
            catch (Exception ex)
            {
               Log.RegisterEvent("Error crítico en servicio: " + BuildExceptionMessage(ex), Log.RegisterEventType.Error);
            }
         }
      }

      /// <summary>
      /// Runs once at startup, so the file name carries the start date for the whole life of the
      /// process. A failure creating the folder is swallowed and Log.LogPath is set anyway.
      /// </summary>
      private static void setLogPath()
      {
         var xfile = new FileInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
         // When the executable sits in a drive root, DirectoryName already ends with a backslash:
         // C:\ yields C:\\Logs\\, and the Replace on the final path collapses that to C:\Logs\.
         var path = xfile.DirectoryName + "\\Logs\\";
         // Creamos directorio de Logs si no existe
         if (!Directory.Exists(path))
         {
            try
            {
               Directory.CreateDirectory(path);
            }
            catch
            {
               // Nada que hacer
            }
         }
         // Log file
         Log.LogPath = (path + "Log" + DateTime.Now.ToString("yyyyMMdd") + ".log").Replace("\\\\", "\\");
      }

      /// <summary>
      /// Builds a Trace entry, or an Error entry when as_error is true, tagged with the component.
      /// Each values pair is attached as extra info before the entry is written. In console mode
      /// the same content is also printed as a boxed block.
      /// </summary>
      public static void WriteLog(string component, string message, bool as_error = false, Dictionary<string, string> values = null)
      {
         Log.RegisterEventType type = as_error ? Log.RegisterEventType.Error : Log.RegisterEventType.Trace;
         Log.LogBuilder log = Log.GetLog("Service FasecoldaGuiaValores::" + component, message, type);
         if (IsConsole)
         {
            Console.WriteLine("| " + DateTime.Now.ToString("ddMMMyyyy HH:mm:ss").ToUpper() + " " + component);
            Console.WriteLine("|   " + (as_error ? "Error: " : "") + message);
         }
         if (values != null)
         {
            if (IsConsole) Console.WriteLine("|   Values:");
            foreach (string key in values.Keys)
            {
               log.AddInfo(key, values[key]);
               if (IsConsole) Console.WriteLine(string.Format("|     {0,-20}: {1}", key, values[key]));
            }
         }
         if (IsConsole) Console.WriteLine("+---------------");
         //  Save
         log.WriteLog(false);
      }

      /// <summary>
      /// Puts each inner exception's message on its own line under the outer one, e.g. "Outer\n-
      /// Middle\n- Root".
      /// </summary>
      private static string BuildExceptionMessage(Exception ex)
      {
         StringBuilder sb = new StringBuilder();
         sb.Append(ex.Message);
         for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
         {
            sb.Append("\n- ").Append(inner.Message);
         }
         return sb.ToString();
      }

      /// <summary>
      /// Diagnostic for -t and -tp. Reads the connection settings under MODULE_NAME and logs them,
      /// replacing the password with the same number of asterisks unless show_pwd is set. Then runs
      /// the query and prints the result as a grid, printing any exception instead of throwing it.
      /// </summary>
      private static void TestOracleConnection(string query, bool show_pwd)
      {
         // Oracle Osiris database configuration
         string dbhost = Galterex.Process.Data.TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_osiris_host", string.Empty);
         string dbssid = Galterex.Process.Data.TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_osiris_ssid", string.Empty);
         int dbport = Galterex.Process.Data.TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_osiris_port", 0);
         string dbuser = Galterex.Process.Data.TAppConfiguration.GetSecureConfiguration(MODULE_NAME, "fasecolda_sched_osiris_user");
         string dbpasswd = Galterex.Process.Data.TAppConfiguration.GetSecureConfiguration(MODULE_NAME, "fasecolda_sched_osiris_pwd");
         string dbtable = Galterex.Process.Data.TAppConfiguration.GetConfiguration(MODULE_NAME, "fasecolda_sched_osiris_table", string.Empty);
         WriteLog("TestOracleConnection()", "Conectando base de datos ORACLE", false, new Dictionary<string, string>()
         {
            { "Host", dbhost }, { "SSID", dbssid }, { "Port", dbport.ToString() },
            { "User", dbuser }, { "Pwd", show_pwd ? dbpasswd : new string('*', dbpasswd.Length) }, { "Table", dbtable }
         });
         AppEngine.Data.DBOracle odb = new AppEngine.Data.DBOracle(
            AppEngine.Data.DBOracle.BuildConnectionString(dbhost, dbssid, dbuser, dbpasswd, dbport)
         );
         try
         {
            Console.WriteLine();
            using (System.Data.DataTable table = odb.Data(query))
            {
               // Each header and cell is left-aligned in a 15-character field followed by " |";
               // longer values are not cut, so they push the later columns to the right.
               foreach (System.Data.DataColumn field in table.Columns) Console.Write(string.Format("{0,-15} |", field.ColumnName));
               foreach (System.Data.DataRow row in table.Rows)
               {
                  Console.WriteLine();
                  foreach (var value in row.ItemArray) Console.Write(string.Format("{0,-15} |", value.ToString()));
               }
            }
         }
         catch (Exception ex)
         {
            Console.WriteLine("Exception:");
            Console.WriteLine(ex.Message);
         }
      }

      /// <summary>
      /// Prints the usage text only; Main returns straight after it.
      /// </summary>
      private static void ShowHelp()
      {
         Console.Write(
@"
Consulta Fasecolda - Service
Creado por Proveedor Ejemplo para Cliente Ejemplo (2023)
https://vendor.example

Realiza consultas a Fasecolda de acuerdo a la configuración definida en BrareVio Web
Parámetros de consola:
-c   Ejecución de este servicio por consola

-d   Activar Modo Debug

-pc  Procesar cargue existente limpiando información previa en Oracle
     Sintaxis:
     -pc <row-group>

-pn  Procesar cargue existente sin limpiar datos previos en Oracle
     Sintaxis:
     -pn <row-group>

-t   Probar conexión Oracle existente
     Sintaxis:
     -t ""<query>""
");
      }
   }
}
