using Garvovex.ServiceUtils.Configuration;
using System.Collections.Generic;

namespace GaltaRen.Sense
{
    /// <summary>
    /// Interface defining qRS configuration
    /// </summary>
    public interface IQrsConfiguration
    {
        /// <summary>
        /// QRS server address including the http(s):// scheme.
        /// </summary>
        string Url
        {
            // Callers build request addresses from this, so the scheme must be included.
            get;
            set;
        }

        /// <summary>
        /// Additional headers to be added to the qRS requests.
        /// </summary>
        IDictionary<string, string> Headers
        {
            // Applied to every request in addition to the client's own headers; null and empty are
            // both possible.
            get;
            set;
        }

        /// <summary>
        /// The client certificate to be used when making qRS calls.
        /// </summary>
        CertificateConfiguration ClientCertificate
        {
            // Used for certificate authentication against the repository; may be unset when JWT is
            // used.
            get;
            set;
        }

        /// <summary>
        /// The root certificate to be used when making qRS calls.
        /// </summary>
        CertificateConfiguration RootCertificate
        {
            // Used to validate the repository server's certificate chain.
            get;
            set;
        }

        /// <summary>
        /// The callback url to use when authenticating.
        /// </summary>
        string CallbackUrl
        {
            // Address the repository is told to call back to during authentication.
            get;
            set;
        }

        /// <summary>
        /// The json web token to be used when making qRS calls,
        /// </summary>
        JwtConfiguration Jwt
        {
            // Alternative credential to the client certificate for repository calls.
            get;
            set;
        }

        /// <summary>
        /// Retry configuration
        /// </summary>
        RetryPolicyConfiguration RetryPolicy
        {
            // Controls how failed repository calls are retried before giving up.
            get;
            set;
        }

        /// <summary>
        /// The request Timeout in seconds
        /// </summary>
        int TimeOutInSeconds
        {
            // Whole seconds; zero or negative values are not guarded against by this contract.
            get;
            set;
        }

        /// <summary>
        /// XrefKey
        /// </summary>
        string XrefValue { get; set; }
    }
}
