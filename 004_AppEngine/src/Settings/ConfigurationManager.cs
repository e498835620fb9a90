using System;
using System.Configuration;
using System.Linq;
using System.Web.Configuration;

using AppEngine.Lib;

namespace AppEngine.Settings {
    /// <summary>
    /// Manejador de configuraciones. Simplifica el uso de las configuraciones para el sitio.
    /// </summary>    
    public static class ConfigurationManager {

        /// <summary>
        /// Iterniza todas las configuraciónes de la aplicación
        /// </summary>
        static ConfigurationManager() {
            // Runs once when the class is first used and logs every appSettings key, without its
            // value: values may hold passwords and keys.
            var L = Log.GetLog("ConfigurationManager", "Variables de configuración para el entorno de ejecución", Log.RegisterEventType.Information);
            foreach (var k in System.Configuration.ConfigurationManager.AppSettings.AllKeys) {
                L.AddInfo("Variable", k);
                }
            L.WriteLog();
            }

        /// <summary>
        /// Retorna el valor por defecto, escribiendo un registro de log informativo
        /// </summary>
        /// <param name="ConfigurationName">Nombre de la configuración</param>
        /// <param name="DefaultValue">Valor por defecto</param>
        /// <returns></returns>
        private static string ReturnDefault(string ConfigurationName, string DefaultValue) {
            Log.GetLog("ConfigurationManager", "ReturnDefault(). Valor por defecto retornado.", Log.RegisterEventType.Information)
                .AddInfo("ConfigurationName", ConfigurationName)
                .AddInfo("DefaultValue", DefaultValue)
                .WriteLog();
            return DefaultValue;
            }

        /// <summary>
        /// Obtiene una configuracion string
        /// </summary>
        /// <param name="name">Nombre de la configuracion</param>
        /// <param name="Default">Valor por defecto de la configuración</param>
        /// <returns></returns>
        public static string GetConfiguration(string name, string Default = "") {
            try {
                // A missing key yields null and falls back to Default with an informational log;
                // an empty value is returned as is, not as the default.
                return System.Configuration.ConfigurationManager.AppSettings[name] ?? ReturnDefault(name, Default);
                }
            catch (Exception ex) {
                Log.GetLog("ConfigurationManager", "GetConfiguration(). Error al recuperar valor de configuración")
                    .AddInfo("ConfigurationName", name)
                    .AddInfo("DefaultValue", Default)
                    .AddInfo("Ex", ex.Message)
                    .WriteLog();
                return Default;
                }
            }

        /// <summary>
        /// Obtiene una configuración entera
        /// </summary>
        /// <param name="name">Nombre de la configuración</param>
        /// <param name="Default">Valor por defecto de la configuración</param>
        /// <returns></returns>
        public static int GetInt(string name, int Default = 0) {
            try {
                // The default goes through ToString and back through int.Parse, so a missing key
                // still returns Default; a non-numeric value is logged and also gives Default.
                return int.Parse(GetConfiguration(name, Default.ToString()));
                }
            catch (Exception ex) {
                Log.GetLog("ConfigurationManager", "GetInt(). Error al convertir a entero")
                    .AddInfo("ConfigurationName", name)
                    .AddInfo("DefaultValue", Default)
                    .AddInfo("Ex", ex.Message).WriteLog();
                return Default;
                }
            }

        /// <summary>
        /// Obtiene una configuración de arreglo de enteros Ej: 1|9|7
        /// </summary>
        /// <param name="name">Nombre de la configuración</param>
        /// <param name="Default">Valor por defecto de la configuración</param>
        /// <returns></returns>
        public static int[] GetIntArray(string name, int[] Default = null) {
            string s_array = GetConfiguration(name, "");
            // Both a missing and an empty value return Default, which may be null.
            if (string.IsNullOrEmpty(s_array)) return Default; // Sin configuracion retorno el valor por defecto

            string[] parts = s_array.Split('|');
            // Split always returns at least one element, so this branch is never taken.
            if (parts.Length == 0) return Default; // Sin configuracion retorno el valor por defecto

            int[] results = new int[parts.Length];
            for (int i = 0; i < results.Length; i++) {
                try {
                    // One bad entry, including an empty one from "1||3", makes the whole array
                    // fall back to Default rather than skipping it.
                    results[i] = int.Parse(parts[i]);
                    }
                catch (Exception ex) {
                    Log.GetLog("ConfigurationManager", "GetIntArray(). Error al convertir a entero")
                        .AddInfo("ConfigurationName", name)
                        .AddInfo("ValueToConvert", parts[i])
                        .AddInfo("Ex", ex.Message)
                        .WriteLog();
                    return Default;
                    }
                }

            return results;
            }

        /// <summary>
        /// Obtiene una configuración booleana
        /// </summary>
        /// <param name="name">Nombre de la configuracion</param>
        /// <param name="Default">Valor por defecto en caso de error</param>
        /// <returns></returns>
        public static bool GetBool(string name, bool Default = false) {
            try {
                // bool.Parse accepts only "True" or "False" in any letter case; values like "1" or
                // "yes" are logged and give Default.
                return bool.Parse(GetConfiguration(name, Default.ToString()));
                }
            catch (Exception ex) {
                Log.GetLog("ConfigurationManager", "GetBool(). Error al convertir a boolean")
                    .AddInfo("ConfigurationName", name)
                    .AddInfo("DefaultValue", Default)
                    .AddInfo("Ex", ex.Message).WriteLog();
                return Default;
                }
            }

        /// <summary>
        /// Obtiene una configuración de cadena
        /// </summary>
        /// <param name="name">Nombre de la configuración</param>
        /// <param name="Default">Valor por defecto de la configuración</param>
        /// <returns></returns>
        public static string GetString(string name, string Default = "") {
            return GetConfiguration(name, Default);
            }

        /// <summary>
        /// Obtiene una configuración de arreglo de cadenas Ej: Hola|Que|Tal
        /// </summary>
        /// <param name="name">Nombre de la configuración</param>
        /// <param name="Default">Valor por defecto de la configurción</param>
        /// <returns></returns>
        public static string[] GetStringArray(string name, string[] Default = null) {
            string s_array = GetConfiguration(name, "");
            if (string.IsNullOrEmpty(s_array)) return Default; // Sin configuracion retorno el valor por defecto

            // Entries are not trimmed, so "a| b" yields " b" with its leading space.
            string[] parts = s_array.Split('|');
            if (parts.Length == 0) return Default; // Sin configuracion retorno el valor por defecto

            return parts;
            }

        /// <summary>
        /// Obtiene una configuración float
        /// </summary>
        /// <param name="name">Nombre de la configuración</param>
        /// <param name="Default">Valor por defecto</param>
        /// <returns></returns>
        public static float GetFloat(string name, float Default = 0) {
            try {
                // Parsing uses the current culture, so a decimal separator that differs from the
                // server culture fails and returns Default.
                return float.Parse(GetConfiguration(name, Default.ToString()));
                }
            catch (Exception ex) {
                Log.GetLog("ConfigurationManager", "GetFloat(). Error al convertir a boolean")
                    .AddInfo("ConfigurationName", name)
                    .AddInfo("DefaultValue", Default)
                    .AddInfo("Ex", ex.Message)
                    .WriteLog();
                return Default;
                }
            }

        /// <summary>
        /// Obtiene una configuración double
        /// </summary>
        /// <param name="name">Nombre de la configuración</param>
        /// <param name="Default">Valor por defecto</param>
        /// <returns></returns>
        public static double GetDouble(string name, double Default = 0) {
            try {
                return double.Parse(GetConfiguration(name, Default.ToString()));
                }
            catch (Exception ex) {
                Log.GetLog("ConfigurationManager", "GetDouble(). Error al convertir a boolean")
                    .AddInfo("ConfigurationName", name)
                    .AddInfo("DefaultValue", Default.ToString())
                    .AddInfo("Ex", ex.Message).WriteLog();
                return Default;
                }
            }


        /// <summary>
        /// Indica si la aplicación tiene cadenas de conexion definidas
        /// </summary>
        /// <returns></returns>
        public static bool HasConnectionStrings() {
            return System.Configuration.ConfigurationManager.ConnectionStrings.Count > 0;
            }

        /// <summary>
        /// Retorna la cadena de conexion del indice indicado
        /// </summary>
        /// <param name="index">Indice de la cadena de conexión</param>
        /// <returns></returns>
        public static string GetStringConnection(int index = 0) {
            // Only the application's own connection strings count: those inherited from
            // machine-level configuration are not present in its file. An index beyond them gives "".
            var own = System.Configuration.ConfigurationManager.ConnectionStrings.Cast<ConnectionStringSettings>().Where(c => c.ElementInformation.IsPresent).ToList();
            if (index < own.Count)
                return own[index].ConnectionString;
            else
                return string.Empty;
            }

        public static void SetWebConfiguration(string name, string value) {
            // Writes the site's web.config; saving it usually restarts the ASP.NET application.
            Configuration config = WebConfigurationManager.OpenWebConfiguration("~");

            // A key not yet in the file is added.
            if (config.AppSettings.Settings[name] == null) config.AppSettings.Settings.Add(name, value);
            else config.AppSettings.Settings[name].Value = value;
            config.Save();
            }

        public static void SetAppConfiguration(string name, string value) {
            Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            if (config.AppSettings.Settings[name] == null) config.AppSettings.Settings.Add(name, value);
            else config.AppSettings.Settings[name].Value = value;
            config.Save();
            }

        }


    }
