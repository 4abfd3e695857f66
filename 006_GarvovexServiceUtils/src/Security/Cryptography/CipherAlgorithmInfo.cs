/*
 * Immutable, construction-validated description of a cipher setup: name, key bit strength, block
 * mode, padding and OAEP digest. The constructor first turns a None name into an all-None setup.
 * ValidProperties then checks the bit strength against AllowedBitStrength and applies the mode and
 * padding rules, throwing ArgumentException on any violation. Block size and confounder length are
 * computed from the name on every read. Equality and hashing use name, mode, padding and bit
 * strength but ignore the digest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvovex.ServiceUtils.Security.Cryptography;
public class CipherAlgorithmInfo : ICipherAlgorithmInfo
{
    public const CipherName DefaultSymmetricCipherName = CipherName.AES;
    public const CipherMode DefaultSymmetricCipherMode = CipherMode.SIC;
    public const CipherPadding DefaultSymmetricCipherPadding = CipherPadding.None;
    public const int DefaultSymmetricBitStrength = 256;
    /// <summary>
    /// This value of 16 also serves as the AES and Twofish block size in bytes and as the minimum
    /// block size for SIC mode.
    /// </summary>
    public const int DefaultConfounderMaxlength = 16;
    public const CipherDigest DefaultCipherDigestHash = CipherDigest.None;

    public CipherAlgorithmInfo(
        CipherName name = CipherName.AES,
        int bitStrength = DefaultSymmetricBitStrength,
        CipherMode mode = CipherMode.SIC,
        CipherPadding padding = CipherPadding.None,
        CipherDigest hash = CipherDigest.None)
    {
        Name = name;
        // A None name overrides whatever was passed, so (None, 256, SIC) ends up as bit strength 0
        // with mode None. That is the only combination the later checks accept for None.
        if (Name == CipherName.None)
        {
            Mode = CipherMode.None;
            Padding = CipherPadding.None;
            BitStrength = 0;
            Hash = CipherDigest.None;
        }
        else
        {
            Mode = mode;
            Padding = padding;
            BitStrength = bitStrength;
            Hash = hash;
        }

        if (!ValidProperties(Name, Mode, Padding, BitStrength, out var validationErrorMessage))
        {
            throw new ArgumentException(validationErrorMessage);
        }
    }

    public CipherName Name { get; }
    public CipherMode Mode { get; }
    public CipherPadding Padding { get; }
    public int BitStrength { get; }

    public int BlockSize => GetBlockSize(Name);

    public int ConfounderMaxLength => GetConfounderMaxLength(Name);

    public bool NeedsInitializationVector => Mode != CipherMode.None;

    public CipherDigest Hash { get; }

    /// <summary>
    /// Sizes are in bytes: 16 for AES and Twofish, 8 for Blowfish, DESEDE and IDEA, and 0 for None
    /// and the stream cipher RC4. Any other name, RSA included, throws.
    /// </summary>
    public static int GetBlockSize(CipherName name)
    {
        return name switch
        {
            CipherName.None or CipherName.RC4 => 0,
            CipherName.Blowfish or CipherName.DESEDE or CipherName.IDEA => 8,
            CipherName.AES or CipherName.Twofish => DefaultConfounderMaxlength,
            _ => throw new ArgumentException($"Cipher '{name}' not recognised."),
        };
    }

    /// <summary>
    /// Lists the allowed key sizes in bits. ValidProperties requires an exact member of this list,
    /// so DESEDE accepts only 168 and RSA only 512, 1024 or 2048.
    /// </summary>
    public static IEnumerable<int> AllowedBitStrength(CipherName name)
    {
        switch (name)
        {
            case CipherName.None:
                return new List<int> { 0 };
            case CipherName.AES or CipherName.Twofish:
                return new List<int> { 128, 192, DefaultSymmetricBitStrength };
            case CipherName.Blowfish:
                return new List<int> { 128, 192, DefaultSymmetricBitStrength, 320, 384, 448 };
            case CipherName.DESEDE:
                return new List<int> { 168 };
            case CipherName.IDEA:
                return new List<int> { 128 };
            case CipherName.RC4:
                return new List<int> { 128, 192, DefaultSymmetricBitStrength, 384, 512 };
            case CipherName.RSA:
                return new List<int> { 512, 1024, 2048 };
            default:
                throw new ArgumentException($"Cipher '{name}' not recognised.");
        }
    }

    public override string ToString()
    {
        // Output has the "name-bits/mode/padding" shape that Parse reads, for example
        // "AES-256/SIC/None"; the digest is left out.
        return $"{Name}-{BitStrength}/{Mode}/{Padding}";
    }

    public bool Equals(CipherAlgorithmInfo other)
    {
        if (ReferenceEquals(null, other))
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Hash is not compared, so two instances that differ only in digest are equal.
        return Equals(other.Name, Name) && Equals(other.Mode, Mode) && Equals(other.Padding, Padding) &&
               other.BitStrength == BitStrength;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // Only the exact runtime type counts, so an instance of a subclass never equals a
        // CipherAlgorithmInfo.
        return obj.GetType() == typeof(CipherAlgorithmInfo) && Equals((CipherAlgorithmInfo)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Combines the same four fields as Equals by multiplying by 397 and XORing. unchecked
            // lets the multiplication wrap on overflow instead of throwing.
            var result = Name.GetHashCode();
            result = (result * 397) ^ Mode.GetHashCode();
            result = (result * 397) ^ Padding.GetHashCode();
            result = (result * 397) ^ BitStrength;
            return result;
        }
    }

    /// <summary>
    /// For block ciphers this is the block size (8 or 16 bytes), while None and RC4, which have no
    /// block, get 16.
    /// </summary>
    private static int GetConfounderMaxLength(CipherName name)
    {
        switch (name)
        {
            case CipherName.None:
            case CipherName.RC4:
                return DefaultConfounderMaxlength;
            case CipherName.AES:
            case CipherName.Twofish:
            case CipherName.Blowfish: 
            case CipherName.DESEDE:
            case CipherName.IDEA:
                return GetBlockSize(name);
            default:
                throw new ArgumentException($"Cipher '{name}' not recognised.");
        }
    }

    private static bool ValidProperties(CipherName name, CipherMode mode, CipherPadding padding, int bitStrength, out string errorMessage)
    {
        errorMessage = null;

        // Bit strength is checked first, so it is the error reported even when mode and padding
        // are also invalid.
        var validBitStrengths = AllowedBitStrength(name);
        if (!validBitStrengths.Contains(bitStrength))
        {
            errorMessage = $"Cipher name == '{name}' must have bit strength in the range: {string.Join(", ", validBitStrengths)}";
            return false;
        }

        var valid = true;

        if (name == CipherName.None || name == CipherName.RC4)
        {
            if (mode != CipherMode.None || padding != CipherPadding.None)
            {
                valid = false;
                errorMessage = $"Cipher name == '{name}' must have mode and padding == 'None'";
            }
        }

        if (!valid)
        {
            return false;
        }

        switch (mode)
        {
            case CipherMode.SIC:
                // AES/SIC/None passes this check. Blowfish, DESEDE and IDEA have 8-byte blocks, so
                // they fail here whatever their padding.
                if (padding != CipherPadding.None || GetBlockSize(name) < DefaultConfounderMaxlength)
                {
                    valid = false;
                    errorMessage = $"Cipher mode == '{mode}' must have padding == 'None' and block size >= 16";
                }

                break;
            case CipherMode.None:
            case CipherMode.CBC:
                // None, RC4 and RSA skip the padding requirement. Every other name in CBC or None
                // mode needs padding, so AES-256/CBC/None is rejected while AES-256/CBC/PKCS7
                // passes.
                switch (name)
                {
                    case CipherName.None:
                    case CipherName.RC4:
                    case CipherName.RSA:
                        return valid;
                }

                if (padding == CipherPadding.None)
                {
                    valid = false;
                    errorMessage = $"Cipher mode == '{mode}' cannot have padding == 'None'";
                }

                break;
        }

        return valid;
    }
}
