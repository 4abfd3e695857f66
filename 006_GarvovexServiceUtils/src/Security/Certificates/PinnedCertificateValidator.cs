using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    /// <summary>
    /// A certificate validator
    /// </summary>
    public class PinnedCertificateValidator : ICertificateValidator
    {
        private readonly ILogger _logger;
        /// <summary>
        /// The provider is called on every validation, so the pinned root can change without
        /// building a new validator.
        /// </summary>
        private readonly System.Func<X509Certificate> _trustedRootCertificateProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="PinnedCertificateValidator" /> class.
        /// </summary>
        /// <param name="trustedRootCertificateProvider">The provider of the trusted root certificate.</param>
        public PinnedCertificateValidator(System.Func<X509Certificate> trustedRootCertificateProvider)
        {
            _trustedRootCertificateProvider = trustedRootCertificateProvider;
            _logger = LoggingProvider.CreateLogger<PinnedCertificateValidator>();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PinnedCertificateValidator" /> class.
        /// </summary>
        /// <param name="trustedRootCertificateProvider">The provider of the trusted root certificate.</param>
        public PinnedCertificateValidator(ICertificateProvider trustedRootCertificateProvider) : this(trustedRootCertificateProvider.GetCertificate)
        {
        }

        /// <summary>
        /// Determines whether the specified HTTP request message is valid.
        /// </summary>
        /// <param name="message">The HTTP request message.</param>
        /// <param name="cert">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="errors">The errors.</param>
        /// <returns>
        ///   <c>true</c> if the specified message is valid; otherwise, <c>false</c>.
        /// </returns>
        public bool Validate(HttpRequestMessage message, X509Certificate2 cert, IX509ChainWrapper chain, SslPolicyErrors errors)
        {
            // The request URI is used only in log messages.
            return this.Validate(message.RequestUri.ToString(), cert, chain, errors);
        }

        /// <summary>
        /// Determines whether the specified HTTP request message is valid.
        /// </summary>
        /// <param name="message">The HTTP request message.</param>
        /// <param name="cert">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="errors">The errors.</param>
        /// <returns>
        ///   <c>true</c> if the specified message is valid; otherwise, <c>false</c>.
        /// </returns>
        public bool Validate(HttpRequestMessage message, X509Certificate cert, IX509ChainWrapper chain, SslPolicyErrors errors)
        {
            // The certificate is wrapped in an X509Certificate2 so it takes the shared validation
            // path.
            return this.Validate(message.RequestUri.ToString(), new X509Certificate2(cert), chain, errors);
        }

        /// <summary>
        /// Determines whether the specified certificate and chain are valid.
        /// </summary>
        /// <param name="cert">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="errors">The errors.</param>
        /// <returns>
        ///   <c>true</c> if the specified certificate is valid; otherwise, <c>false</c>.
        /// </returns>
        public bool Validate(X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors)
        {
            return this.Validate(string.Empty, cert, new X509ChainWrapper(chain), errors);
        }

        /// <summary>
        /// Determines whether the specified certificate and chain are valid.
        /// </summary>
        /// <param name="cert">The certificate.</param>
        /// <param name="chain">The chain.</param>
        /// <param name="errors">The errors.</param>
        /// <returns>
        ///   <c>true</c> if the specified certificate is valid; otherwise, <c>false</c>.
        /// </returns>
        public bool Validate(X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            return this.Validate(new X509Certificate2(cert), chain, errors);
        }

        private bool Validate(string url, X509Certificate2 cert, IX509ChainWrapper chain, SslPolicyErrors errors)
        {
            // A missing certificate or a host name mismatch is rejected before the pin is checked,
            // so a certificate from the pinned root still fails on the wrong host.
            if (!errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable) &&
                !errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                // The provider must return an X509Certificate2, or this cast throws.
                var trustedRootCertificate = (X509Certificate2)this._trustedRootCertificateProvider.Invoke();
               
                // The chain is rebuilt only when the platform reported chain errors. Adding the
                // pinned root to ExtraStore lets the build end at it even if it is not in the
                // system store.
                if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
                {
                    chain.ChainPolicy.ExtraStore.Add(trustedRootCertificate);
                    // Revocation is skipped so the rebuild does not add revocation status entries,
                    // which would fail the status check below.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.Build(cert);
                }

                // The statuses are checked by position. A chain is accepted with no status or with
                // UntrustedRoot alone.
                // Any other status or order falls through to the rejection below.
                if (chain.ChainStatus.Length == 0 ||
                    (chain.ChainStatus.Length == 1 && chain.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot))
                {
                    // The last chain element is the root. Matching its thumbprint to the pinned
                    // one accepts only that exact certificate, not any root with the same name.
                    var rootCertificate = chain.ChainElements[chain.ChainElements.Length - 1].Certificate;
                    if (rootCertificate.Thumbprint == trustedRootCertificate.Thumbprint)
                    {
                        return true;
                    }
                    else
                    {
                        _logger.LogError("Failed to validate server certificate for request: {request_uri}. The root certificate in the X509 chain did not match the trusted root certificate. Root thumbprint: {root_thumbprint}. Trusted root thumbprint: {trusted_root_thumbprint}", url, rootCertificate.Thumbprint, trustedRootCertificate.Thumbprint);
                        return false;
                    }
                }
            }

            // This is reached for every rejection except a thumbprint mismatch. Each chain status
            // is logged with its flag and text.
            _logger.LogError("Failed to validate server certificate for request: {request_uri}. SSL Policy Errors: {ssl_policy_errors}. X509 Chain Status: {x509_chain_status}", url, errors, chain.ChainStatus.Select(status => new
            {
                Status = status.Status,
                StatusInformation = status.StatusInformation
            }));
            return false;
        }
    }
}
