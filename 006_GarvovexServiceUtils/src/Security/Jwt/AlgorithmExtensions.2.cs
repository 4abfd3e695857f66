/*
 * Maps JWS algorithm names to the jose-jwt JwsAlgorithm enum and builds Microsoft.IdentityModel
 * signing keys from a key string. The three family checks all go through JwsAlgorithm, so a name
 * it does not recognise maps to none and every check returns false. SecurityKey picks the key type
 * by family: HS keys come from the ASCII bytes of the key and RS keys from RsaHelper reading the
 * text. ES keys and unknown names throw.
 */
using System;
using System.IO;
using Jose;
using Microsoft.IdentityModel.Tokens;
using Garvovex.ServiceUtils.Security.Cryptography;
using System.Text;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public static class AlgorithmExtensions
    {
        public static bool IsHsAlgorithm(this string alg)
        {
            var jwsAlg = JwsAlgorithm(alg);

            if (jwsAlg == Jose.JwsAlgorithm.HS256 ||
                jwsAlg == Jose.JwsAlgorithm.HS384 ||
                jwsAlg == Jose.JwsAlgorithm.HS512)
            {
                return true;
            }

            return false;
        }

        public static bool IsRsAlgorithm(this string alg)
        {
            var jwsAlg = JwsAlgorithm(alg);

            if (jwsAlg == Jose.JwsAlgorithm.RS256 ||
                jwsAlg == Jose.JwsAlgorithm.RS384 ||
                jwsAlg == Jose.JwsAlgorithm.RS512)
            {
                return true;
            }

            return false;
        }

        public static bool IsEsAlgorithm(this string alg)
        {
            var jwsAlg = JwsAlgorithm(alg);

            if (jwsAlg == Jose.JwsAlgorithm.ES256 ||
                jwsAlg == Jose.JwsAlgorithm.ES384 ||
                jwsAlg == Jose.JwsAlgorithm.ES512)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "hs256" maps to none and is rejected later by
        /// SecurityKey.
        /// </summary>
        public static JwsAlgorithm JwsAlgorithm(this string alg)
        {
            if (alg != null)
            {
                switch (alg)
                {
                    case "HS256":
                        return Jose.JwsAlgorithm.HS256;
                    case "HS384":
                        return Jose.JwsAlgorithm.HS384;
                    case "HS512":
                        return Jose.JwsAlgorithm.HS512;
                    case "RS256":
                        return Jose.JwsAlgorithm.RS256;
                    case "RS384":
                        return Jose.JwsAlgorithm.RS384;
                    case "RS512":
                        return Jose.JwsAlgorithm.RS512;
                    case "ES256":
                        return Jose.JwsAlgorithm.ES256;
                    case "ES384":
                        return Jose.JwsAlgorithm.ES384;
                    case "ES512":
                        // Because ES512 throws here instead of mapping, any family check or
                        // SecurityKey call with "ES512" throws NotImplementedException before the
                        // ES branch is reached.
                        throw new NotImplementedException("ES512 is not implemented");
                }
            }

            // Null and unrecognised names end here, which makes IsHsAlgorithm, IsRsAlgorithm and
            // IsEsAlgorithm all return false.
            return Jose.JwsAlgorithm.none;
        }

        /// <summary>
        /// Make a signing key of the key for selected algorithm
        /// Explicitly allows using of RS key as HS certs
        /// </summary>
        public static SecurityKey SecurityKey(this string alg, string key)
        {
            // With alg "HS256" and key "secret", the key is the six ASCII bytes of that text;
            // under ASCII encoding, characters outside ASCII become '?' bytes.
            if (alg.IsHsAlgorithm())
            {
                return new SymmetricSecurityKey(Encoding.ASCII.GetBytes(key));
            }
            else if (alg.IsRsAlgorithm())
            {
                // The key text is trimmed first, so leading and trailing whitespace or newlines
                // are not passed to RsaHelper.
                return new RsaSecurityKey(RsaHelper.GetRsaPublicKey(new StringReader(key.Trim())));
            }
            else if (alg.IsEsAlgorithm())
            {
                // This would be ECDsa,
                // which requires a seperate proof implementation
                throw new NotImplementedException("ES algorithm");
            }
            else
            {
                // Reached for none, which covers null and unknown names; a null alg gives the
                // message "Unrecognized algorithm: " with nothing after it.
                throw new ArgumentException("Unrecognized algorithm: " + alg);
            }
        }
    }
}
