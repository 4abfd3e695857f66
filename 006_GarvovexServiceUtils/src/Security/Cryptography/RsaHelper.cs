using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Cryptography;

/// <summary>
/// Reads RSA keys from PEM text: a public key, a private key (PKCS#1 or PKCS#8) or a certificate.
/// </summary>
public static class RsaHelper
{
    /// <summary>
    /// The public key of a PEM public key, private key or certificate.
    /// </summary>
    public static RSA GetRsaPublicKey(TextReader reader)
    {
        string pem = reader.ReadToEnd();
        if (pem.Contains("-----BEGIN CERTIFICATE-----"))
        {
            using X509Certificate2 certificate = X509Certificate2.CreateFromPem(pem);
            return certificate.GetRSAPublicKey() ?? throw new CryptographicException("The certificate holds no RSA key.");
        }

        RSA rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        return rsa;
    }

    public static RSA GetRsaPrivateKey(TextReader reader)
    {
        string pem = reader.ReadToEnd();
        if (!pem.Contains("PRIVATE KEY-----"))
        {
            throw new CryptographicException("No private key found in the PEM text.");
        }

        RSA rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        return rsa;
    }
}
