/*
 * Byte-array encryption and decryption, with no key or algorithm parameters.
 */
namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public interface ISimpleDataCipher
    {
        byte[] Encrypt(byte[] input);

        byte[] Decrypt(byte[] input);
    }
}
