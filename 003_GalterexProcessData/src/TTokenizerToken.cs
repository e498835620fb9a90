using static AppEngine.Data.QueryBuilder;
using Galterex.Process.Data.Dao;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Galterex.Process.Data
{
    public class TTokenizerToken : TableTokenizerToken
    {
        public TTokenizerToken()
        {
        }
        public TTokenizerToken(int ID) : base(ID)
        {

        }
        /// <summary>
        /// Determina de acuerdo con el timeout y maxlife si el token es válido 
        /// </summary>
        /// <param name="timeout">Minutos, tiempo máximo entre utilizaciones del token antes de que expire, cada vez que un token es utilizado este tiempo se actualiza</param>
        /// <param name="maxlife">Minutos, tiempo máximo de vida de un token antes de que expire</param>
        public static bool IsTokenValid(string token_value, int timeout, int maxlife)
        {
            TTokenizerToken j = _GetFirst<TTokenizerToken>(TableInformation.Query().AND(Fields._Token, Operators.Equal, token_value).GetDataTable());
            // An unknown token value gives an empty entity with _ID zero or less, so it is treated
            // as invalid.
            if (j._ID <= 0) return false;
            return IsTokenValid(j, timeout, maxlife);
        }
        /// <summary>
        /// Determina de acuerdo con el timeout y maxlife si el token es válido 
        /// </summary>
        /// <param name="timeout">Minutos, tiempo máximo entre utilizaciones del token antes de que expire, cada vez que un token es utilizado este tiempo se actualiza</param>
        /// <param name="maxlife">Minutos, tiempo máximo de vida de un token antes de que expire</param>
        public static bool IsTokenValid(TTokenizerToken token, int timeout, int maxlife, bool external_call = true)
        {
            // Once flagged expired, a token stays invalid; nothing in this method clears the flag.
            if (token._IsExpired) return false;

            // Times are in UTC, matching CreateToken. Example: last use 10:00 with timeout 30
            // expires after 10:30.
            bool max_interval = token._LastUse.AddMinutes(timeout) < DateTime.UtcNow;
            bool max_life = token._DCreated.AddMinutes(maxlife) < DateTime.UtcNow;
            // The hash covers user ID, token value, expired flag and creation minute, so editing
            // any of these in storage makes the token invalid.
            bool invalid_hash = token._Hash != GetTokenHash(token);

            AppEngine.Lib.Log.LogBuilder log = AppEngine.Lib.Log.GetLog(nameof(TTokenizerToken) + "::" + nameof(IsTokenValid), "Verificando validez de token")
                .AddInfo("Timeout", timeout)
                .AddInfo("Maxlife", maxlife)
                .AddInfo("ExternalCall", external_call)
                .AddInfo("ExpiredForUseTime", max_interval)
                .AddInfo("ExpiredForMaxLife", max_life)
                .AddInfo("ExpiredForInvalidHash", invalid_hash)
                ;

            if (max_interval || max_life || invalid_hash)
            {
                token._IsExpired = true;
                // The hash is recomputed because the expired flag is part of it; without this the
                // stored row would fail its own check.
                token._Hash = GetTokenHash(token);
                token.Save();
                log.AddInfo("IsExpired", true)
                    .AddInfo("TokenLastUse", token._LastUse.ToString("dd.MMM.yyyy HH:mm:ss"))
                    .AddInfo("TokenUseMaxTime", token._LastUse.AddMinutes(timeout).ToString("dd.MMM.yyyy HH:mm:ss"))
                    .WriteLog(false)
                    ;

                return false;
            }
            // Internal checks pass false so they do not extend the idle timeout or count as a use;
            // the row is still saved either way.
            if (external_call)
            {
                token._LastUse = DateTime.UtcNow;
                token._UseCount++;
            }
            token.Save();
            log.AddInfo("IsExpired", false).WriteLog(false);
            return true;
        }
        /// <summary>
        /// Crea un nuevo token conectado con el tokenizer user y llena la longuitud del tokendado
        /// </summary>
        public static TTokenizerToken CreateToken(TTokenizerUser tokenizerUser, int len)
        {
            // A disabled user gets an empty, unsaved token with no value.
            if (!tokenizerUser._IsEnabled) return new TTokenizerToken();
            DateTime now = DateTime.UtcNow;
            TTokenizerToken r = new TTokenizerToken();
            r._ID_TokenizerUser = tokenizerUser._ID;
            r._DCreated = now;
            r._LastUse = now;
            r._IsExpired = false;
            r._Token = GenerateToken(len);
            r._UseCount = 0;
            // Computed last, after every hashed field is set. The token is returned unsaved; the
            // caller must save it.
            r._Hash = GetTokenHash(r);
            return r;
        }
        public static TTokenizerUser GetByToken(string token_value)
        {
            // An unknown token gives _ID_TokenizerUser from an empty entity, and the user is
            // loaded from that value.
            TTokenizerToken j = _GetFirst<TTokenizerToken>(TableInformation.Query().AND(Fields._Token, Operators.Equal, token_value).GetDataTable());
            return new TTokenizerUser(j._ID_TokenizerUser);
        }
        public static TTokenizerToken[] GetAll() =>
            _GetArray<TTokenizerToken>(TableInformation.Query().OrderBy(Fields._LastUse, true));
        /// <summary>
        /// Genera un token
        /// </summary>
        private static string GenerateToken(int len)
        {
            StringBuilder sb = new StringBuilder(len);
            while (sb.Length < len) sb.Append(GetCombinate());
            return sb.ToString().Substring(0, len);
        }
        /// <summary>
        /// Obtiene una combinación de dos hash diferentes
        /// </summary>
        private static string GetCombinate()
        {
            string input = string.Join("~", new string[] { "RALVORIA", GetRandomSeed(), "Galterex" });
            string md5 = AppEngine.Lib.Crypto.GetMD5(input);
            string sha1 = AppEngine.Lib.Crypto.GetSHA1(input);
            // Interleaves the 40-character SHA-1 with the 32-character MD5: 32 alternating pairs,
            // then the last 8 SHA-1 characters alone.
            List<char> newhash = new List<char>(md5.Length + sha1.Length);
            for (int i = 0; i < sha1.Length; i++)
            {
                newhash.Add(sha1[i]);
                if (i < md5.Length) newhash.Add(md5[i]);
            }
            return new string(newhash.ToArray()).ToUpper();
        }
        private static string GetRandomSeed()
        {
            byte[] seed = new byte[32];
            // The random seed makes each block differ even though the fixed parts of the input
            // never change.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(seed);
            return Convert.ToBase64String(seed);
        }
        private static string GetTokenHash(TTokenizerToken token)
            => AppEngine.Lib.Crypto.GetSHA1(string.Join("-", new string[] {
                token._ID_TokenizerUser.ToString(),
                token._Token,
                token._IsExpired.ToString(),
                token._DCreated.ToString("ddMMyyyyHHmm")
            }));
    }
}
