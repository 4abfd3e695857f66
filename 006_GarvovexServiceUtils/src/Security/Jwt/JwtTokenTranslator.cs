using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jose;
using Garvovex.ServiceUtils.Security.Cryptography;

namespace Garvovex.ServiceUtils.Security.Jwt;
/// <summary>
/// Encodes and decodes JWTs with Jose, using one algorithm and one key for the lifetime of the
/// instance.
/// </summary>
public class JwtTokenTranslator : IJwtTokenTranslator
{
    private readonly string _alg;
    private readonly string _key;

    public JwtTokenTranslator()
    {
        _alg = "none";
    }

    public JwtTokenTranslator(string alg, string key)
    {
        // A blank key forces "none" whatever alg says. A key that is present is trimmed.
        _alg = string.IsNullOrWhiteSpace(key) ? "none" : alg;
        _key = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
    }

    /// <summary>
    ///     Gets key for decoding based on algorithm
    /// </summary>
    public static object GetDecodeKey(string alg, string key)
    {
        object decodeKey = null;
        // mac hashing requires encoding with decodeKey
        if (alg.IsHsAlgorithm())
        {
            // An HMAC key is the ASCII bytes of the string, so characters outside ASCII become
            // '?'.
            decodeKey = Encoding.ASCII.GetBytes(key);
        }
        // rsa signatures require public key for verification
        else if (alg.IsRsAlgorithm())
        {
            // For RS and ES algorithms the key is PEM text.
            decodeKey = RsaHelper.GetRsaPublicKey(new StringReader(key));
        }
        else if (alg.IsEsAlgorithm())
        {
            decodeKey = EcdsaHelper.GetEcdsaPublicKey(new StringReader(key), alg.JwsAlgorithm());
        }

        // Returns null for any algorithm outside the HS, RS and ES families.
        return decodeKey;
    }

    /// <summary>
    ///     Encodes payload into JWT compact serialization format based on the algorithm passed
    /// </summary>
    public string CreateToken(IDictionary<string, object> payload, IDictionary<string, object> extraHeaders = null)
    {
        object key = null;

        // HS256 algorithms works with key in byte[] format
        if (_alg.IsHsAlgorithm())
        {
            key = Encoding.ASCII.GetBytes(_key);
        }
        // RsaSHA256 algorithm works with key in RSAParameters format
        else if (_alg.IsRsAlgorithm())
        {
            key = RsaHelper.GetRsaPrivateKey(new StringReader(_key));
        }
        else if (_alg.IsEsAlgorithm())
        {
            key = EcdsaHelper.GetEcdsaPrivateKey(new StringReader(_key), _alg.JwsAlgorithm());
        }

        // When no key could be resolved, the token is encoded with "none" instead of _alg.
        return JWT.Encode(payload, key, key == null ? JwsAlgorithm.none : _alg.JwsAlgorithm(), extraHeaders);
    }

    /// <summary>
    ///     Returns payload of the given JWT token assuming the token is valid and was signed with the provided key
    /// </summary>
    public IDictionary<string, object> GetPayload(string token)
    {
        if (_alg.JwsAlgorithm() != JwsAlgorithm.none)
        {
            // The signature is checked with the shared secret or the public key derived from _key.
            return JWT.Decode<Dictionary<string, object>>(token: token, key: GetDecodeKey(_alg, _key), settings: null);
        }

        // Unsigned tokens are decoded with a null key.
        return JWT.Decode<Dictionary<string, object>>(token: token, key: null, settings: null);
    }
}
