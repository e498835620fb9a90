/*
 * Reads and writes module settings stored as text rows keyed by module and name. Every getter goes
 * through Find and the string overload; the int, long and bool overloads parse that string, and
 * the secure one decrypts it. Read errors are logged and replaced by the default, while
 * SetConfiguration lets errors surface.
 */
using System;
using AppEngine.Lib;
using Galterex.Process.Data.Dao;
using static AppEngine.Data.QueryBuilder;

namespace Galterex.Process.Data
{
    /// <summary>
    /// Configuraciones de un módulo, una fila por módulo y nombre. Un valor ausente o ilegible da el valor por defecto.
    /// </summary>
    public class TAppConfiguration : TableAppConfiguration
    {
        /// <summary>
        /// _GetFirst returns an empty, unstored instance when no row matches, so a miss shows as
        /// _ID 0 rather than null.
        /// </summary>
        private static TAppConfiguration Find(string module, string name) => _GetFirst<TAppConfiguration>(TableInformation.Query()
            .AND(Fields._Module, Operators.Equal, module)
            .AND(Fields._Name, Operators.Equal, name)
            .GetDataTable());

        public static string GetConfiguration(string module, string name, string Default)
        {
            try
            {
                TAppConfiguration c = Find(module, name);
                return c._ID > 0 && c._Value != null ? c._Value : Default;
            }
            catch (Exception ex)
            {
                // WriteLog defaults to background writing, so Default can be returned before the
                // entry reaches the file.
                Log.GetLog(nameof(TAppConfiguration), "Error al leer configuración", Log.RegisterEventType.Error)
                    .AddInfo("Module", module).AddInfo("Name", name).AddException(ex).WriteLog();
                return Default;
            }
        }

        /// <summary>
        /// Passing null as the string default means a missing row reaches Parse as null rather than
        /// as text.
        /// </summary>
        public static int GetConfiguration(string module, string name, int Default) => GetConfiguration(module, name, (string)null).Parse(Default);

        public static long GetConfiguration(string module, string name, long Default) => GetConfiguration(module, name, (string)null).Parse(Default);

        public static bool GetConfiguration(string module, string name, bool Default) => GetConfiguration(module, name, (string)null).Parse(Default);

        /// <summary>
        /// Valor guardado cifrado (ver Crypto.Decrypt)
        /// </summary>
        public static string GetSecureConfiguration(string module, string name) => Crypto.Decrypt(GetConfiguration(module, name, string.Empty));

        public static void SetConfiguration(string module, string name, long value)
        {
            // A found row is already stored, so Save updates it; a miss gives an unstored instance
            // with _ID 0, which Save inserts and lets the database number.
            TAppConfiguration c = Find(module, name);
            c._Module = module;
            c._Name = name;
            c._Value = value.ToString();
            c.Save();
        }
    }
}
