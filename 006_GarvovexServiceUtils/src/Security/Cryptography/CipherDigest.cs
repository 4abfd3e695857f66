/*
 * Digest choices for cipher settings, with fixed int values and None as 0.
 */
namespace Garvovex.ServiceUtils.Security.Cryptography
{
    public enum CipherDigest : int
    {
        None = 0,
        SH1 = 1,
        SH224 = 2,
        SH256 = 3,
    }
}
