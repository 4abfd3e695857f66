/*
 * Settings for JWT bearer authentication. When Enable is false, SecurityConfigurationService skips
 * JWT setup entirely. The Validate* flags, ValidIssuers and ValidAudiences are copied into
 * TokenValidationParameters there. JwksRefreshIntervalSeconds is nullable, so an absent value
 * stays distinct from zero.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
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
}
