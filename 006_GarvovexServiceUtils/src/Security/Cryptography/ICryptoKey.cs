namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>
    /// Interface describes an encryption key that can be used for encrypting
    /// strings or binary data of arbitrary size.
    /// </summary>
    public interface ICryptoKey
    {
        /// <summary>
        /// Returns the algorithm info that is used in this key instance.
        /// </summary>
        ICipherAlgorithmInfo AlgorithmInfo { get; }

        /// <summary>
        /// Encrypts a string.
        /// </summary>
        /// <param name="plaintext">The data to be encrypted.</param>
        /// <returns>
        /// The encrypted bytes.
        /// </returns>
        byte[] Encrypt(string plaintext);

        /// <summary>
        /// Encrypts binary serialized data.
        /// </summary>
        /// <param name="plainBytes">The data bytes to be encrypted.</param>
        /// <returns>
        /// The encrypted bytes.
        /// </returns>
        byte[] EncryptFromBytes(byte[] plainBytes);

        /// <summary>
        /// Decrypts bytes to a string
        /// </summary>
        /// <param name="cipherBytes">Ciphered byte array to be decrypted.</param>
        /// <returns>
        /// The string.
        /// </returns>
        string Decrypt(byte[] cipherBytes);

        /// <summary>
        /// Decrypts bytes as binary data with original length (length removes any padding)
        /// </summary>
        /// <param name="cipherBytes">The ciphered bytes to be decrypted.</param>
        /// <returns>
        /// The decrypted data.
        /// </returns>
        byte[] DecryptToBytes(byte[] cipherBytes);
    }
}
