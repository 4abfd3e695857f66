/*
 * Holds a JSON Web Key Set parsed from raw JSON and returns the key whose kid equals the kid in a
 * token's header. SetKeys skips reparsing when the string is unchanged. Both methods lock the same
 * object, so a lookup sees one whole set. Before SetKeys receives non-empty text, GetKey returns
 * null.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public class JwksSecurityKeyProvider : ISecurityKeyProvider
    {
        /// <summary>
        /// A random per-process value replaces a missing key id, so a token without a kid never
        /// matches a key without one.
        /// </summary>
        private static readonly string NotSame = Guid.NewGuid().ToString();

        private readonly object _keysLock = new object();

        private JsonWebKeySet _keySet;

        private string _keySetRaw;

        public SecurityKey GetKey(string token)
        {
            var jwt = new JwtSecurityToken(token);
            var kid = jwt.Header?.Kid;

            lock (_keysLock)
            {
                return _keySet?.Keys.FirstOrDefault(k => (k?.Kid ?? NotSame) == kid);
            }
        }

        public void SetKeys(string keys)
        {
            if (string.IsNullOrEmpty(keys))
            {
                return;
            }
            lock (_keysLock)
            {
                //check whether the keys have changed
                if (keys.Equals(_keySetRaw)) return;
                _keySet = new JsonWebKeySet(keys);
                _keySetRaw = keys;
            }
        }
    }
}
