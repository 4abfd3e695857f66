/*
 * String helpers for Windows data protection and for splitting a user name into directory and id.
 * Encryption returns base64 of DPAPI-protected UTF-16 bytes, and decryption reverses it with the
 * same scope. Null or empty input gives an empty string in both directions.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GaltaRen.Extensions
{
    public static class StringExtensions
    {
        public static string MemEncrypt(this string msg)
        {
            // CurrentUser scope also uses _entropy, so only this process run can decrypt what it
            // encrypts.
            return Encrypt(msg, DataProtectionScope.CurrentUser);
        }
        public static string Encrypt(this string msg, DataProtectionScope scope)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return string.Empty;
            }

            return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(msg),
                scope == DataProtectionScope.CurrentUser ? _entropy : null,
                scope));
        }
        public static string MemDecrypt(this string msg)
        {
            return Decrypt(msg, DataProtectionScope.CurrentUser);
        }
        public static string Decrypt(this string msg, DataProtectionScope scope)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return string.Empty;
            }

            return Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(msg),
                scope == DataProtectionScope.CurrentUser ? _entropy : null,
                scope));
        }

        /// <summary>
        /// Computed once per process from the clock; after a restart, strings from MemEncrypt can
        /// no longer be decrypted by MemDecrypt.
        /// </summary>
        private static readonly byte[] _entropy =
            Encoding.Unicode.GetBytes(Convert.ToString(DateTime.Now.Ticks));


        /// <summary>
        /// Returns a two-item array: user directory first, user id second, each trimmed and empty
        /// when not found. userName must not be null.
        /// </summary>
        public static string[] FQUserName(this string userName)
        {
            string uid = string.Empty;
            string udir = string.Empty;
            if (userName.Contains('\\', StringComparison.InvariantCultureIgnoreCase))
            {
                string[] split = userName.Split('\\', StringSplitOptions.RemoveEmptyEntries);

                if (split.Length == 2)
                {
                    udir = split[0];
                    uid = split[1];
                }
                else if (split.Length != 0 && split.Length < 2)
                {
                    if (userName.StartsWith('\\'))
                    {
                        uid = split[0];
                    }
                    else if (userName.EndsWith('\\'))
                    {
                        udir = split[0];
                    }
                }
            }
            else if (userName.Any(c => c.Equals('=') || c.Equals(';') || c.Equals(',')))
            {
                // Handles the key form, such as "UserDirectory=DIR; UserId=user", which gives
                // ["DIR","user"]; keys are matched case-insensitively.
                string[] tokens = userName.Split(new char[] { ',', ';' });

                // Values must be single tokens without whitespace; a token like "userid=a b"
                // matches neither pattern and is ignored.
                string udirRegex = @"^\s*userdirectory\s*=\s*(?<udir>[^\s]+)\s*$";
                string uidRegex = @"^\s*userid\s*=\s*(?<uid>[^\s]+)\s*$";

                foreach (string t in tokens)
                {
                    Match match = Regex.Match(t, udirRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    if (match.Success && match.Groups["udir"].Success)
                    {
                        udir = match.Groups["udir"].Value;
                    }
                    else
                    {
                        Match matchUid = Regex.Match(t, uidRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                        if (matchUid.Success && matchUid.Groups["uid"].Success)
                        {
                            uid = matchUid.Groups["uid"].Value;
                        }
                    }
                }
            }
            else
            {
                // A name with no separator at all is taken as the id, with no directory.
                uid = userName;
            }
            return new string[] { udir.Trim(), uid.Trim() };
        }
    }
}
