using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary>
    /// Source of one X.509 certificate; the TLS setup uses it for both the server and root
    /// certificates.
    /// </summary>
    public interface ICertificateProvider
    {
        /// <summary>
        /// Gets a X509 certificate.
        /// </summary>
        /// <returns>
        /// X509 certificate.
        /// </returns>
        X509Certificate2 GetCertificate();
    }
}
