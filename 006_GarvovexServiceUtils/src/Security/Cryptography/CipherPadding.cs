/*
 * Padding choices with fixed int values: None (0) or PKCS7 (1).
 */
namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public enum CipherPadding : int
    {
        None = 0,
        PKCS7 = 1,
    }
}
