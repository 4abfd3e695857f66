/*
 * Enumerations naming cipher algorithms, block modes, paddings and digests. A read-only
 * description combines them with bit strength, block size, maximum confounder length and whether
 * an initialization vector is needed.
 */
using System.Security.Cryptography;

namespace Garvovex.ServiceUtils.Security.Cryptography
{
    /// <summary>
    /// Each enum here starts at None = 0, so a default-initialized field or unset value reads as
    /// None.
    /// </summary>
    public enum CipherDigest
    {
        None = 0,
        SH1,
        SH224,
        SH256
    }

    public enum CipherMode
    {
        None = 0,
        SIC,
        CBC
    }

    public enum CipherName
    {
        None = 0,
        AES,
        Twofish,
        Blowfish,
        DESEDE,
        IDEA,
        RC4,
        RSA,
    }

    public enum CipherPadding
    {
        None = 0,
        PKCS7
    }

    public interface ICipherAlgorithmInfo
    {
        CipherName Name { get; }
        CipherMode Mode { get; }
        CipherPadding Padding { get; }
        CipherDigest Hash { get; }
        int BitStrength { get; }
        int BlockSize { get; }
        int ConfounderMaxLength { get; }
        bool NeedsInitializationVector { get; }
    }
}
