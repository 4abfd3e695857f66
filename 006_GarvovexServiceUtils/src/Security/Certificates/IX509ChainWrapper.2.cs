using System.Security.Cryptography.X509Certificates;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary> Provides an interface wrapper for <see cref="X509Chain"/>.
    /// </summary>
    public interface IX509ChainWrapper
    {
        /// <summary> Gets or sets the <see cref="X509ChainPolicy"/> property for a chain to establish whether to check for 
        /// certificate revocation during chain verification, establish the verification time, build additional 
        /// stores, and verify the key usage and application policies of chains. 
        /// </summary>
        X509ChainPolicy ChainPolicy { get; }

        /// <summary> Gets an array of <see cref="X509ChainStatus"/> objects that provide information about all the chain status. 
        /// </summary>
        X509ChainStatus[] ChainStatus { get; }

        /// <summary>
        /// One wrapper for each element of the built chain, in the same order as the wrapped chain.
        /// </summary>
        IX509ChainElementWrapper[] ChainElements { get; }

        /// <summary> Builds an <see cref="X509Chain"/> object using an <see cref="X509Certificate2"/> object.
        /// </summary>
        /// <param name="certificate"> An <see cref="X509Certificate2"/> object that is used to build the chain. 
        /// </param>
        void Build(X509Certificate2 certificate);
    }
}
