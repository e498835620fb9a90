/*
 * String helpers used across the library: collapsing whitespace, stripping HTML tags, casing
 * names, removing accents, formatting byte counts, splitting delimited text into typed arrays,
 * parsing year-first dates and abbreviating address words. Nearly all are stateless static or
 * extension methods. The date parsers build on ToIntArray, FixUserName feeds ProperCase (which
 * ends with CapitalCase), and the nested AddressFixer runs RemoveTildes before its word lookup.
 * AddressFixer is the only part that holds state, caching its result per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AppEngine.Lib
{
    public static class Text
    {
        /// <summary>
        /// The ASCII record, unit, file and group separator control characters, usable as
        /// delimiters that ordinary text rarely contains.
        /// </summary>
        public const char SP_RECORD = '\u001E';
        public const char SP_UNIT = '\u001F';
        public const char SP_FILE = '\u001C';
        public const char SP_GROUP = '\u001D';

        /// <summary>
        /// String forms of the same separators, for Split, Join and Replace overloads that take
        /// strings.
        /// </summary>
        public static readonly string SP_RECORD_STR = SP_RECORD.ToString();
        public static readonly string SP_UNIT_STR = SP_UNIT.ToString();
        public static readonly string SP_FILE_STR = SP_FILE.ToString();
        public static readonly string SP_GROUP_STR = SP_GROUP.ToString();

        public static string CleanCODE(string code)
        {
            // Every run of whitespace becomes one space, so "a \r\n\tb" gives "a b"; leading or
            // trailing whitespace is not removed but shrinks to one space, since Split yields an
            // empty first or last piece.
            return string.Join(" ", Regex.Split(code, @"[\s\t\n\r]+"));
        }

        public static System.Text.StringBuilder CleanCODE(System.Text.StringBuilder code)
        {
            return new System.Text.StringBuilder(CleanCODE(code.ToString()));
        }

        public static string RemoveHTMLTags(string expression, bool br_break_line = false,
            bool multi_spaces_to_one = false)
        {
            string expr = expression;
            
            if (br_break_line)
                expr = expr.Replace("<br>", "\r\n")
                    .Replace("<br />", "\r\n")
                    .Replace("<BR>", "\r\n")
                    .Replace("<BR />", "\r\n");
            
            expr = expr.Replace("&nbsp;", " ");
            // Each tag becomes a space rather than nothing so text on either side does not merge:
            // "one</p><p>two" turns into "one  two" and the collapse below makes it "one two".
            Regex r = new Regex("<[^>]+>", RegexOptions.Compiled);
            expr = r.Replace(expr, " ");
            return string.Join(" ", Regex.Split(expr, @"[\s\t]+"));
        }

        // Solo deja un espacio y no mayúscula sostenida
        public static string FixUserName(string UserName)
        {
            // Trimming first keeps the split from producing empty pieces at either end, so the
            // result has no leading or trailing space; a blank name returns an empty string.
            UserName = UserName.Trim();
            if (string.IsNullOrEmpty(UserName))
                return string.Empty;
            else
                return (string.Join(" ", Regex.Split(UserName, @"[\s\t]+"))).ProperCase();
        }

        public static string ProperCase(this string expression)
        {
            if (string.IsNullOrEmpty(expression)) return expression; else
            {
                List<string> nocapitalize = new List<string>();

                // Spanish articles, prepositions and conjunctions that stay lowercase inside a
                // name.
                nocapitalize.AddRange("el la los las de un uno una unos unas lo al del a y o u e mi me".Split(' '));
                                
                System.Globalization.TextInfo myTI = System.Globalization.CultureInfo.InvariantCulture.TextInfo;
                List<string> words = new List<string>();
                // The whole string is lowercased and title-cased first, then each listed word is
                // lowercased again: "CASA DE LA CULTURA" becomes "Casa De La Cultura" and then
                // "Casa de la Cultura".
                foreach (string part in Regex.Split(myTI.ToTitleCase(expression.ToLower()), @"[\s\t]+"))
                {
                    string mypart = part.ToLower();
                    words.Add(nocapitalize.Contains(mypart) ? mypart : part);
                }
                // CapitalCase with only-first set raises the first letter again, so a listed word
                // at the start is still capitalised: "de la torre" ends as "De la Torre".
                return CapitalCase(string.Join(" ", words), true);
            }
        }
        
        public static string StrictProperCase(this string expression)
        {
            if (string.IsNullOrEmpty(expression)) return expression; else
            {
                System.Globalization.TextInfo myTI = System.Globalization.CultureInfo.InvariantCulture.TextInfo;
                // Unlike ProperCase, the input is not lowercased first and no words are exempt;
                // .NET's ToTitleCase leaves all-uppercase words as they are, so "ABC text" gives
                // "ABC Text".
                return myTI.ToTitleCase(expression);
            }
        }

        /// <summary>
        /// Reads expression[0], so the string must be non-empty; ProperCase ensures this by
        /// returning early on empty input. With OnlyUpperFirst the rest is kept as is, otherwise it
        /// is lowercased: "hELLO" gives "HELLO" or "Hello".
        /// </summary>
        public static string CapitalCase(this string expression, bool OnlyUpperFirst = false) =>
            OnlyUpperFirst ? char.ToUpper(expression[0]) + expression.Substring(1) :
            char.ToUpper(expression[0]) + expression.Substring(1).ToLower();

        // ñ y Ñ están ok.
        public static string RemoveTildes(this string expression)
        {
            // FormD splits an accented letter into its base letter and combining marks, and the
            // marks are then dropped. Ñ also splits under FormD, into N and a combining tilde: that
            // tilde is kept after n or N so that FormC puts ñ and Ñ back together.
            string s = expression.Normalize(System.Text.NormalizationForm.FormD);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int k = 0; k < s.Length; k++)
            {
                char c = s[k];
                // 241 and 209 are ñ and Ñ; after FormD they come as n or N and the tilde 0x303.
                if (c == 241 || c == 209 || (c == 0x303 && k > 0 && (s[k - 1] == 'n' || s[k - 1] == 'N'))) //ñ y Ñ
                {
                    sb.Append(c);
                }
                else if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    // For example, the acute accent split off from ó is a non-spacing mark and is
                    // dropped, so "canción" becomes "cancion".
                    sb.Append(c);
                }
            }

            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        public static string GetFileSize(long bytes, int decimals = 2, bool shortNames = true)
        {
            string[] SIZE_SUFFIXES = shortNames ? new string[] { "Bytes", "KB", "MB", "GB", "TB", "PB" } :
                new string[] { "Bytes", "Kilobytes", "Megabytes", "Gigabytes", "Terabytes", "Petabytes" };
            long counter = 1;
            int number = 0;
            // Moves to the next unit only while the count is strictly greater than it, so exactly
            // 1024 stays in bytes as "1024Bytes".
            while (bytes > 1024 * counter)
            {
                counter *= 1024;
                number++;
            }

            // For 1536 the loop runs once (counter 1024, index 1), and 1536 / 1024 = 1.5 gives
            // "1.5KB"; there is no space before the suffix and the number uses the current
            // culture's decimal separator.
            return ((double)(Math.Round((double)bytes / counter, decimals))).ToString() + SIZE_SUFFIXES[number];
        }

        public static int[] ToIntArray(this string expression, char separator)
        {
            return ToIntArray(expression, new char[] { separator });
        }

        /// <summary>
        /// Splits on any of the separators and parses each piece separately. A piece that is empty
        /// or not an integer becomes 0 instead of failing, so positions are kept: "1,,x,4" gives
        /// [1, 0, 0, 4]. Null or empty input gives an empty array.
        /// </summary>
        public static int[] ToIntArray(this string expression, char[] separators)
        {
            if (string.IsNullOrEmpty(expression))
                return new int[] { };
            string[] Data = expression.Split(separators);
            int length = Data.Length;
            int[] IntData = new int[length];
            for (int i = 0; i < length; i++)
            {
                try
                {
                    IntData[i] = int.Parse(Data[i]);
                }
                catch
                {
                    IntData[i] = 0;
                }
            }

            return IntData;
        }

        public static string[] ToStringArray(this string expression, char separator)
        {
            return ToStringArray(expression, new char[] { separator });
        }

        public static string[] ToStringArray(this string expression, char[] separators)
        {
            // Null or empty input gives an empty array instead of String.Split's one-element array
            // holding an empty string.
            return string.IsNullOrEmpty(expression) ? new string[] { } : expression.Split(separators);
        }

        public static bool[] ToBoolArray(this string expression, char separator)
        {
            return ToBoolArray(expression, new char[] { separator });
        }

        /// <summary>
        /// Same scheme as ToIntArray: bool.Parse accepts "true" or "false" in any casing, and any
        /// other piece becomes false.
        /// </summary>
        public static bool[] ToBoolArray(this string expression, char[] separators)
        {
            if (string.IsNullOrEmpty(expression))
                return new bool[] { };
            string[] Data = expression.Split(separators);
            int length = Data.Length;
            bool[] IntData = new bool[length];
            for (int i = 0; i < length; i++)
            {
                try
                {
                    IntData[i] = bool.Parse(Data[i]);
                }
                catch
                {
                    IntData[i] = false;
                }
            }

            return IntData;
        }

        public static DateTime ToDate(this string expression)
        {
            if (expression.IsNullOrEmpty())
            {
                // DateTime.MinValue is the failure result throughout, so callers test for it
                // instead of catching exceptions.
                return DateTime.MinValue;
            }

            // Expects year, month and day in that order, separated by '/', '-' or '.'; a piece
            // that fails to parse becomes 0 and is then rejected by the range checks below.
            int[] amd = expression.ToIntArray(new char[] { '/', '-', '.' });

            // The range checks reject most bad input without an exception but allow day 31 in
            // every month; the constructor below throws for such days, and the catch turns that
            // into MinValue too.
            if (amd.Length < 3 || amd[0] < 1900 || amd[1] < 1 || amd[1] > 12 || amd[2] < 1 || amd[2] > 31)
            {
                return DateTime.MinValue;
            }

            try
            {
                return new DateTime(amd[0], amd[1], amd[2]);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        public static DateTime ToDateTime(this string expression)
        {
            if (expression.IsNullOrEmpty())
            {
                return DateTime.MinValue;
            }

            // Space and colon are added to the separators so that "year-month-day
            // hours:minutes:seconds" yields six numbers; fewer than six means failure, and any
            // extra pieces are ignored.
            int[] amdhms = expression.ToIntArray(new char[] { '/', '-', '.', ':', ' ' });

            if (amdhms.Length < 6 || amdhms[0] < 1900 || amdhms[1] < 1 || amdhms[1] > 12 || amdhms[2] < 1 || amdhms[2] > 31
                || amdhms[3] < 0 || amdhms[3] > 23 || amdhms[4] < 0 || amdhms[4] > 59 || amdhms[5] < 0 || amdhms[5] > 59)
            {
                return DateTime.MinValue;
            }

            try
            {
                return new DateTime(amdhms[0], amdhms[1], amdhms[2], amdhms[3], amdhms[4], amdhms[5]);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Abbreviates the words of a free-form address through a fixed lookup table and keeps both
        /// the input and the result. The table is built per instance in the constructor;
        /// Dictionary.Add throws on a repeated key, so each spelling may appear only once.
        /// </summary>
        public class AddressFixer
        {
            Dictionary<string, string> AddressWords;
            string source_address;
            string fixed_address = "";

            public AddressFixer(string addressInfo)
            {
                source_address = addressInfo;

                AddressWords = new Dictionary<string, string>();
                AddressWords.Add("CALLE", "CL");
                AddressWords.Add("CLLE", "CL");
                AddressWords.Add("CLL", "CL");
                AddressWords.Add("CARRERA", "CR");
                AddressWords.Add("CRA", "CR");
                AddressWords.Add("KRA", "CR");
                AddressWords.Add("KR", "CR");
                AddressWords.Add("MANZANA", "MZ");
                AddressWords.Add("MANZ", "MZ");
                AddressWords.Add("MZN", "MZ");
                AddressWords.Add("URBANIZACION", "URB");
                AddressWords.Add("URBAN", "URB");
                AddressWords.Add("URBNZ", "URB");
                AddressWords.Add("NO.", "#");
                AddressWords.Add("NO", "#");
                AddressWords.Add("Nº", "#");
                AddressWords.Add("N°", "#");
                AddressWords.Add("NUM", "#");
                AddressWords.Add("NUMERO", "#");
                AddressWords.Add("TRANSVERSAL", "TR");
                AddressWords.Add("TRANS", "TR");
                AddressWords.Add("TRASVERSAL", "TR");
                AddressWords.Add("TRV", "TR");
                AddressWords.Add("DIAGONAL", "DG");
                AddressWords.Add("DIAG", "DG");
                AddressWords.Add("DGNAL", "DG");
                AddressWords.Add("INTERIOR", "INT");
                AddressWords.Add("INTER", "INT");
                AddressWords.Add("APARTAMENTO", "APTO");
                AddressWords.Add("AP", "APTO");
                AddressWords.Add("APT", "APTO");
                AddressWords.Add("TORRE", "T");
                AddressWords.Add("CASA", "CS");
                AddressWords.Add("BLOQUE", "BL");
                AddressWords.Add("BLOQ", "BL");
                AddressWords.Add("CONJUNTO", "CJ");
                AddressWords.Add("CONJ", "CJ");
                AddressWords.Add("EDIFICIO", "ED");
                AddressWords.Add("EDIF", "ED");
                AddressWords.Add("AVENIDA", "AV");
                AddressWords.Add("AVED", "AV");
                AddressWords.Add("AVE", "AV");
                AddressWords.Add("AUTOPISTA", "AUTOP");
                AddressWords.Add("BARRIO", "BR");
                AddressWords.Add("ETAPA", "ET");
                AddressWords.Add("KILOMETRO", "KM");
                AddressWords.Add("KL", "KM");
                AddressWords.Add("KILOM", "KM");
            }

            public string FixAddress
            {
                get
                {
                    // A blank address returns an empty string without building or caching
                    // anything.
                    if (string.IsNullOrEmpty(source_address.Trim())) return string.Empty; else
                    {
                        // The result is computed on the first read and stored in fixed_address;
                        // later reads return the stored string.
                        if (string.IsNullOrEmpty(fixed_address))
                        {
                            List<string> fixed_words = new List<string>();
                            // Accents are removed and letters uppercased before splitting, so
                            // "Número" matches the key NUMERO and becomes "#". Whitespace, dots,
                            // commas and colons all act as separators, so that punctuation is
                            // dropped and the output words are joined by single spaces; words not
                            // in the table pass through unchanged.
                            foreach (string word in Regex.Split(source_address.RemoveTildes().ToUpper(), @"[\s\t\.,:]+"))
                                fixed_words.Add((AddressWords.ContainsKey(word) ? AddressWords[word] : word));
                            fixed_address = string.Join(" ", fixed_words);
                        }
                        return fixed_address;
                    }
                }
            }

            public string OriginalAddress { get { return source_address; } }
        }

        public static string FixHomeAddress(string address)
        {
            // Builds a new AddressFixer on each call, so the table is set up again every time.
            return (new Text.AddressFixer(address)).FixAddress;
        }

        public static string ReverseString(this string expression)
        {
            // Reverses the string one UTF-16 code unit at a time.
            return string.Join<char>("", expression.ToCharArray().Reverse());
        }

        public static bool IsNullOrEmpty(this string expression)
        {
            return string.IsNullOrEmpty(expression);
        }

        public static byte[] HexToByte(this string hexString)
        {
            // Two hex digits make each output byte; uppercasing first lets 'a' to 'f' decode the
            // same as 'A' to 'F'.
            hexString = hexString.ToUpper();
            byte[] returnBytes = new byte[hexString.Length / 2];
            int ZERO = 48; //Character "0"
            int FIRST;
            int SECOND;
            for (int i = 0, j = 0; i < hexString.Length; i += 2, j++)
            {
                // Subtracting '0' gives 0 to 9 for digits and 17 to 22 for 'A' to 'F', which the
                // further 7 maps to 10 to 15. For "1F": '1' gives 1, shifted to 16; 'F' gives 22 -
                // 7 = 15; 16 | 15 = 31.
                FIRST = hexString[i] - ZERO;
                if (FIRST > 9) FIRST -= 7;
                SECOND = FIRST << 4;
                FIRST = hexString[i + 1] - ZERO;
                if (FIRST > 9) FIRST -= 7;
                SECOND |= FIRST;
                returnBytes[j] = (byte)SECOND;
            }
            return returnBytes;
        }

        public static string GetString(byte[] expression)
        {
            return System.Text.Encoding.UTF8.GetString(expression);
        }
    }
}
