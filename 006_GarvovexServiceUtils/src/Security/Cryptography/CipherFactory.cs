/*
 * Builds initialized BouncyCastle cipher objects from an ICipherAlgorithmInfo plus either a
 * symmetric key or an RSA key pair. CreateCipher assembles engine, mode wrapper and padding in
 * GetBufferedCipher, then gets key parameters from GetCipherParameters. In IV modes, encryption
 * generates a random IV that the caller reads from InitializationVector and must supply back
 * before decrypting. CreateAsymmetricBlockCipher wraps an RSA engine in OAEP encoding, initialized
 * with the public key to encrypt or the private key to decrypt. The built cipher and its
 * parameters are kept in fields between calls.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Digests;

namespace Garvovex.ServiceUtils.Security.Cryptography;
public class CipherFactory
{
    private readonly byte[] _key;
    private readonly ICipherAlgorithmInfo _algorithmInfo;
    private readonly AsymmetricCipherKeyPair _asymmetricKeyPair;
    /// <summary>
    /// Cached key parameters: a plain KeyParameter is reused across calls, while one carrying an IV
    /// is rebuilt each time.
    /// </summary>
    private ICipherParameters _parameters;
    private IBufferedCipher _bufferedCipher;

    public CipherFactory(ICipherAlgorithmInfo algorithmInfo, byte[] plainTextKey)
    {
        // Cloning means later changes to the caller's array do not affect this factory.
        _key = (byte[])plainTextKey.Clone();
        _algorithmInfo = algorithmInfo;
    }

    public CipherFactory(ICipherAlgorithmInfo algorithmInfo, AsymmetricCipherKeyPair asymmetricKeyPair)
    {
        _asymmetricKeyPair = asymmetricKeyPair;
        _algorithmInfo = algorithmInfo;
    }

    /// <summary>
    /// CreateCipher(true) writes this in IV modes. For decryption the caller sets it to the IV used
    /// at encryption before calling CreateCipher(false).
    /// </summary>
    public byte[] InitializationVector { get; set; }

    public IBufferedCipher CreateCipher(bool encrypt)
    {
        // Clearing the cache makes GetBufferedCipher build a new cipher object, so each returned
        // cipher starts from fresh state.
        _bufferedCipher = null;
        var cipher = GetBufferedCipher();
        // GetBufferedCipher returns null only for the None cipher name, which means no cipher is
        // applied.
        if (cipher == null)
        {
            return null;
        }

        // This must come after GetBufferedCipher, because GetCipherParameters reads the block size
        // from _bufferedCipher when it generates an IV.
        cipher.Init(encrypt, GetCipherParameters(encrypt));
        return cipher;
    }
    
    public IAsymmetricBlockCipher CreateAsymmetricBlockCipher(bool encrypt)
    {
        var cipher = GetAsymmetricBlockCipher();
        var encoded = GetAsymmetricCipherEncoding(cipher);
        encoded.Init(encrypt, GetAsymmetricCipherParameters(encrypt));
        return encoded;
    }

    private ICipherParameters GetAsymmetricCipherParameters(bool encrypt)
    {
        return encrypt ? _asymmetricKeyPair.Public : _asymmetricKeyPair.Private;
    }

    private IAsymmetricBlockCipher GetAsymmetricBlockCipher()
    {
        if (_algorithmInfo == null)
        {
            throw new ArgumentNullException(nameof(_algorithmInfo));
        }

        if (_asymmetricKeyPair == null)
        {
            throw new ArgumentNullException(nameof(_asymmetricKeyPair));
        }

        if (_algorithmInfo.Name == CipherName.RSA)
        {
            return new RsaBlindedEngine();
        }

        throw new ArgumentException("Cipher " + _algorithmInfo.Name + " not recognized.");
    }

    private IAsymmetricBlockCipher GetAsymmetricCipherEncoding(IAsymmetricBlockCipher cipher)
    {
        IAsymmetricBlockCipher encoded;

        // Digest None uses OaepEncoding's own default digest, while SH1, SH224 and SH256 pick
        // SHA-1, SHA-224 and SHA-256 explicitly.
        switch (_algorithmInfo.Hash)
        {
            case CipherDigest.None:
                encoded = new OaepEncoding(cipher);
                break;
            case CipherDigest.SH1:
                encoded = new OaepEncoding(cipher, new Sha1Digest());
                break;
            case CipherDigest.SH224:
                encoded = new OaepEncoding(cipher, new Sha224Digest());
                break;
            case CipherDigest.SH256:
                encoded = new OaepEncoding(cipher, new Sha256Digest());
                break;
            default:
                throw new ArgumentException("Cipher " + _algorithmInfo.Name + " digest is not recognized.");
        }

        return encoded;
    }

    private ICipherParameters GetCipherParameters(bool encrypt)
    {
        // Only cached parameters without an IV return early. IV parameters fall through, so
        // encryption gets a new IV and decryption picks up the current InitializationVector.
        if (_parameters != null && !(_parameters is ParametersWithIV))
        {
            return _parameters;
        }

        if (_algorithmInfo.Mode == CipherMode.None || !_algorithmInfo.NeedsInitializationVector)
        {
            if (_key == null)
            {
                return null;
            }

            _parameters = new KeyParameter(_key);
            return _parameters;
        }

        if (encrypt)
        {
            // The IV is as long as the cipher's block, for example 16 bytes for AES/SIC, and is
            // filled from SecureRandom.
            InitializationVector = new byte[_bufferedCipher.GetBlockSize()];
            new SecureRandom().NextBytes(InitializationVector);
        }

        _parameters = new ParametersWithIV(new KeyParameter(_key), InitializationVector);
        return _parameters;
    }

    private IBufferedCipher GetBufferedCipher()
    {
        if (_bufferedCipher != null)
        {
            return _bufferedCipher;
        }

        if (_algorithmInfo == null)
        {
            throw new ArgumentNullException(nameof(_algorithmInfo));
        }

        IBlockCipher blockCipher = null;
        IStreamCipher streamCipher = null;
        
        switch (_algorithmInfo.Name)
        {
            case CipherName.AES:
                blockCipher = new AesEngine();
                break;
            case CipherName.Blowfish:
                blockCipher = new BlowfishEngine();
                break;
            case CipherName.DESEDE:
                blockCipher = new DesEdeEngine();
                break;
            case CipherName.Twofish:
                blockCipher = new TwofishEngine();
                break;
            case CipherName.IDEA:
                blockCipher = new IdeaEngine();
                break;
            case CipherName.RC4:
                streamCipher = new RC4Engine();
                break;
            case CipherName.None:
                break;
            default:
                throw new ArgumentException("Cipher " + _algorithmInfo.Name + " not recognized.");
        }

        if (streamCipher != null)
        {
            if (_algorithmInfo.Mode != CipherMode.None || _algorithmInfo.Padding != CipherPadding.None)
            {
                throw new ArgumentException("Stream cipher " + _algorithmInfo.Name +
                                            " must have mode and padding == 'None'");
            }

            // The stream-cipher wrapper is returned without being stored in _bufferedCipher.
            return new BufferedStreamCipher(streamCipher);
        }

        switch (_algorithmInfo.Mode)
        {
            case CipherMode.CBC:
                blockCipher = new CbcBlockCipher(blockCipher);
                break;
            case CipherMode.SIC:
                // This mirrors CipherAlgorithmInfo's SIC rule, so ciphers with 8-byte blocks such
                // as Blowfish are refused, for the reason given in the message.
                if (blockCipher == null || blockCipher.GetBlockSize() < 16)
                {
                    throw new ArgumentException(
                                    "Warning: SIC-Mode can become a twotime-pad if the block size of the cipher " +
                                    "is too small. Use a cipher with a block size of at least 128 bits (e.g. AES)");
                }

                blockCipher = new SicBlockCipher(blockCipher);
                break;
            case CipherMode.None:
                break;
            default:
                throw new ArgumentException("Cipher mode " + _algorithmInfo.Mode + " not recognized.");
        }

        IBlockCipherPadding padding = null;
        switch (_algorithmInfo.Padding)
        {
            case CipherPadding.None:
                break;
            case CipherPadding.PKCS7:
                padding = new Pkcs7Padding();
                break;
            default:
                throw new ArgumentException("Cipher padding " + _algorithmInfo.Padding + " not recognized.");
        }

        if (blockCipher == null && _algorithmInfo.Name != CipherName.None)
        {
            throw new ArgumentException("Unknown algorithm name/mode/padding: " + _algorithmInfo?.ToString());
        }

        if (blockCipher == null)
        {
            return null;
        }

        // AES/CBC/PKCS7, for example, becomes PaddedBufferedBlockCipher(CbcBlockCipher(AesEngine),
        // Pkcs7Padding).
        _bufferedCipher = padding != null
                              ? new PaddedBufferedBlockCipher(blockCipher, padding)
                              : new BufferedBlockCipher(blockCipher);

        return _bufferedCipher;
    }
}
