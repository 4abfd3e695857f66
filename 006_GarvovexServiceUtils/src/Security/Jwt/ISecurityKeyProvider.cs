/*
 * Returns a SecurityKey for a given token; SetKeys loads the keys from one string.
 */
using Microsoft.IdentityModel.Tokens;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public interface ISecurityKeyProvider
    {
        SecurityKey GetKey(string token);

        void SetKeys(string keys);
    }
}
