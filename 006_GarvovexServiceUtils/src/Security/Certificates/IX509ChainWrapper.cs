/*
 * Mirrors the X509Chain members used in validation: policy, overall status, per-element wrappers
 * and Build for a certificate.
 */
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    public interface IX509ChainWrapper
    {
        X509ChainPolicy ChainPolicy { get; }

        X509ChainStatus[] ChainStatus { get; }

        IX509ChainElementWrapper[] ChainElements { get; }

        void Build(X509Certificate2 certificate);        
    }
}
