/*
 * Turns text into Base64 of Windows DPAPI-protected UTF-16 bytes, and back again. Protection is
 * scoped to the current Windows user and uses an entropy byte array that both directions derive
 * the same way, so only the same account with the same entropy can read a value back.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace SyvoMex.Common.Infrastructure.ValueConverters
{
    /// <summary>
    /// Encrypts a string for the current user and vice-versa.
    /// </summary>
    public static class StringConverter
    {
        public static string Convert(string value)
        {
            // Null becomes an empty string instead of throwing, in both directions.
            if (value == null)
            {
                return string.Empty;
            }

            return ProcessString(value.ToString(), Encoding.Unicode.GetBytes(GetString("ENTROPY_PLACEHOLDER")));
        }

        public static string ConvertBack(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            return UnProcessString(value.ToString(), Encoding.Unicode.GetBytes(GetString("ENTROPY_PLACEHOLDER")));
        }

        /// <summary>
        /// Builds a string character by character: the low byte is XORed with the distance from the
        /// end and the high byte with the index, each kept to eight bits. The output is
        /// deterministic and interned, so both directions get equal entropy bytes.
        /// </summary>
        private static string GetString(string str)
        {
            var length = str.Length;

            var ret = new char[length];
            for (var count = 0; count < ret.Length; count++)
            {
                var ch = str[count];

                var chBruised = (byte)(ch ^ (length - count));
                var chRotten = (byte)((ch >> 8) ^ count);

                ret[count] = (char)((chRotten << 8) | chBruised);
            }

            return string.Intern(new String(ret));
        }

        private static string ProcessString(string input, byte[] helper)
        {
            // Blank or whitespace-only input yields an empty string, which the reverse direction
            // maps back to an empty string.
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }

            return System.Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(input), helper,
                DataProtectionScope.CurrentUser));
        }

        private static string UnProcessString(string input, byte[] helper)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(input))
                {
                    return string.Empty;
                }

                return
                    Encoding.Unicode.GetString(ProtectedData.Unprotect(System.Convert.FromBase64String(input), helper,
                        DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                // Any failure, such as bad Base64 or data protected for another user or with other
                // entropy, returns the literal text "Exception" instead of throwing.
                return "Exception";
            }
        }
    }
}
