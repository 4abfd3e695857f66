/*
 * Cipher mode choices with fixed int values; None is 0, the enum default.
 */
namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public enum CipherMode : int
    {
        None = 0,
        SIC = 1,
        CBC = 2,
    }
}
