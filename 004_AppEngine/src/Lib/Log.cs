using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace AppEngine.Lib {
    /// <summary>
    /// Registro de eventos en archivo plano. Cada entrada lleva fecha, tipo, componente y mensaje,
    /// seguidos de sus líneas de información y de excepción.
    /// </summary>
    public static class Log {

        public enum RegisterEventType { Error, Warning, Normal, Information, Trace, Critical }

        /// <summary>
        /// Nombre de la aplicación que aparece en cada entrada
        /// </summary>
        public static string AppName = "";

        /// <summary>
        /// Ruta del archivo de log. Sin ruta se escribe en AppEngine.log de la carpeta de trabajo
        /// </summary>
        public static string LogPath = "";

        private static readonly object sync = new object();

        public static void RegisterEvent(string message, RegisterEventType type = RegisterEventType.Normal, params string[] details) {
            Write(Format(type, AppName, message, details, null));
            }

        public static void RegisterEvent(string message, Exception ex, RegisterEventType type, params string[] details) {
            Write(Format(type, AppName, message, details, ex));
            }

        public static void RegisterEvent(string message, RegisterEventType type, string[] details, string data) {
            Write(Format(type, AppName, message, details, null) + data + Environment.NewLine);
            }

        public static void RegisterEvent(string message, Exception ex, RegisterEventType type, string[] details, string data) {
            Write(Format(type, AppName, message, details, ex) + data + Environment.NewLine);
            }

        /// <summary>
        /// Escribe el texto tal cual, sin encabezado
        /// </summary>
        public static void RegisterPlainData(string data) {
            Write(data + Environment.NewLine);
            }

        public static LogBuilder GetLog(string component, string message, RegisterEventType type = RegisterEventType.Normal) {
            return new LogBuilder(component, message, type);
            }

        private static string Format(RegisterEventType type, string component, string message, IEnumerable<string> lines, Exception ex) {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, type, component, message).AppendLine();
            if (lines != null)
                foreach (string line in lines) sb.Append("    ").AppendLine(line);
            for (Exception e = ex; e != null; e = e.InnerException)
                sb.Append("    Exception: ").AppendLine(e.GetType().FullName + ": " + e.Message).Append("    ").AppendLine(e.StackTrace);
            return sb.ToString();
            }

        private static void Write(string text) {
            lock (sync) {
                try {
                    File.AppendAllText(string.IsNullOrEmpty(LogPath) ? "AppEngine.log" : LogPath, text);
                    }
                catch (Exception) {
                    // Sin acceso al archivo de log no se interrumpe la aplicación
                    }
                }
            }

        /// <summary>
        /// Entrada de log construida por partes
        /// </summary>
        public class LogBuilder {
            private readonly string component;
            private readonly string message;
            private readonly RegisterEventType type;
            private readonly List<string> info = new List<string>();
            private Exception exception;

            internal LogBuilder(string component, string message, RegisterEventType type) {
                this.component = component;
                this.message = message;
                this.type = type;
                }

            public LogBuilder AddInfo(string key, object value) {
                info.Add(key + ": " + value);
                return this;
                }

            public LogBuilder AddException(Exception ex) {
                exception = ex;
                return this;
                }

            /// <summary>
            /// Escribe la entrada; en segundo plano salvo que asynchronous sea false
            /// </summary>
            public void WriteLog(bool asynchronous = true) {
                string text = Format(type, component, message, info, exception);
                if (asynchronous)
                    ThreadPool.QueueUserWorkItem(_ => Write(text));
                else
                    Write(text);
                }
            }
        }
    }
