/*
 * Parses strings with a fallback value and packs int arrays into bytes and back. The Parse
 * extension overloads are picked by the type of the default value, and each reports a failure
 * through an optional callback before returning that default. ToIntArray(string, ...) reuses the
 * int overload for every piece. GetByteArray(int[]) and ToIntArray(byte[]) undo each other at four
 * bytes per int.
 */
using System;
using System.Data;
using System.Text;
using System.Web;

namespace AppEngine.Lib
{
    /// <summary>
    /// Contenedor para todo tipo de herramientas de manejo de valores de tipos
    /// </summary>
    public static class TypeTools
    {
        /// <summary>
        /// Callback that receives the exception whenever a Parse overload falls back to its default
        /// value.
        /// </summary>
        public delegate void invokeOnError(Exception ex);

        public static bool Parse(this string value, bool defaultValue, invokeOnError invokeOnError = null)
        {
            // Null or empty input returns the default at once without calling the callback; only
            // an actual parse failure calls it.
            if (string.IsNullOrEmpty(value)) return defaultValue; else
            {
                try
                {
                    return bool.Parse(value);
                }
                catch (Exception ex)
                {
                    if (invokeOnError != null) invokeOnError(ex);
                    return defaultValue;
                }
            }
        }

        public static int Parse(this string value, int defaultValue, invokeOnError invokeOnError = null)
        {
            if (string.IsNullOrEmpty(value)) return defaultValue; else
            {
                try
                {
                    return int.Parse(value);
                }
                catch (Exception ex)
                {
                    if (invokeOnError != null) invokeOnError(ex);
                    return defaultValue;
                }
            }
        }

        public static long Parse(this string value, long defaultValue, invokeOnError invokeOnError = null)
        {
            if (string.IsNullOrEmpty(value)) return defaultValue; else
            {
                try
                {
                    return long.Parse(value);
                }
                catch (Exception ex)
                {
                    if (invokeOnError != null) invokeOnError(ex);
                    return defaultValue;
                }
            }
        }

        public static float Parse(this string value, float defaultValue, invokeOnError invokeOnError = null)
        {
            if (string.IsNullOrEmpty(value)) return defaultValue; else
            {
                try
                {
                    // float.Parse here and Double.Parse below use the current culture, so which
                    // decimal separator is accepted depends on the thread's culture.
                    return float.Parse(value);
                }
                catch (Exception ex)
                {
                    if (invokeOnError != null) invokeOnError(ex);
                    return defaultValue;
                }
            }
        }

        public static Double Parse(this string value, double defaultValue, invokeOnError invokeOnError = null)
        {
            if (string.IsNullOrEmpty(value)) return defaultValue; else
            {
                try
                {
                    return Double.Parse(value);
                }
                catch (Exception ex)
                {
                    if (invokeOnError != null) invokeOnError(ex);
                    return defaultValue;
                }
            }
        }

        public static int[] ToIntArray(this string value, char separator, invokeOnError invokeOnError = null)
        {
            if (Text.IsNullOrEmpty(value))
                return new int[] { };
            else
            {
                string[] arreglos = value.Split(separator);
                int[] resultado = new int[arreglos.Length];
                for (int i = 0; i < arreglos.Length; i++)
                    resultado[i] = Lib.TypeTools.Parse(arreglos[i], 0, invokeOnError);
                return resultado;
            }
        }

        #region Int Jsons

        /// <summary>
        /// Convierte un arreglo de enteros a Bytes, es inversa de ToIntArray(byte[])
        /// </summary>
        /// <param name="intArray">Arreglo de enteros a convertir</param>
        /// <returns>El arreglo de bytes de la conversión de intArray</returns>
        public static byte[] GetByteArray(int[] intArray)
        {
            // Each int takes four bytes in BitConverter's byte order, which is the machine's; on a
            // little-endian machine [1, 256] becomes 01 00 00 00 00 01 00 00.
            byte[] byteArray = new byte[intArray.Length * 4];
            for (int count = 0; count < intArray.Length; count++)
                Array.Copy(BitConverter.GetBytes(intArray[count]), 0, byteArray, count * 4, 4);
            return byteArray;
        }

        /// <summary>
        /// Convierte un arreglo de bytes a enteros de 32 bits, es inversa de GetByteArray
        /// </summary>
        /// <param name="byteArray">Arreglo de bytes a convertir</param>
        /// <returns>Retorna un arreglo de int a partir de un arreglo de bytes</returns>
        public static int[] ToIntArray(byte[] byteArray)
        {
            int longituddatos = byteArray.Length;
            // A length that is not a multiple of four returns null rather than an empty array, so
            // callers must check for null; zero bytes give an empty array.
            if (longituddatos % 4 != 0)
                return null;
            int[] valores = new int[longituddatos / 4];
            for (int count = 0; count < byteArray.Length; count += 4)
                valores[count / 4] = BitConverter.ToInt32(byteArray, count);
            return valores;
        }

        public static byte[] GetByteArray(String value)
        {
            // Encodes the string as UTF-8, the reverse of Text.GetString.
            return System.Text.Encoding.UTF8.GetBytes(value);
        }
        #endregion
    }
}
