using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>Encapsulates a cipher algorithm name/mode/padding/strength.</summary>
    public class CipherAlgorithmInfo : ICipherAlgorithmInfo
    {
        /// <summary>The default symmetric cipher name.</summary>
        public const CipherName DefaultSymmetricCipherName = CipherName.AES;

        /// <summary>The default symmetric cipher algorithm mode.</summary>
        public const CipherMode DefaultSymmetricCipherMode = CipherMode.SIC;

        /// <summary>The default symmetric cipher padding.</summary>
        public const CipherPadding DefaultSymmetricCipherPadding = CipherPadding.None;

        /// <summary>The default bit strength.</summary>
        public const int DefaultSymmetricBitStrength = 0x100;

        /// <summary>The default Cfb confounder max length.</summary>
        public const int DefaultConfounderMaxlength = 16;

        /// <summary>The default cipher digest hash.</summary>
        public const CipherDigest DefaultCipherDigestHash = CipherDigest.None;

        /// <summary>Initializes a new instance of the <see cref="CipherAlgorithmInfo" /> class.</summary>
        /// <param name="name">The cipher name.</param>
        /// <param name="bitStrength">The strength of the key.</param>
        /// <param name="mode">The algorithm mode.</param>
        /// <param name="padding">The algorithm padding.</param>
        /// <param name="hash">The hash digest type used for Cipher Encoding (RSA).</param>
        public CipherAlgorithmInfo(CipherName name = DefaultSymmetricCipherName, int bitStrength = DefaultSymmetricBitStrength, CipherMode mode = DefaultSymmetricCipherMode, CipherPadding padding = DefaultSymmetricCipherPadding, CipherDigest hash = DefaultCipherDigestHash)
        {
            Name = name;
            // Name None forces every other setting to its empty value, so callers can pass
            // defaults with it.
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

            string errorMessage;
            // Invalid combinations throw here, so every instance holds a valid name, strength,
            // mode and padding.
            if (!ValidProperties(Name, Mode, Padding, BitStrength, out errorMessage))
            {
                throw new ArgumentException(errorMessage);
            }
        }

        /// <summary>Gets the block size for the algorithm name.</summary>
        /// <param name="name">The algorithm name.</param>
        /// <returns>A value indicating the algorithm block size.</returns>
        public static int GetBlockSize(CipherName name)
        {
            // Block size in bytes; 0 marks ciphers without blocks.
            switch (name)
            {
                case CipherName.None:
                case CipherName.RC4:
                    return 0;

                case CipherName.DESEDE:
                case CipherName.Blowfish:
                case CipherName.IDEA:
                    return 8;

                case CipherName.AES:
                case CipherName.Twofish:
                    return DefaultConfounderMaxlength;

                default:
                    throw new ArgumentException($"Cipher '{name}' not recognised.");
            }
        }

        /// <summary>Gets a list of permitted bit strengths for the algorithm name.</summary>
        /// <param name="name">The algorithm name.</param>
        /// <returns>The bit strengths allowed.</returns>
        public static IEnumerable<int> AllowedBitStrength(CipherName name)
        {
            switch (name)
            {
                case CipherName.None:
                    return new List<int> { 0 };
                case CipherName.AES:
                case CipherName.Twofish:
                    // Key sizes in bits; 0x100 is 256.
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

        /// <summary>Gets the cipher name.</summary>
        public CipherName Name { get; private set; }

        /// <summary>Gets the cipher algorithm mode.</summary>
        public CipherMode Mode { get; private set; }

        /// <summary>Gets the cipher padding.</summary>
        public CipherPadding Padding { get; private set; }

        /// <summary>Gets the block strength.</summary>
        public int BitStrength { get; private set; }

        /// <summary>Gets the cipher block size.</summary>
        public int BlockSize
        {
            get
            {
                return GetBlockSize(Name);
            }
        }

        public int ConfounderMaxLength
        {
            get
            {
                return GetConfounderMaxLength(Name);
            }
        }

        public bool NeedsInitializationVector
        {
            get
            {
                // Every mode other than None, including SIC, needs an IV.
                return Mode != CipherMode.None;
            }
        }

        public CipherDigest Hash { get; private set; }

        /// <summary>The to string.</summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return $"{Name}-{BitStrength}/{Mode}/{Padding}";
        }

        /// <summary>Indicates whether the current object is equal to another object of the same type.</summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>true if the current object is equal to the <paramref name="other" /> parameter; otherwise, false.</returns>
        public bool Equals(CipherAlgorithmInfo other)
        {
            if (other == null)
            {
                return false;
            }

            // Hash is not part of equality or the hash code.
            return ReferenceEquals(this, other) || (Equals(other.Name, Name) && Equals(other.Mode, Mode) && Equals(other.Padding, Padding) && (other.BitStrength == BitStrength));
        }

        /// <summary>Determines whether the specified <see cref="object" /> is equal to the current <see cref="object" />.</summary>
        /// <param name="obj">The object to compare with the current object. </param>
        /// <returns>true if the specified object  is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            return ReferenceEquals(this, obj) || ((obj.GetType() == typeof(CipherAlgorithmInfo)) && Equals((CipherAlgorithmInfo)obj));
        }

        /// <summary>Serves as a hash function for a particular type.</summary>
        /// <returns>A hash code for the current <see cref="object" />.</returns>
        public override int GetHashCode()
        {
            return (((Name.GetHashCode() * 397) ^ Mode.GetHashCode()) * 397 ^ Padding.GetHashCode()) * 397 ^ BitStrength;
        }

        /// <summary>
        /// Stream ciphers use 16; block ciphers use their block size, for example 8 for DESEDE.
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

        /// <summary>Validates the properties.</summary>
        /// <param name="name">The cipher name.</param>
        /// <param name="mode">The cipher mode.</param>
        /// <param name="padding">The cipher padding.</param>
        /// <param name="bitStrength">The bit-strength of the key.</param>
        /// <param name="errorMessage">The error message.</param>
        /// <returns>A value indicating whether the cipher properties are valid.</returns>
        private static bool ValidProperties(CipherName name, CipherMode mode, CipherPadding padding, int bitStrength, out string errorMessage)
        {
            errorMessage = null;

            // Strength is checked first, so an unsupported strength is reported before mode or
            // padding problems.
            var allowedBitstringLengths = AllowedBitStrength(name).ToList();
            if (!allowedBitstringLengths.Contains(bitStrength))
            {
                errorMessage = $"Cipher name == '{name}' must have bit strength in the range: {string.Join(", ", allowedBitstringLengths)}";
                return false;
            }

            bool bad = false;

            // RC4 can only operate as CipherName.None mode and padding
            if (name == CipherName.None || name == CipherName.RC4)
            {
                if (mode != CipherMode.None || padding != CipherPadding.None)
                {
                    bad = true;
                    errorMessage = $"Cipher name == '{name}' must have mode and padding == 'None'";
                }
            }

            if (bad)
            {
                return false;
            }

            switch (mode)
            {
                case CipherMode.SIC:
                    // Counter mode needs blocks of at least 16 bytes, which excludes DESEDE,
                    // Blowfish and IDEA, and it allows no padding.
                    if (padding != CipherPadding.None || GetBlockSize(name) < DefaultConfounderMaxlength)
                    {
                        bad = true;
                        errorMessage = $"Cipher mode == '{mode}' must have padding == 'None' and block size >= 16";
                    }

                    break;
                case CipherMode.None:
                case CipherMode.CBC:
                    // Block ciphers in CBC or no mode need padding; None, RC4 and RSA do not.
                    if (name != CipherName.None && name != CipherName.RC4 && name != CipherName.RSA && padding == CipherPadding.None)
                    {
                        bad = true;
                        errorMessage = $"Cipher mode == '{mode}' cannot have padding == 'None'";
                    }

                    break;
            }

            return !bad;
        }
    }
}
