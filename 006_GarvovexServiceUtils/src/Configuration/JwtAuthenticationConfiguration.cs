/*
 * Settings for checking incoming JWTs. It has an on/off switch, flags that turn issuer-key,
 * issuer, lifetime and audience checks on or off, and the accepted keys, issuers and audiences. It
 * also holds a JWKS URI with a refresh interval and retry settings.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration;

public class JwtAuthenticationConfiguration
{
    public bool Enable { get; set; }
    public bool ValidateIssuerSigningKey { get; set; }
    public IEnumerable<SigningKey> IssuerSigningKeys { get; set; }
    public bool ValidateIssuer { get; set; }
    public IEnumerable<string> ValidIssuers { get; set; }
    public bool ValidateLifetime { get; set; }
    public bool ValidateAudience { get; set; }
    public IEnumerable<string> ValidAudiences { get; set; }
    public string JwksUri { get; set; }
    public int? JwksRefreshIntervalSeconds { get; set; }
    public RetryPolicyConfiguration JwksRetryPolicy { get; set; }
}
