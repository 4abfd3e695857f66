/*
 * Holds a JSON Web Key Set received as raw JSON and returns the signing key whose key id matches a
 * token's header. Lookups and replacements share one lock, so a lookup never sees a half-updated
 * set.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public class JwksSecurityKeyProvider : ISecurityKeyProvider
    {
        private JsonWebKeySet _keySet;
        private string _keySetRaw;
        private readonly object _keysLock = new object();
        /// <summary>
        /// Random per-process value that no real kid will equal, so keys without a kid never match,
        /// even for a token without a kid.
        /// </summary>
        private static readonly string NotSame = System.Guid.NewGuid().ToString();

        public SecurityKey GetKey(string token)
        {
            // Parses the token without validating it; malformed text throws here.
            var jwtToken = new JwtSecurityToken(token);
            var kid = jwtToken.Header?.Kid;
            lock (_keysLock)
            {
                // Null when no keys have been set yet or no kid matches.
                return _keySet?.Keys.FirstOrDefault(k => (k?.Kid ?? NotSame) == kid);
            }
        }

        public void SetKeys(string keys)
        {
            if (string.IsNullOrEmpty(keys))
            {
                // Empty input is ignored, keeping the current set.
                return;
            }
            lock (_keysLock)
            {
                // Identical JSON skips reparsing; if parsing throws, both fields keep their old
                // values.
                if (keys.Equals(_keySetRaw))
                {
                    return;
                }
                _keySet = new JsonWebKeySet(keys);
                _keySetRaw = keys;
            }
        }
    }
}
