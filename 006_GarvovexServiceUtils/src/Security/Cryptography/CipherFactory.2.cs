/*
 * Builds BouncyCastle cipher objects from an ICipherAlgorithmInfo and key material. The byte-key
 * constructor serves the symmetric path. There, CreateCipher first builds and caches a buffered
 * cipher (engine, then mode wrapper, then optional PKCS7 padding), then initializes it with cached
 * or freshly made parameters, creating a random IV for each encryption that uses one. The key-pair
 * constructor serves the RSA path. There, CreateAsymmetricBlockCipher wraps a blinded RSA engine
 * in OAEP with the configured digest, initialized with the public key to encrypt or the private
 * key to decrypt. Because the block cipher and parameters are cached per instance, repeated calls
 * share and reinitialize the same cipher object.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System.Diagnostics.CodeAnalysis;
using Org.BouncyCastle.Crypto.Encodings;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>Factory for <see cref="IStreamCipher"/> and <see cref="IBufferedCipher"/> classes for specific symmetric cipher types.</summary>
    public class CipherFactory
    {
        private readonly ICipherAlgorithmInfo _algorithmInfo;
        /// <summary>
        /// Private copy of the symmetric key; null when the key-pair constructor was used.
        /// </summary>
        private readonly byte[] _key;
        /// <summary>
        /// Set only by the key-pair constructor; the RSA path throws if it is missing.
        /// </summary>
        private readonly AsymmetricCipherKeyPair _asymmetricKeyPair;
        /// <summary>
        /// Cached by GetCipherParameters and reused for every call except an encryption that needs
        /// a new IV.
        /// </summary>
        private ICipherParameters _parameters;
        /// <summary>
        /// Cached block cipher from GetBufferedCipher; stream ciphers are not stored here.
        /// </summary>
        private IBufferedCipher _bufferedCipher;

        /// <summary>Initializes a new instance of the <see cref="CipherFactory" /> class.</summary>
        /// <param name="algorithmInfo">The symmetric algorithm info.</param>
        /// <param name="plainTextKey">The plain text key.</param>
        public CipherFactory(ICipherAlgorithmInfo algorithmInfo, byte[] plainTextKey)
        {
            // Cloned so later changes to the caller's array cannot alter the key this factory
            // uses.
            _key = (byte[])plainTextKey.Clone();
            _algorithmInfo = algorithmInfo;
        }

        public CipherFactory(ICipherAlgorithmInfo algorithmInfo, AsymmetricCipherKeyPair asymmetricKeyPair)
        {
            _asymmetricKeyPair = asymmetricKeyPair;
            _algorithmInfo = algorithmInfo;
        }

        /// <summary>
        /// After CreateCipher(true) in an IV mode, this holds the generated IV, which must be kept
        /// with the ciphertext. For decryption it must be set before the parameters are first
        /// built, because cached parameters are reused afterwards.
        /// </summary>
        public byte[] InitializationVector { get; set; }

        /// <summary>Creates a new instance of an <see cref="IBufferedCipher"/> class given the encrypt flag.</summary>
        /// <param name="encrypt">The encrypt flag.</param>
        /// <returns>An <see cref="IBufferedCipher"/> class.</returns>
        public IBufferedCipher CreateCipher(bool encrypt)
        {
            // The cipher and its parameters are cached, so later calls return the same object;
            // each encryption that needs an IV gets a fresh one.
            IBufferedCipher cipher = GetBufferedCipher();
            // Null only for cipher name None, meaning no encryption; callers must handle that
            // case.
            if (cipher == null)
            {
                return null;
            }

            // Init resets the shared cached cipher, so a cipher handed out by an earlier call is
            // reinitialized too.
            cipher.Init(encrypt, GetCipherParameters(encrypt));

            return cipher;
        }

        public IAsymmetricBlockCipher CreateAsymmetricBlockCipher(bool encrypt)
        {
            IAsymmetricBlockCipher cipher = GetAsymmetricBlockCipher();
            IAsymmetricBlockCipher encodedCipher = GetAsymmetricCipherEncoding(cipher);
            // The OAEP wrapper, not the raw engine, is initialized, so padding is applied on
            // encrypt and checked on decrypt.
            encodedCipher.Init(encrypt, GetAsymmetricCipherParameters(encrypt));

            return encodedCipher;
        }

        private ICipherParameters GetAsymmetricCipherParameters(bool encrypt)
        {
            AsymmetricKeyParameter parameters = null;
            if (encrypt)
            {
                // RSA encrypts with the public key and decrypts with the private key.
                parameters = _asymmetricKeyPair.Public;
            }
            else
            {
                parameters = _asymmetricKeyPair.Private;
            }
            return parameters;
        }

        private IAsymmetricBlockCipher GetAsymmetricBlockCipher()
        {
            IAsymmetricBlockCipher cipher = null;
            if (_algorithmInfo == null)
            {
                throw new ArgumentNullException("_algorithmInfo");
            }

            if (_asymmetricKeyPair == null)
            {
                throw new ArgumentNullException("_asymmetricKeyPair");
            }

            // RSA is the only asymmetric name accepted; the blinded engine randomizes each
            // private-key operation.
            if (_algorithmInfo.Name == CipherName.RSA)
            {
                cipher = new RsaBlindedEngine();
            }
            else
            {
                throw new ArgumentException("Cipher " + _algorithmInfo.Name + " not recognised.");
            }
            return cipher;
        }

        private IAsymmetricBlockCipher GetAsymmetricCipherEncoding(IAsymmetricBlockCipher cipher)
        {
            IAsymmetricBlockCipher encodedCipher = null;
            switch (_algorithmInfo.Hash)
            {
                case CipherDigest.None:
                    // With no digest configured, OAEP still applies, using the library's default
                    // digest; both sides must use the same Hash setting to decrypt.
                    encodedCipher = new OaepEncoding(cipher);
                    break;
                case CipherDigest.SH1:
                    encodedCipher = new OaepEncoding(cipher, new Org.BouncyCastle.Crypto.Digests.Sha1Digest());
                    break;
                case CipherDigest.SH224:
                    encodedCipher = new OaepEncoding(cipher, new Org.BouncyCastle.Crypto.Digests.Sha224Digest());
                    break;
                case CipherDigest.SH256:
                    encodedCipher = new OaepEncoding(cipher, new Org.BouncyCastle.Crypto.Digests.Sha256Digest());
                    break;
                default:
                    throw new ArgumentException("Cipher " + _algorithmInfo.Name + " digest is not recognised.");
            }
            return encodedCipher;
        }

        /// <summary>Gets the cipher parameters for the given encrypt flag.</summary>
        /// <param name="encrypt">The encrypt flag.</param>
        /// <returns>The <see cref="ICipherParameters"/>.</returns>
        [SuppressMessage("Microsoft.Security", "CA5351:BrokenCryptographicAlgorithms", MessageId = "Org.BouncyCastle.Crypto.Engines.RC4Engine", Justification = "RC4 is supported for backwards compatibility.")]
        [SuppressMessage("Microsoft.Security", "CA5354:SHA1CannotBeUsed", Justification = "Exception thrown since SHA 1 is unsupported.")]
        private ICipherParameters GetCipherParameters(bool encrypt)
        {
            // Reuse the cached parameters unless this is an encryption with an IV. Example: after
            // an AES/CBC encrypt, a second encrypt builds a new IV, while a decrypt gets the
            // cached parameters, IV included.
            if (_parameters != null && !(encrypt && _parameters is ParametersWithIV))
            {
                return _parameters;
            }

            // Without a mode there is no IV, so a bare key is enough; this covers RC4 and plain
            // block use.
            if (_algorithmInfo.Mode == CipherMode.None || !_algorithmInfo.NeedsInitializationVector)
            {
                if (_key == null)
                {
                    // A factory built from a key pair has no symmetric key, so no parameters are
                    // produced.
                    return null;
                }

                _parameters = new KeyParameter(_key);
                return _parameters;
            }

            // Encryption -> Generate an initialization vector.
            if (encrypt)
            {
                // The IV is one cipher block long, e.g. 16 bytes for AES. _bufferedCipher is
                // already set because CreateCipher calls GetBufferedCipher first.
                InitializationVector = new byte[_bufferedCipher.GetBlockSize()];

                var random = new SecureRandom();
                // SecureRandom fills the IV so each encryption starts from an unpredictable value.
                random.NextBytes(InitializationVector);
            }

            // When decrypting, the IV comes from the property as the caller set it.
            _parameters = new ParametersWithIV(new KeyParameter(_key), InitializationVector);

            return _parameters;
        }

        /// <summary>Gets the buffered cipher.</summary>
        /// <returns>The <see cref="IBufferedCipher" />.</returns>
        [SuppressMessage("Microsoft.Security", "CA5351:BrokenCryptographicAlgorithms", MessageId = "Org.BouncyCastle.Crypto.Engines.RC4Engine", Justification = "RC4 is supported for backwards compatibility.")]
        [SuppressMessage("Microsoft.Security", "CA5354:SHA1CannotBeUsed", Justification = "Exception thrown since SHA 1 is unsupported.")]
        [SuppressMessage("Microsoft.Security", "CA5356:SetAntiForgeryTokenReturnsAFalseValue", Justification = "IBlockCipher.SetAntiForgeryToken is what is being referenced.")]
        private IBufferedCipher GetBufferedCipher()
        {
            // Built once per factory; the algorithm info is fixed, so the same cipher serves every
            // later call.
            if (_bufferedCipher != null)
            {
                return _bufferedCipher;
            }

            if (_algorithmInfo == null)
            {
                throw new ArgumentNullException("_algorithmInfo");
            }

            // At most one of these two is set by the name switch, and neither for None.
            IBlockCipher underlyingCipher = null;
            IStreamCipher underlyingStreamCipher = null;

            switch (_algorithmInfo.Name)
            {
                case CipherName.AES:
                    underlyingCipher = new AesEngine();
                    break;
                case CipherName.Blowfish:
                    underlyingCipher = new BlowfishEngine();
                    break;
                case CipherName.DESEDE:
                    underlyingCipher = new DesEdeEngine();
                    break;
                case CipherName.Twofish:
                    underlyingCipher = new TwofishEngine();
                    break;
                case CipherName.IDEA:
                    underlyingCipher = new IdeaEngine();
                    break;
                case CipherName.RC4:
                    underlyingStreamCipher = new RC4Engine();
                    break;
                case CipherName.None:
                    break;
                default:
                    throw new ArgumentException("Cipher " + _algorithmInfo.Name + " not recognised.");
            }

            // We're using a stream cipher (mode and padding must be 'None').
            if (underlyingStreamCipher != null)
            {
                // RC4 is a stream cipher and cannot take a block mode or padding.
                if (_algorithmInfo.Mode != CipherMode.None || _algorithmInfo.Padding != CipherPadding.None)
                {
                    throw new ArgumentException("Stream cipher " + _algorithmInfo.Name + " must have mode and padding == 'None'");
                }

                // Returned without caching, so each CreateCipher call gets a new stream cipher.
                return new BufferedStreamCipher(underlyingStreamCipher);
            }

            switch (_algorithmInfo.Mode)
            {
                case CipherMode.CBC:
                    // CBC chains each block into the next, which is why it takes an IV and works
                    // only on whole blocks.
                    underlyingCipher = new CbcBlockCipher(underlyingCipher);
                    break;
                case CipherMode.SIC:
                    // Counter mode needs at least a 16-byte block. AES and Twofish pass, while the
                    // 8-byte Blowfish, DESEDE and IDEA are refused here, as in CipherAlgorithmInfo
                    // validation.
                    if (underlyingCipher == null || underlyingCipher.GetBlockSize() < 16)
                    {
                        throw new ArgumentException("Warning: SIC-Mode can become a twotime-pad if the blocksize of the cipher is too small. Use a cipher with a block size of at least 128 bits (e.g. AES)");
                    }

                    underlyingCipher = new SicBlockCipher(underlyingCipher);
                    break;
                // With no mode the raw engine is left as is, and it encrypts each block on its
                // own.
                case CipherMode.None:
                    break;
                default:
                    throw new ArgumentException("Cipher mode " + _algorithmInfo.Mode + " not recognised.");
            }

            IBlockCipherPadding padding = null;
            switch (_algorithmInfo.Padding)
            {
                case CipherPadding.PKCS7:
                    // PKCS7 pads every message, adding a full block when the length is already a
                    // multiple of the block size.
                    padding = new Pkcs7Padding();
                    break;
                case CipherPadding.None:
                    break;
                default:
                    throw new ArgumentException("Cipher padding " + _algorithmInfo.Padding + " not recognised.");
            }

            if (underlyingCipher == null && _algorithmInfo.Name != CipherName.None)
            {
                throw new ArgumentException("Unknown algorithm name/mode/padding: " + _algorithmInfo);
            }

            if (underlyingCipher == null)
            {
                // Only cipher name None reaches here without an engine, and it means no cipher.
                return null;
            }

            // With padding, the moded engine is wrapped in a PaddedBufferedBlockCipher. Otherwise
            // a BufferedBlockCipher passes data through, which suits SIC since it handles any
            // length.
            _bufferedCipher = padding != null ? (IBufferedCipher)new PaddedBufferedBlockCipher(underlyingCipher, padding) : new BufferedBlockCipher(underlyingCipher);

            return _bufferedCipher;
        }
    }
}
