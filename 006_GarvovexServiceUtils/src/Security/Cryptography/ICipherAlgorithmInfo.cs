/*
 * Read-only cipher description: the four enum choices plus bit strength, block size, confounder
 * limit and IV requirement.
 */
namespace Garvovex.ServiceUtils.Security.Cryptography
{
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
