using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using AppEngine.Settings;

namespace AppEngine.Lib {
    /// <summary>
    /// Resúmenes y descifrado de configuraciones seguras (AES-256-CBC, base64, clave e IV en hexadecimal
    /// de las configuraciones CryptoKey y CryptoIV). Un valor se cifra con:
    /// printf '%s' 'valor' | openssl enc -aes-256-cbc -a -A -K CryptoKey -iv CryptoIV
    /// </summary>
    public static class Crypto {

        public static string GetMD5(string input) {
            using (MD5 md5 = MD5.Create()) return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(input)));
            }

        public static string GetSHA1(string input) {
            using (SHA1 sha1 = SHA1.Create()) return ToHex(sha1.ComputeHash(Encoding.UTF8.GetBytes(input)));
            }

        public static string Decrypt(string crypted) {
            if (string.IsNullOrEmpty(crypted)) return "";
            using (Aes aes = Aes.Create()) {
                aes.Key = ConfigurationManager.GetString("CryptoKey").HexToByte();
                aes.IV = ConfigurationManager.GetString("CryptoIV").HexToByte();
                byte[] data = Convert.FromBase64String(crypted);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }

        private static string ToHex(byte[] hash) => string.Concat(hash.Select(b => b.ToString("x2")));
        }
    }
