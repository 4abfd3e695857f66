using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Jose;

namespace Garvovex.ServiceUtils.Security.Cryptography;

/// <summary>
/// Reads ECDSA keys from PEM text (a public key, a private key or a certificate). The curve must fit
/// the algorithm (ES256: P-256, ES384: P-384, ES512: P-521).
/// </summary>
public static class EcdsaHelper
{
    public static ECDsa GetEcdsaPublicKey(TextReader reader, JwsAlgorithm algorithm)
    {
        string pem = reader.ReadToEnd();
        if (pem.Contains("-----BEGIN CERTIFICATE-----"))
        {
            using X509Certificate2 certificate = X509Certificate2.CreateFromPem(pem);
            return CheckCurve(certificate.GetECDsaPublicKey() ?? throw new CryptographicException("The certificate holds no ECDSA key."), algorithm);
        }

        ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        return CheckCurve(ecdsa, algorithm);
    }

    public static ECDsa GetEcdsaPrivateKey(TextReader reader, JwsAlgorithm algorithm)
    {
        string pem = reader.ReadToEnd();
        if (!pem.Contains("PRIVATE KEY-----"))
        {
            throw new CryptographicException("No private key found in the PEM text.");
        }

        ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        return CheckCurve(ecdsa, algorithm);
    }

    private static ECDsa CheckCurve(ECDsa ecdsa, JwsAlgorithm algorithm)
    {
        int expected = algorithm switch
        {
            JwsAlgorithm.ES256 => 256,
            JwsAlgorithm.ES384 => 384,
            JwsAlgorithm.ES512 => 521,
            _ => throw new ArgumentException("Not an ECDSA algorithm: " + algorithm, nameof(algorithm))
        };
        if (ecdsa.KeySize != expected)
        {
            throw new CryptographicException($"A {ecdsa.KeySize} bit key does not fit {algorithm}.");
        }

        return ecdsa;
    }
}
