using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary> Provides an interface wrapper for <see cref="X509ChainElement"/>.
    /// </summary>
    public interface IX509ChainElementWrapper
    {
        /// <summary> Gets the <see cref="X509Certificate2"/> object in the chain element.
        /// </summary>
        X509Certificate2 Certificate { get; }

        /// <summary> Gets an array of <see cref="X509ChainStatus"/> objects that describe the
        /// certificate and any errors it might have.
        /// </summary>
        X509ChainStatus[] ChainElementStatus { get; }
    }
}
