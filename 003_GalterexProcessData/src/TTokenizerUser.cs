/*
 * Holds API-key users: Create and ReadKey store and compare only a SHA-1 of the key name and
 * value, never the raw key, so both calls must get the same name and value. GenerateKey makes a
 * random key to hand out and then pass to Create.
 */
using static AppEngine.Data.QueryBuilder;
using Galterex.Process.Data.Dao;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Galterex.Process.Data
{
    public class TTokenizerUser : TableTokenizerUser
    {
        public TTokenizerUser()
        {
        }
        public TTokenizerUser(int ID) : base(ID)
        {

        }
        public static TTokenizerUser[] GetAll() =>
            _GetArray<TTokenizerUser>(TableInformation.Query());
        public static TTokenizerUser ReadKey(string keyname, string keyvalue) => _GetFirst<TTokenizerUser>(TableInformation.Query()
            .AND(Fields._KeyName,Operators.Equal,keyname)
            .AND(Fields._KeyValue,Operators.Equal,GetKeyHash(keyname,keyvalue))
            .AND(Fields._IsEnabled,Operators.Equal,true)
            .GetDataTable());

        /// <summary>
        /// Crea un nuevo TTokenizerUser codificando la llave con la función de hash
        /// </summary>
        public static TTokenizerUser Create(string keyname, string apikey) => new TTokenizerUser()
        {
            _DCreated = DateTime.UtcNow,
            _IsEnabled = true,
            _KeyName = keyname,
            _KeyValue = GetKeyHash(keyname,apikey)
        };
        /// <summary>
        /// Genera una nueva llave, NO guarda el TTokenizerUser con la nueva llave
        /// </summary>
        public static string GenerateKey(string keyname)
        {
            string md5 = AppEngine.Lib.Crypto.GetMD5(string.Join("~", new string[] { "RALVORIA", "GALTEREX", keyname, GetRandomSeed() }));
            // 24 characters: the first 20 characters of the MD5 string plus 4 dashes, giving the
            // form XXXX-XXXX-XXXX-XXXX-XXXX.
            char[] nkey = new char[24];
            for (int i = 0, j = 0; i < 20; i++)
            {
                nkey[j++] = md5[i];
                // Dashes follow i = 3, 7, 11 and 15; i < 19 keeps one off the end, so j stops at
                // exactly 24.
                if (i < 19 && (i + 1) % 4 == 0) nkey[j++] = '-';
            }
            return new string(nkey);
        }
        private static string GetRandomSeed()
        {
            byte[] seed = new byte[32];
            // Fills 32 bytes from the cryptographic generator and Base64-encodes them so they can
            // be joined into the hashed text.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(seed);
            return Convert.ToBase64String(seed);
        }
        private static string GetKeyHash(string name, string value) => AppEngine.Lib.Crypto.GetSHA1(string.Join("-", new string[] { "RALVORIA", name, "Galterex", value }));
    }
}
