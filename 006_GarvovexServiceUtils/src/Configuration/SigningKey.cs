using Microsoft.IdentityModel.Tokens;

namespace Garvovex.ServiceUtils.Configuration
{
    /// <summary>
    /// This class is used to store JWT signing key configuration
    /// </summary>
    public class SigningKey
    {
        /// <summary>   
        /// Gets or sets key algorithm name. Right now only RSA and ECDSA algorithms are supported. 
        /// Full name is either "RS512/ES512", "RS384/ES384" or "RS256/ES256".
        /// </summary>
        public string Alg { get; set; }

        /// <summary>   
        /// Gets or sets key's base-64 encoded string.
        /// </summary>
        public string Key { get; set; }
    }
}
