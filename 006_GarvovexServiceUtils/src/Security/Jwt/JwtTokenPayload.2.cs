/*
 * Builds the claim dictionary for a new JWT: a random jti, issued-at, not-before and expiry times
 * in Unix seconds, issuer and audience, plus any extra claims.
 */
using System;
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public static class JwtTokenPayload
    {
        public static IDictionary<string, object> Create(string issuer, string audience, IDictionary<string, object> claims, int expiration, DateTime issuedAtUtc)
        {
            // Example: issued at Unix second 1,000,000 with expiration 3600 gives iat and nbf
            // 1,000,000 and exp 1,003,600. DateTimeOffset reads a DateTime whose Kind is not Utc
            // as local time.
            var iat = new DateTimeOffset(issuedAtUtc).ToUnixTimeSeconds();
            var payload = new Dictionary<string, object> {
                { "jti", Guid.NewGuid().ToString() },
                { "iat", iat },
                { "iss", issuer },
                { "aud", audience },
                { "nbf", iat },
                { "exp", iat + expiration }
            };
            if (claims != null)
            {
                foreach (var claim in claims)
                {
                    // Add throws on a duplicate key, so extra claims cannot replace the standard
                    // ones.
                    payload.Add(claim.Key, claim.Value);
                }
            }
            return payload;
        }

        public static IDictionary<string, object> Create(string issuer, string audience, IDictionary<string, object> claims, int expiration)
        {
            return Create(issuer, audience, claims, expiration, DateTime.UtcNow);
        }
    }
}
