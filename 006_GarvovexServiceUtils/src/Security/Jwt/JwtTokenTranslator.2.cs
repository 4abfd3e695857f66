/*
 * Encodes and decodes JWTs through the jose-jwt JWT class, choosing the key form from the
 * algorithm family. HS algorithms use the ASCII bytes of the shared secret, while RS and ES
 * algorithms read the key text through RsaHelper and EcdsaHelper. Signing calls the private-key
 * readers, and GetPayload and GetDecodeKey call the public-key ones.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jose;
using System.IO;
using Garvovex.ServiceUtils.Security.Cryptography;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public class JwtTokenTranslator : IJwtTokenTranslator
    {
        private readonly string _alg;
        private readonly string _key;

        public JwtTokenTranslator()
        {
            // Unsigned translator: tokens are encoded with algorithm none and decoded without a
            // key.
            _alg = "none";
        }

        public JwtTokenTranslator(string alg, string key)
        {
            //If no key has been provided the algorithm will be treated as none.
            _alg = string.IsNullOrWhiteSpace(key) ? "none" : alg;
            // Trimmed so surrounding whitespace in a configured key does not change the secret or
            // key text.
            _key = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        }

        public string CreateToken(IDictionary<string, object> payload, IDictionary<string, object> extraHeaders = null)
        {
            object signingKey = null;
            if (_alg.IsHsAlgorithm())
            {
                // Encoding.ASCII turns any non-ASCII character into '?', so HS secrets should be
                // ASCII.
                signingKey = Encoding.ASCII.GetBytes(_key);
            }
            else if (_alg.IsRsAlgorithm())
            {
                signingKey = RsaHelper.GetRsaPrivateKey(new StringReader(_key));
            }
            else if (_alg.IsEsAlgorithm())
            {
                signingKey = EcdsaHelper.GetEcdsaPrivateKey(new StringReader(_key), _alg.JwsAlgorithm());
            }
            // If no key was resolved, e.g. for alg none or a name outside the three families, the
            // token is written unsigned.
            return JWT.Encode(payload, signingKey, signingKey == null ? JwsAlgorithm.none : _alg.JwsAlgorithm(), extraHeaders);
        }

        public IDictionary<string, object> GetPayload(string token)
        {
            if (_alg.JwsAlgorithm() != JwsAlgorithm.none)
            {
                // With a real algorithm the token is decoded against the matching verification
                // key, so its signature is checked.
                var key = GetDecodeKey(_alg, _key);
                return JWT.Decode<Dictionary<string, object>>(token, key);
            }
            // Without an algorithm, no key is supplied to the decoder.
            return JWT.Decode<Dictionary<string, object>>(token);
        }

        /// <summary>
        /// Public so callers can build a verification key from configuration. For HS it is the same
        /// shared secret, and it is null for algorithms outside the three families.
        /// </summary>
        public static object GetDecodeKey(string alg, string key)
        {
            object verifyKey = null;
            if (alg.IsHsAlgorithm())
            {
                verifyKey = Encoding.ASCII.GetBytes(key);
            }
            else if (alg.IsRsAlgorithm())
            {
                verifyKey = RsaHelper.GetRsaPublicKey(new StringReader(key));
            }
            else if (alg.IsEsAlgorithm())
            {
                verifyKey = EcdsaHelper.GetEcdsaPublicKey(new StringReader(key), alg.JwsAlgorithm());
            }
            return verifyKey;
        }

    }
}
