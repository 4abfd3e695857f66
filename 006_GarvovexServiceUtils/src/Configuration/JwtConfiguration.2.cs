/*
 * Settable holder implementing IJwtConfiguration: algorithm name, audience, issuer, signing key, a
 * list of claim settings and an integer expiration.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    public class JwtConfiguration : IJwtConfiguration
    {
        public string Alg { get; set; }
        public string Audience { get; set; }
        public IEnumerable<ClaimConfiguration> Claims { get; set; }
        public int Expiration { get; set; }
        public string Issuer { get; set; }
        public string SigningKey { get; set; }
    }
}
