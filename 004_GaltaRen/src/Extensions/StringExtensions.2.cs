/*
 * String helpers for encrypting and decrypting with Windows data protection, stored as Base64 of
 * UTF-16 text, and for splitting a user name into directory and user id. The Mem variants use
 * current-user scope. The entropy value below is added only for current-user scope.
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
        /// <summary>
        /// The entropy comes from the clock ticks when the type is first initialised. Current-user
        /// ciphertext therefore decrypts only within the same process run; after a restart the
        /// entropy differs and Unprotect fails.
        /// </summary>
        private static readonly byte[] _entropy = Encoding.Unicode.GetBytes(Convert.ToString(DateTime.Now.Ticks));
        
        public static string MemEncrypt(this string msg)
        {
            return Encrypt(msg, DataProtectionScope.CurrentUser);
        }

        public static string Encrypt(this string msg, DataProtectionScope scope)
        {
            // Null or empty input yields an empty string, as in Decrypt, so empty values never
            // reach the data protection API.
            if (string.IsNullOrEmpty(msg))
            {
                return string.Empty;
            }

            return Convert.ToBase64String(ProtectedData.Protect(Encoding.Unicode.GetBytes(msg), scope == DataProtectionScope.CurrentUser ? _entropy : null, scope));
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

            return Encoding.Unicode.GetString(ProtectedData.Unprotect(Convert.FromBase64String(msg), scope == DataProtectionScope.CurrentUser ? _entropy : null, scope));
        }

        /// <summary>
        /// Returns directory and user id, both trimmed. DOM\bob gives DOM and bob, \bob gives an
        /// empty directory and bob, and DOM\ gives DOM and an empty id. Three or more parts, as in
        /// a\b\c, leave both empty.
        /// </summary>
        public static string[] FQUserName(this string userName)
        {
            var uid = string.Empty;
            var udir = string.Empty;

            if (userName.Contains('\\', StringComparison.InvariantCultureIgnoreCase))
            {
                var parts = userName.Split('\\', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    udir = parts[0];
                    uid = parts[1];
                }
                else if (parts.Length > 0 && parts.Length < 2)
                {
                    // Exactly one non-empty part means the backslashes sit only at the ends. The
                    // leading-backslash case is checked first, so \bob\ yields user id bob.
                    if (userName.StartsWith('\\'))
                    {
                        uid = parts[0];
                    }
                    else if (userName.EndsWith('\\'))
                    {
                        udir = parts[0];
                    }
                }

            }
            else if (userName.Any(c => c.Equals('=') || c.Equals(';') || c.Equals(',')))
            {
                // Pairs are split on commas or semicolons, so "UserDirectory=DOM; UserId=bob"
                // gives DOM and bob. Keys match case-insensitively, values may not contain
                // whitespace, and a later pair for the same key wins.
                var parts = userName.Split(',', ';');
                var udirPattern = @"^\s*userdirectory\s*=\s*(?<udir>[^\s]+)\s*$";
                var uidPattern = @"^\s*userid\s*=\s*(?<uid>[^\s]+)\s*$";
                foreach (var part in parts)
                {
                    var udirMatch = Regex.Match(part, udirPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    if (udirMatch.Success && udirMatch.Groups["udir"].Success)
                    {
                        udir = udirMatch.Groups["udir"].Value;
                        continue;
                    }

                    var uidMatch = Regex.Match(part, uidPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    if (uidMatch.Success && uidMatch.Groups["uid"].Success)
                    {
                        uid = uidMatch.Groups["uid"].Value;
                        continue;
                    }
                }
            }
            else
            {
                // With no separator at all, the whole string is the user id and the directory
                // stays empty.
                uid = userName;
            }

            return new string[] {udir.Trim(),uid.Trim()};
        }
    }
}
