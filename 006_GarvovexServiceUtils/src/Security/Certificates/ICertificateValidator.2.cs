/*
 * Certificate validation callbacks returning a bool verdict. Two overloads take an HTTP request
 * with a wrapped chain; the third takes a raw X509Chain in the shape of the SslStream callback.
 * Each receives the SslPolicyErrors.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    public interface ICertificateValidator
    {
        bool Validate(HttpRequestMessage message, X509Certificate2 cert, IX509ChainWrapper chain, System.Net.Security.SslPolicyErrors errors);
        bool Validate(HttpRequestMessage message, X509Certificate cert, IX509ChainWrapper chain, System.Net.Security.SslPolicyErrors errors);
        bool Validate(X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors errors);
    }
}
