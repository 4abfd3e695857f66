using System;
using Microsoft.AspNetCore.Authentication;

namespace Garvovex.ServiceUtils.Authentication
{

    /// <summary>
    /// Setups Identity Header for authentication.
    /// </summary>
    public class IdentityHeaderOptions : AuthenticationSchemeOptions
    {
        /// <summary>
        /// Name of the authentication scheme that handled by the authentication handler.
        /// </summary>
        public static readonly string AuthenticationScheme = "X-Identity-Header";

        /// <summary>
        /// Supports various types of identity:
        /// Name (default), Email, DNS.
        /// </summary>
        public string ClaimType { get; set; }

        /// <summary>
        /// This should be the header that apps expect to contain
        /// user identity (x-garvovex-xrfkey etc.).
        /// </summary>
        public string HeaderName { get; set; }

        /// <summary>
        /// The handler calls this when it initializes for a request. A blank value therefore fails
        /// requests that use the scheme, not application startup.
        /// </summary>
        public override void Validate()
        {
            // ClaimType is checked first, so when both values are blank only its message is
            // reported.
            if (string.IsNullOrWhiteSpace(ClaimType))
            {
                throw new InvalidOperationException($"{nameof(ClaimType)} was not specified");
            }

            if (string.IsNullOrWhiteSpace(HeaderName))
            {
                throw new InvalidOperationException($"{nameof(HeaderName)} was not specified");
            }
        }
    }
}
