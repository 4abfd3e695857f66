/*
 * Cipher algorithm identifiers with fixed int values; None is 0, the enum default.
 */
namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public enum CipherName : int
    {
        None = 0,
        AES = 1,
        Twofish = 2,
        Blowfish = 3,
        DESEDE = 4,
        IDEA = 5,
        RC4 = 6,
        RSA = 7,
    }
}
