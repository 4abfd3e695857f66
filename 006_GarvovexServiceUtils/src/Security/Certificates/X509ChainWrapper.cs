/*
 * Adapts X509Chain to IX509ChainWrapper, forwarding the policy, status and Build calls to the
 * wrapped chain.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates;

public class X509ChainWrapper : IX509ChainWrapper
{
    private readonly X509Chain _chain;
    
    public X509ChainWrapper(X509Chain chain)
    {
        _chain = chain;
    }
    
    public X509ChainPolicy? ChainPolicy => _chain.ChainPolicy;
    public X509ChainStatus[] ChainStatus => _chain.ChainStatus;
    /// <summary>
    /// Builds new wrapper objects on each read, so elements from a later Build show up and each
    /// read returns a distinct array.
    /// </summary>
    public IX509ChainElementWrapper[] ChainElements => _chain.ChainElements
        .Cast<X509ChainElement>()
        .Select(e => (IX509ChainElementWrapper) new X509ChainElementWrapper(e))
        .ToArray();
    
    /// <summary>
    /// Build's boolean result is not returned; the outcome is read from ChainStatus and
    /// ChainElements.
    /// </summary>
    public void Build(X509Certificate2 certificate) => _chain.Build(certificate);
}
