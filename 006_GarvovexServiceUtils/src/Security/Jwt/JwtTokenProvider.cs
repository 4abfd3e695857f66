using System;
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Security.Jwt;
/// <summary>
/// Builds a new token on every GetToken call, so jti, iat and exp differ between calls.
/// </summary>
public class JwtTokenProvider : IJwtTokenProvider
{
    //Func<string> that returns JWT
    private readonly Func<string> _tokenProvider;

    //If it is a signed token 
    public JwtTokenProvider(string issuer, string audience, IDictionary<string, object> claims, string alg, string signingKey, int expiration)
        : this(issuer, audience, claims, null, alg, signingKey, expiration)
    { }

    //If it is a signed token with extra headers 
    public JwtTokenProvider(string issuer, string audience, IDictionary<string, object> claims, IDictionary<string, object> extraHeaders, string alg, string signingKey, int expiration)
    {
        IJwtTokenTranslator encoder;

        // alg can still be 'none' with signingKey e.g. for kids, so make sure alg is valid (algorithm in Jose)
        if (alg.JwsAlgorithm() != Jose.JwsAlgorithm.none && !string.IsNullOrWhiteSpace(signingKey))
        {
            encoder = new JwtTokenTranslator(alg, signingKey);
        }
        else
        {
            encoder = new JwtTokenTranslator();
        }

        // The lambda holds the claims and extraHeaders objects themselves, so changes made to them
        // later appear in later tokens.
        _tokenProvider = () => encoder.CreateToken(JwtTokenPayload.Create(issuer, audience, claims, expiration), extraHeaders);
    }

    public string GetToken() => _tokenProvider();
}
