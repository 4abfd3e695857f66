/*
 * Turns cipher specification strings into validated CipherAlgorithmInfo values. Parse accepts
 * three formats: the literal "none", "name[-bits]/mode/padding" and "name[-bits]". It extracts the
 * parts with regular expressions and maps each one to its enum through the helper methods. Missing
 * parts get defaults: 256 bits, SIC mode and no padding. The CipherAlgorithmInfo constructor then
 * checks the combination, so a string can parse here and still be rejected there.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvovex.ServiceUtils.Security.Cryptography;
public class AlgorithmParser
{
    /// <summary>
    /// The lazy name group lets trailing digits fall into the strength group, so "AES256" and
    /// "AES-256" both give name "AES" and strength "256". Strings containing "/" never match,
    /// because \w excludes it.
    /// </summary>
    private static readonly Regex AlgorithmWithBitStrength = new("^(\\w+?)-?(\\d*)$");
    private static readonly Regex AlgorithmWithModeAndPadding = new("^(\\w+?)-?(\\d*)/(\\w*?)/(\\w*?)$");

    public static CipherAlgorithmInfo Parse(string algorithm)
    {
        if (algorithm.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            // The 256 passed here is discarded, because the constructor sets bit strength 0 and
            // mode None when the name is None.
            return new CipherAlgorithmInfo(CipherName.None, CipherAlgorithmInfo.DefaultSymmetricBitStrength, CipherMode.SIC, CipherPadding.None, CipherDigest.None);
        }
        else if (AlgorithmWithModeAndPadding.IsMatch(algorithm))
        {
            var match = AlgorithmWithModeAndPadding.Match(algorithm);
            var name = ParseCipherName(match.Groups[1].Value);
            var bitStrength = match.Groups[2].Value.Length > 0
                                  ? int.Parse(match.Groups[2].Value, CultureInfo.CurrentCulture)
                                  : CipherAlgorithmInfo.DefaultSymmetricBitStrength;
            var mode = match.Groups[3].Value.Length > 0
                           ? ParseCipherMode(match.Groups[3].Value)
                           : CipherMode.SIC;
            var padding = match.Groups[4].Value.Length > 0
                              ? ParseCipherPadding(match.Groups[4].Value)
                              : CipherPadding.None;
            return new CipherAlgorithmInfo(name, bitStrength, mode, padding, CipherDigest.None);
        }
        else if (AlgorithmWithBitStrength.IsMatch(algorithm))
        {
            var match = AlgorithmWithBitStrength.Match(algorithm);
            var name = ParseCipherName(match.Groups[1].Value);
            var bitStrength = match.Groups[2].Value.Length > 0
                                  ? int.Parse(match.Groups[2].Value, CultureInfo.CurrentCulture)
                                  : CipherAlgorithmInfo.DefaultSymmetricBitStrength;
            // Because SIC is the default here, a name with a block under 16 bytes fails in the
            // constructor unless a mode is given. "Blowfish-128" throws, while
            // "Blowfish-128/CBC/PKCS7" succeeds.
            return new CipherAlgorithmInfo(name, bitStrength, CipherMode.SIC, CipherPadding.None, CipherDigest.None);
        }

        throw new ArgumentException("Unsupported cipher algorithm format '" + algorithm + "'");
    }

    public static CipherName ParseCipherName(string name)
    {
        // Aliases are resolved before the enum lookup, so "3DES-168" yields DESEDE with 168 bits.
        if (name.Equals("3DES", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("DESEDE3", StringComparison.OrdinalIgnoreCase))
        {
            return CipherName.DESEDE;
        }
        try
        {
            // The enum lookup ignores case, and any failure is rethrown as ArgumentException with
            // the original exception kept as the inner exception.
            return (CipherName)Enum.Parse(typeof(CipherName), name, true);
        }
        catch (Exception ex)
        {
            throw new ArgumentException("Unsupported cipher name: " + name, ex);
        }
    }

    private static CipherMode ParseCipherMode(string mode)
    {
        // "CTR" is accepted as another name for the SIC counter mode.
        if (mode.Equals("CTR", StringComparison.OrdinalIgnoreCase))
        {
            return CipherMode.SIC;
        }
        try
        {
            return (CipherMode)Enum.Parse(typeof(CipherMode), mode, true);
        }
        catch (Exception ex)
        {
            throw new ArgumentException("Unsupported cipher mode: " + mode, ex);
        }
    }

    private static CipherPadding ParseCipherPadding(string padding)
    {
        // "PKCS5" is accepted as an alias for PKCS7.
        if (padding.Equals("PKCS5", StringComparison.OrdinalIgnoreCase))
        {
            return CipherPadding.PKCS7;
        }
        try
        {
            return (CipherPadding)Enum.Parse(typeof(CipherPadding), padding, true);
        }
        catch (Exception ex)
        {
            throw new ArgumentException("Unsupported cipher padding: " + padding, ex);
        }
    }
}
