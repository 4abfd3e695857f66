/*
 * JWT settings: algorithm, audience, issuer, signing key, claim definitions and an integer
 * expiration whose unit the interface leaves open.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    public interface IJwtConfiguration
    {
        string Alg { get; set; }

        string Audience { get; set; }

        IEnumerable<ClaimConfiguration> Claims { get; set; }

        int Expiration { get; set; }

        string Issuer { get; set; }

        string SigningKey { get; set; }
    }
}
