using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// Audience and Issuer map to the 'aud' and 'iss' payload properties. Expiration counts
    /// seconds, so 3600 gives a one-hour lifetime.
    /// </summary>
    public interface IJwtConfiguration
    {
        /// <summary>
        /// Gets or sets key algorithm name. Right now only RSA and ECDSA algorithms are supported. 
        /// Full name is either "RS512/ES512", "RS384/ES384" or "RS256/ES256".
        /// </summary>
        string Alg { get; set; }

        /// <summary>
        /// Gets or sets JWT audience. This is a value of 'aud' property 
        /// that must be set in JWT payload.
        /// </summary>
        string Audience { get; set; }

        /// <summary>
        /// Gets or sets one or multiple JWT claims in the following format:
        /// 'ClaimName ClaimValue'. 
        /// </summary>
        IEnumerable<ClaimConfiguration> Claims { get; set; }

        /// <summary>
        /// Gets or sets time in seconds to expire JWT in. 
        /// </summary>
        int Expiration { get; set; }

        /// <summary>
        /// Gets or sets JWT issuer. This is a value of 'iss' property 
        /// that must be set in JWT payload.
        /// </summary>
        string Issuer { get; set; }

        /// <summary>
        /// Gets or sets list of one or multiple base-64 encoded keys.
        /// </summary>
        string SigningKey { get; set; }

    }
}
