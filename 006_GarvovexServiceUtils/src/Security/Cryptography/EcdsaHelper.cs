/*
 * Turns PEM text into an ECDsa instance. The public-key reader accepts a certificate, from which
 * it takes the public key, or any PEM key that ImportFromPem understands. The private-key reader
 * requires a private key block before it imports.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Jose;

namespace Garvovex.ServiceUtils.Security.Cryptography;

/// <summary>
/// Reads ECDSA keys for the ES algorithms from PEM text: a public key, a private key or a certificate.
/// </summary>
public static class EcdsaHelper
{
    public static ECDsa GetEcdsaPublicKey(TextReader reader, JwsAlgorithm algorithm)
    {
        string pem = reader.ReadToEnd();
        if (pem.Contains("-----BEGIN CERTIFICATE-----"))
        {
            using X509Certificate2 certificate = X509Certificate2.CreateFromPem(pem);
            // GetECDsaPublicKey returns a separate key object, so disposing the certificate at the
            // end of the block leaves the returned key usable.
            return certificate.GetECDsaPublicKey() ?? throw new CryptographicException("The certificate holds no ECDSA key.");
        }

        ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        return ecdsa;
    }

    public static ECDsa GetEcdsaPrivateKey(TextReader reader, JwsAlgorithm algorithm)
    {
        string pem = reader.ReadToEnd();
        // The suffix test matches "PRIVATE KEY-----", "EC PRIVATE KEY-----" and "ENCRYPTED PRIVATE
        // KEY-----"; an encrypted key is still refused by ImportFromPem because no password is
        // given.
        if (!pem.Contains("PRIVATE KEY-----"))
        {
            throw new CryptographicException("No private key found in the PEM text.");
        }

        ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        return ecdsa;
    }
}
