/*
 * Validates a server certificate by pinning its chain to a trusted root returned by a provider,
 * which is asked per request URL. The callback overloads that have no request pass an empty
 * string. Every public overload converts its arguments to X509Certificate2 and IX509ChainWrapper
 * and calls the private Validate. That method rejects a missing certificate or a name mismatch. On
 * chain errors it rebuilds the chain with the pinned root available and revocation checks off. It
 * then accepts only a small set of chain statuses, and only when the chain's last element has the
 * pinned root's thumbprint.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Garvovex.ServiceUtils.Logging;

namespace Garvovex.ServiceUtils.Security.Certificates
{
    public class PinnedCertificateValidator : ICertificateValidator
    {
        private readonly Func<string, X509Certificate> _trustedRootCertificateProvider;
        private readonly ILogger _logger;

        public PinnedCertificateValidator(Func<string, X509Certificate> trustedRootCertificateProvider)
        {
            _trustedRootCertificateProvider = trustedRootCertificateProvider;
            _logger = LoggingProvider.CreateLogger<PinnedCertificateValidator>();
        }

        public PinnedCertificateValidator(ICertificateProvider trustedRootCertificateProvider)
            : this(trustedRootCertificateProvider.GetCertificate)
        {
        }

        /// <summary>
        /// The full request URI string is the key passed to the root provider.
        /// </summary>
        public bool Validate(HttpRequestMessage message, X509Certificate2 cert, IX509ChainWrapper chain, SslPolicyErrors errors) => Validate(message.RequestUri.ToString(), cert, chain, errors); 

        public bool Validate(HttpRequestMessage message, X509Certificate cert, IX509ChainWrapper chain, SslPolicyErrors errors) => Validate(message.RequestUri.ToString(), new X509Certificate2(cert), chain, errors);

        /// <summary>
        /// With no request, the provider is called with string.Empty as the URL.
        /// </summary>
        public bool Validate(X509Certificate2 cert, X509Chain chain, SslPolicyErrors errors) => Validate(string.Empty, cert, new X509ChainWrapper(chain), errors);
        
        public bool Validate(X509Certificate cert, X509Chain chain, SslPolicyErrors errors) => Validate(new X509Certificate2(cert), chain, errors);

        private bool Validate(string url, X509Certificate2 cert, IX509ChainWrapper chain, SslPolicyErrors errors)
        {            
            if (!errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable) &&
                !errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            {
                // The cast throws InvalidCastException if the provider returns a certificate that
                // isn't an X509Certificate2.
                var trustedRootCertificate = (X509Certificate2)_trustedRootCertificateProvider(url);
                if (errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
                {
                    // Adding the pinned root to ExtraStore lets the chain reach it even when it
                    // isn't in the system store. Such a root is still reported as UntrustedRoot,
                    // which the check below allows.
                    chain.ChainPolicy.ExtraStore.Add(trustedRootCertificate);
                    // Revocation checking is turned off, so revocation statuses cannot block the
                    // rebuilt chain.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // Build's bool result is ignored; the outcome is judged by ChainStatus below.
                    chain.Build(cert);
                }

                // Accepted statuses are: none; UntrustedRoot alone; or UntrustedRoot first and
                // InvalidBasicConstraints second. The order counts, so the same two flags in
                // reverse order are rejected.
                if (chain.ChainStatus.Length == 0 ||
                   (chain.ChainStatus.Length == 1 && chain.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot) ||
                   (chain.ChainStatus.Length == 2 && chain.ChainStatus[0].Status == X509ChainStatusFlags.UntrustedRoot && chain.ChainStatus[1].Status == X509ChainStatusFlags.InvalidBasicConstraints))
                {
                    // ChainElements run from the leaf to the root, so the last element is the root
                    // the chain was built to.
                    var root = chain.ChainElements[chain.ChainElements.Length - 1];
                    // Thumbprints are compared as strings with ordinal equality.
                    if (root.Certificate.Thumbprint == trustedRootCertificate.Thumbprint)
                    {
                        return true;
                    }

                    _logger.LogError(
                        "Failed to validate server certificate for request: {request_uri}. The root certificate in the X509 chain did not match the trusted root certificate. Root thumbprint: {root_thumbprint}. Trusted root thumbprint: {trusted_root_thumbprint}",
                        url,
                        root.Certificate.Thumbprint,
                        trustedRootCertificate.Thumbprint);
                    return false;
                }
            }
            
            // Reached when the certificate is missing, its name mismatches, or the chain status
            // falls outside the accepted set.
            _logger.LogError(
                "Failed to validate server certificate for request: {request_uri}. SSL Policy Errors: {ssl_policy_errors}. X509 Chain Status: {x509_chain_status}",
                url,
                errors, chain.ChainStatus.Select(status => new {status.Status, status.StatusInformation}));

            return false;
        }                    
    }
}
