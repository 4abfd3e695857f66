/*
 * Exposes an X509ChainElement's certificate and status array through IX509ChainElementWrapper, so
 * chain-checking code can work against the interface.
 */
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    public class X509ChainElementWrapper : IX509ChainElementWrapper
    {
        private readonly X509ChainElement _chainElement;

        public X509ChainElementWrapper(X509ChainElement chainElement) => _chainElement = chainElement;

        public X509Certificate2 Certificate => _chainElement.Certificate;

        public X509ChainStatus[] ChainElementStatus => _chainElement.ChainElementStatus;
    }
}
