/*
 * Picks the security key matching a given token and accepts its set of keys as one string.
 */
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public interface ISecurityKeyProvider
    {
        SecurityKey GetKey(string token);

        void SetKeys(string keys);
    }
}
