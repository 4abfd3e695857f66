/*
 * An algorithm name paired with a key string, listed in
 * JwtAuthenticationConfiguration.IssuerSigningKeys.
 */
namespace Garvovex.ServiceUtils.Configuration
{
    public class SigningKey
    {
        public string Alg { get; set; }
        public string Key { get; set; }
    }
}
