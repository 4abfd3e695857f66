using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary>
    /// The first two overloads receive the outgoing request and a chain wrapper, and differ only in
    /// certificate type.
    /// </summary>
    public interface ICertificateValidator
    {
        bool Validate(HttpRequestMessage message, X509Certificate2 cert, IX509ChainWrapper chain, SslPolicyErrors errors);

        bool Validate(HttpRequestMessage message, X509Certificate cert, IX509ChainWrapper chain, SslPolicyErrors errors);

        /// <summary>
        /// Has no request and takes the framework X509Chain directly rather than the wrapper.
        /// </summary>
        bool Validate(X509Certificate cert, X509Chain chain, SslPolicyErrors errors);
    }
    
    /// <summary>
    /// This enum class defines specific Garvovex certitificates. The certificate subject property
    /// value is used to find the right match.
    /// </summary>
    public enum GarvovexCertificate
    {
        /// <summary>
        /// A certificate that is used by the base gateway backend service cluster(s)
        /// </summary>
        GarvovexServiceCluster
    }
}
