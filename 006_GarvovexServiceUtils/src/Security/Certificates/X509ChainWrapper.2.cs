/*
 * Passes an X509Chain's policy, status, elements and Build through IX509ChainWrapper. ChainPolicy
 * returns the chain's own policy object, so changes to it affect later Build calls.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    public class X509ChainWrapper : IX509ChainWrapper
    {
        private readonly X509Chain _chain;        

        public X509ChainWrapper(X509Chain chain) => _chain = chain;

        public X509ChainPolicy ChainPolicy => _chain.ChainPolicy;

        public X509ChainStatus[] ChainStatus => _chain.ChainStatus;

        /// <summary>
        /// Each read builds a new array of new wrappers in the chain's element order, leaf first.
        /// </summary>
        public IX509ChainElementWrapper[] ChainElements => _chain.ChainElements.Cast<X509ChainElement>().Select(e => new X509ChainElementWrapper(e)).ToArray();

        public void Build(X509Certificate2 certificate) => _chain.Build(certificate);
    }
}
