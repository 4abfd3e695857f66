/*
 * Turns JWS algorithm names such as "HS256" into Jose.JwsAlgorithm values, sorts them into HMAC,
 * RSA and EC families, and builds a SecurityKey from key text for a given algorithm name. Each
 * family check goes through JwsAlgorithm, so a name it does not recognise becomes none and belongs
 * to no family. SecurityKey uses the family checks to choose its key type. It makes a symmetric
 * key from the key text's ASCII bytes or an RSA key read by RsaHelper, and it throws for EC or
 * unknown names.
 */
using Jose;
using Microsoft.IdentityModel.Tokens;
using Garvovex.ServiceUtils.Security.Cryptography;
using System;
using System.IO;
using System.Text;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public static class AlgorithmExtensions
    {
        public static bool IsHsAlgorithm(this string alg)
        {
            switch (alg.JwsAlgorithm())
            {
                case Jose.JwsAlgorithm.HS256:
                case Jose.JwsAlgorithm.HS384:
                case Jose.JwsAlgorithm.HS512:
                    return true;

                default:
                    return false;
            }
        }

        public static bool IsRsAlgorithm(this string alg)
        {
            switch (alg.JwsAlgorithm())
            {
                case Jose.JwsAlgorithm.RS256:
                case Jose.JwsAlgorithm.RS384:
                case Jose.JwsAlgorithm.RS512:
                    return true;

                default:
                    return false;
            }
        }

        public static bool IsEsAlgorithm(this string alg)
        {
            switch (alg.JwsAlgorithm())
            {
                case Jose.JwsAlgorithm.ES256:
                case Jose.JwsAlgorithm.ES384:
                case Jose.JwsAlgorithm.ES512:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "hs256", "" or null fall to default and give
        /// none. "ES512" throws rather than returning a value, so each family check and SecurityKey
        /// also throw for that name.
        /// </summary>
        public static JwsAlgorithm JwsAlgorithm(this string alg)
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
                    throw new NotImplementedException("ES512 is not implemented");

                default:
                    return Jose.JwsAlgorithm.none;
            }
        }

        /// <summary>
        /// The key string's meaning depends on the family: for HS it is the shared secret itself,
        /// for RS it is text handed to RsaHelper. An ES name throws NotImplementedException, and
        /// any other name, including null, throws ArgumentException.
        /// </summary>
        public static SecurityKey SecurityKey(this string alg, string key)
        {
            SecurityKey securityKey = null;
            if (alg.IsHsAlgorithm())
            {
                // Encoding.ASCII turns every non-ASCII character into '?', so two secrets that
                // differ only in such characters give the same key bytes.
                securityKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(key));
            }
            else if (alg.IsRsAlgorithm())
            {
                // Surrounding whitespace is trimmed first, so key text with leading or trailing
                // blank lines reaches RsaHelper without it.
                securityKey = new RsaSecurityKey(RsaHelper.GetRsaPublicKey(new StringReader(key.Trim())));
            }
            else if (alg.IsEsAlgorithm())
            {
                throw new NotImplementedException("ES algorithm");
            }
            else
            {
                throw new ArgumentException("Unrecognized algorithm: " + alg);
            }

            return securityKey;
        }
    }
}
