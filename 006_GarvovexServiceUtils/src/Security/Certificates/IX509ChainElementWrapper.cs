/*
 * Abstraction over one X.509 chain element: its certificate and its per-element status entries.
 */
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    public interface IX509ChainElementWrapper
    {
        X509Certificate2 Certificate { get; }

        X509ChainStatus[] ChainElementStatus { get; }
    }
}
