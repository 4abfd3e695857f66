/*
 * A key bound to its algorithm description; it encrypts strings or bytes into bytes and decrypts
 * back to strings or bytes.
 */
using System.Security.Cryptography;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public interface ICryptoKey
    {
        ICipherAlgorithmInfo AlgorithmInfo { get; }

        byte[] Encrypt(string plaintext);
        byte[] EncryptFromBytes(byte[] plainBytes);
        string Decrypt(byte[] cipherBytes);
        byte[] DecryptToBytes(byte[] cipherBytes);
    }
}
