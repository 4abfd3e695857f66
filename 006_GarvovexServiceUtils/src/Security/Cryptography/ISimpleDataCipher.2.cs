/*
 * Minimal byte-array cipher: encrypt and decrypt with no key or algorithm arguments.
 */
namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public interface ISimpleDataCipher
    {
        byte[] Encrypt(byte[] input);
        byte[] Decrypt(byte[] input);
    }
}
