using System;
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Security.Jwt;
public static class JwtTokenPayload
{
    /// <summary>
    /// expiration is in seconds and is added to iat. For example, iat 1000 with expiration 3600
    /// gives exp 4600, and nbf equals iat.
    /// </summary>
    public static IDictionary<string, object> Create(string issuer, string audience, IDictionary<string, object> claims, int expiration, DateTime issuedAtUtc)
    {
        // Get unix time for when the token was issued
        long iat = new DateTimeOffset(issuedAtUtc).ToUnixTimeSeconds();

        // Create a payload with mandatory claims (none of these should be overwritten by custom claims)
        var payload = new Dictionary<string, object>
        {
            { "jti", Guid.NewGuid().ToString() },
            { "iat", iat },
            { "iss", issuer },
            { "aud", audience },
            { "nbf", iat },
            { "exp", iat + expiration }
        };

        // Add custom claims
        if (claims != null)
        {
            foreach (var claim in claims)
            {
                // Add throws ArgumentException on a duplicate key, so a custom claim named "exp"
                // or "iss" fails instead of replacing the standard one.
                payload.Add(claim.Key, claim.Value);
            }
        }

        return payload;
    }

    public static IDictionary<string, object> Create(string issuer, string audience, IDictionary<string, object> claims, int expiration) => Create(issuer, audience, claims, expiration, DateTime.UtcNow);
}
