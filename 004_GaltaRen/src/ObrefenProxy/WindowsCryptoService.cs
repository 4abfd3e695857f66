using System;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;

namespace GaltaRen.ObrefenProxy
{
    /// <summary>
    /// Exception will be raised on error
    /// </summary>
    public class WindowsAesGcmEncryptionException : Exception
    {
        public WindowsAesGcmEncryptionException(string message) : base(message) { }
    }

    /// <summary>
    /// Class provides and encapsulates AES/GCM encryption and decryption functions.
    /// </summary>
    /// <remarks>
    /// The Galois/Counter Mode (GCM) is a popular technique that encrypts the plaintext and produces a ciphertext with the same bit length as authentication tag.
    /// If the authentication fails, the decrypted plaintext won't be visible.
    /// Usage: encrypt, decrypt methods.
    /// BouncyCastle API is used rather than native .NET.
    /// </remarks>
    public class WindowsAesGcmEncryptionService
    {
        /// <summary>
        /// NoPadding, because GCM needs none. The ciphertext is as long as the plaintext, followed
        /// by the 16-byte tag.
        /// </summary>
        private static readonly string Algorithm = "AES/GCM/NOPADDING";

        /// <summary>
        /// Decrypt splits the input by nonceSize, so these sizes must stay the same for stored
        /// values to keep decrypting.
        /// </summary>
        private static readonly int nonceSize = 12;
        private static readonly int tagSize = 16;

        readonly string defaultKey = null;

        public WindowsAesGcmEncryptionService()
        {
            // The key is read once per instance. A malformed key fails only on first use, in
            // getKeyFromString.
            defaultKey = MasterKeyProvider.Instance.GetKey();
        }

        public WindowsAesGcmEncryptionService(string encryptionKey)
        {
            defaultKey = encryptionKey;
        }

        public string Encrypt(string value)
        {
            return EncryptWithKey(value, defaultKey);
        }
        public string Decrypt(string value)
        {
            return DecryptWithKey(value, defaultKey);
        }

        public string EncryptWithKey(string value, string inputKey)
        {
            // Null, empty or whitespace input returns null, so such values can't round-trip.
            if (string.IsNullOrWhiteSpace(value))
            {
                return (null);
            }
            var keybyte = getKeyFromString(inputKey);
            var plainBytes = Encoding.UTF8.GetBytes(value);
            /* Create Random nonce. The output byte[] will be formatted as follows: 
             *  <variable ciphertext byte[] length><nonce, always 12 bytes length> */
            var nonce = GetRandomNonce(nonceSize);
            // macSize is in bits: 16 × 8 = 128.
            var keyParams = CreateKeyParameters(keybyte, nonce, tagSize * 8);
            var cipher = CipherUtilities.GetCipher(Algorithm);
            cipher.Init(true, keyParams);
            var cipherBytes = cipher.DoFinal(plainBytes);
            // The layout is ciphertext plus tag, then the nonce. For example, 5 bytes of UTF-8
            // give 5 + 16 + 12 = 33 bytes, which is 44 Base64 characters.
            var cipherTextBytes = Concat(cipherBytes, nonce);
            Console.WriteLine(cipherTextBytes);
            return Convert.ToBase64String(cipherTextBytes);
        }
        private ICipherParameters CreateKeyParameters(byte[] key, byte[] iv, int macSize)
        {
            KeyParameter kp = new KeyParameter(key);
            return new AeadParameters(kp, macSize, iv);
        }
        public string DecryptWithKey(string value, string inputKey)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return (null);
            }
            try
            {
                var keybyte = getKeyFromString(inputKey);
                var cipherBytes = Convert.FromBase64String(value);

                /* Get ciphertext and nonce */
                var cBytes = SubArray(cipherBytes, 0, cipherBytes.Length - nonceSize);
                // The nonce is the last 12 bytes, and everything before it is ciphertext plus tag.
                // Input shorter than 12 bytes throws here and is wrapped below.
                var nonce = SubArray(cipherBytes, cBytes.Length, nonceSize);

                var keyParams = CreateKeyParameters(keybyte, nonce, tagSize * 8);
                var cipher = CipherUtilities.GetCipher(Algorithm);
                cipher.Init(false, keyParams);
                // DoFinal checks the tag. Altered data or a wrong key throws, and the catch below
                // wraps it.
                var plainBytes = cipher.DoFinal(cBytes);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch (Exception e)
            { throw new WindowsAesGcmEncryptionException(e.ToString()); }

        }

        /// <summary>
        /// Key should be 128, 192 or 256 bits
        /// </summary>
        private byte[] getKeyFromString(string keyStr)
        {
            // The key is Base64 and must decode to 16, 24 or 32 bytes. For example, 44 Base64
            // characters with one "=" decode to 32 bytes.
            var theByteArray = Convert.FromBase64String(keyStr);
            var keylen = theByteArray.Length;
            if (keylen != 32 && keylen != 24 && keylen != 16)
            {
                throw new WindowsAesGcmEncryptionException($"Invalid encryption key size found: {keylen}.");
            }
            return (theByteArray);
        }

        /// <summary>
        /// NEVER use the same nonce with the same key. Nonce is random. It must be 12 bytes.
        /// </summary>
        private byte[] GetRandomNonce(int size)
        {
            // A fresh random nonce on every call keeps nonces from repeating under one key.
            using (var rng = RandomNumberGenerator.Create())
            {
                var bytes = new byte[size];
                rng.GetBytes(bytes);
                return (bytes);
            }
        }
        /// <summary>
        /// Copy element in the given arry starting at the start.
        /// </summary>
        public static byte[] SubArray(byte[] data, int start, int length)
        {
            var result = new byte[length];
            Array.Copy(data, start, result, 0, length);
            return (result);
        }
        /// <summary>
        /// Concatenates the two given arrays.
        /// </summary>
        public static byte[] Concat(byte[] a, byte[] b)
        {
            var c = new byte[a.Length + b.Length];

            for (var i = 0; i < a.Length; i++)
            {
                c[i] = a[i];
            }
            for (var i = 0; i < b.Length; i++)
            {
                c[a.Length + i] = b[i];
            }
            return c;
        }

    }
}
