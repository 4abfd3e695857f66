/*
 * Options for the identity-header scheme: which header to read and the type given to the resulting
 * identity. Validate throws InvalidOperationException when either value is null, empty or
 * whitespace.
 */
using System;
using Microsoft.AspNetCore.Authentication;

namespace Garvovex.ServiceUtils.Authentication
{
    public class IdentityHeaderOptions : AuthenticationSchemeOptions
    {
        public static readonly string AuthenticationScheme = "X-Identity-Header";

        public string ClaimType { get; set; }
        public string HeaderName { get; set; }

        public override void Validate()
        {
            if (string.IsNullOrWhiteSpace(ClaimType))
            {
                throw new InvalidOperationException("ClaimType was not specified");
            }

            if (string.IsNullOrWhiteSpace(HeaderName))
            {
                throw new InvalidOperationException("HeaderName was not specified");
            }
        }
    }
}
