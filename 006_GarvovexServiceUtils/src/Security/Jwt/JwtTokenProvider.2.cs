/*
 * Produces a fresh JWT on every GetToken call. The constructor picks a signing or unsigned
 * translator once and captures it with the payload settings in a delegate. Each call of that
 * delegate builds a new payload with a new jti and the current time.
 */
using System;
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public class JwtTokenProvider : IJwtTokenProvider
    {
        private readonly Func<string> _tokenProvider;

        public JwtTokenProvider(string issuer, string audience, IDictionary<string, object> claims, string alg, string signingKey, int expiration) : this(issuer, audience, claims, null, alg, signingKey, expiration) { }

        public JwtTokenProvider(string issuer, string audience, IDictionary<string, object> claims, IDictionary<string, object> extraHeaders, string alg, string signingKey, int expiration)
        {
            IJwtTokenTranslator encoder;
            // A blank key or alg none yields an unsigned token.
            if (alg.JwsAlgorithm() != Jose.JwsAlgorithm.none && !string.IsNullOrWhiteSpace(signingKey))
            {
                encoder = new JwtTokenTranslator(alg, signingKey);
            }
            else
            {
                encoder = new JwtTokenTranslator();
            }
            // The claims and header dictionaries are captured by reference, so later changes by
            // the caller appear in later tokens.
            _tokenProvider = () => encoder.CreateToken(JwtTokenPayload.Create(issuer, audience, claims, expiration), extraHeaders);
        }

        public string GetToken()
        {
            return _tokenProvider();
        }
    }
}
