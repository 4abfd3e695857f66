/*
 * Turns a cipher specification string such as "AES-128/CBC/PKCS5", "AES-128" or "none" into a
 * CipherAlgorithmInfo. The full name/mode/padding pattern is tried first, then the
 * name-and-strength pattern. Each captured piece goes through a private parser that maps aliases
 * and otherwise falls back to a case-insensitive enum lookup. Every failure surfaces as an
 * ArgumentException.
 */
using System;
using System.Text.RegularExpressions;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public class AlgorithmParser
    {
        // (AES-128) or (AES)
        private static readonly Regex AlgorithmWithBitStrength = new Regex(@"^(\w+?)-?(\d*)$");

        // (AES-128/CBC/PKCS5) or (AES-128//PKCS5) or (3DES-168//PKCS5)
        private static readonly Regex AlgorithmWithModeAndPadding = new Regex(@"^(\w+?)-?(\d*)/(\w*?)/(\w*?)$");

        public static CipherAlgorithmInfo Parse(string algorithm)
        {
            // Case-insensitive, so "NONE" also yields the no-cipher info, whose constructor forces
            // mode, padding and strength to their empty values.
            if (algorithm.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                return new CipherAlgorithmInfo(CipherName.None);
            }

            if (AlgorithmWithModeAndPadding.IsMatch(algorithm))
            {
                Match match = AlgorithmWithModeAndPadding.Match(algorithm);
                CipherName name = ParseCipherName(match.Groups[1].Value);
                // An omitted strength defaults to 256, so "AES//" gives AES-256. Names whose
                // allowed strengths exclude 256, such as DESEDE with only 168, must state it, or
                // the CipherAlgorithmInfo constructor rejects them.
                int strength = match.Groups[2].Value.Length > 0 ? int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.CurrentCulture) : 256;
                // Empty slots fall back to SIC mode and no padding, matching the constructor
                // defaults; "AES-128/CBC/PKCS5" instead yields CBC with PKCS7.
                CipherMode mode = (match.Groups[3].Value.Length > 0 ? ParseCipherMode(match.Groups[3].Value) : CipherMode.SIC);
                CipherPadding padding = (match.Groups[4].Value.Length > 0 ? ParseCipherPadding(match.Groups[4].Value) : CipherPadding.None);
                return new CipherAlgorithmInfo(name, strength, mode, padding);
            }
            else if (AlgorithmWithBitStrength.IsMatch(algorithm))
            {
                // The lazy name group with an optional hyphen splits both "AES128" and "AES-128"
                // into "AES" and "128". Mode and padding come from the constructor defaults.
                Match match = AlgorithmWithBitStrength.Match(algorithm);
                CipherName name = ParseCipherName(match.Groups[1].Value);
                int strength = match.Groups[2].Value.Length > 0 ? int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.CurrentCulture) : 256;

                return new CipherAlgorithmInfo(name, strength);
            }
            else
            {
                throw new ArgumentException("Unsupported cipher algorithm format '" + algorithm + "'");
            }
        }

        private static CipherName ParseCipherName(string name)
        {
            // Both spellings map to DESEDE before the enum lookup is tried.
            if (name.Equals("3DES", StringComparison.OrdinalIgnoreCase) || name.Equals("DESEDE3", StringComparison.OrdinalIgnoreCase))
            {
                return CipherName.DESEDE;
            }

            try
            {
                return (CipherName)Enum.Parse(typeof(CipherName), name, true);
            }
            catch (Exception e)
            {
                // The parse failure is kept as the inner exception, so callers see one exception
                // type for every unsupported part.
                throw new ArgumentException("Unsupported cipher name: " + name, e);
            }
        }

        private static CipherMode ParseCipherMode(string mode)
        {
            if (mode.Equals("CTR", StringComparison.OrdinalIgnoreCase))
            {
                // CTR is accepted as another name for SIC, the counter mode the cipher factory
                // builds.
                return CipherMode.SIC;
            }

            try
            {
                return (CipherMode)Enum.Parse(typeof(CipherMode), mode, true);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Unsupported cipher mode: " + mode, e);
            }
        }

        private static CipherPadding ParseCipherPadding(string padding)
        {
            if (padding.Equals("PKCS5", StringComparison.OrdinalIgnoreCase))
            {
                // PKCS5 maps to PKCS7, which produces the same padding for the 8- and 16-byte
                // blocks these ciphers use.
                return CipherPadding.PKCS7;
            }

            try
            {
                return (CipherPadding)Enum.Parse(typeof(CipherPadding), padding, true);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Unsupported cipher padding: " + padding, e);
            }
        }
    }
}
