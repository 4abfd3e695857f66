using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary>
    /// Interface for the certificate provider with a remote server.
    /// </summary>
    public interface ICertificateProvider
    {
        /// <summary>
        /// Fetches the certificate served at the given URL.
        /// </summary>
        X509Certificate2 GetCertificate(string url);
    }
}
