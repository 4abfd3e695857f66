/*
 * Extends the library's JWT handler so signature checks use a key chosen per token by
 * ISecurityKeyProvider rather than a fixed key. The message of any validation failure is logged
 * before the exception is rethrown unchanged.
 */
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public class JwtSecurityTokenHandler : System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler
    {
        private readonly ILogger _logger;
        private readonly ISecurityKeyProvider _keyProvider;

        public JwtSecurityTokenHandler(ILogger<JwtSecurityTokenHandler> logger, ISecurityKeyProvider keyProvider)
        {
            _logger = logger;
            _keyProvider = keyProvider;
        }

        public override ClaimsPrincipal ValidateToken(string token, TokenValidationParameters validationParameters, out SecurityToken validatedToken)
        {
            try
            {
                return base.ValidateToken(token, validationParameters, out validatedToken);
            }
            catch (Exception e)
            {
                _logger.LogWarning("Invalid token error: {message}", e.Message);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        protected override JwtSecurityToken ValidateSignature(string token, TokenValidationParameters validationParameters)
        {
            // The key is chosen from the token itself before the base signature check runs.
            SecurityKey securityKey = _keyProvider.GetKey(token);
            if (securityKey == null)
            {
                _logger.LogWarning("No matching signing key found when validating token.'");
            }

            // Written into the caller's parameter object, which is changed in place and keeps this
            // key after the call. A null key is still passed on, leaving the outcome to the base
            // validation.
            validationParameters.IssuerSigningKey = securityKey;
            return base.ValidateSignature(token, validationParameters);
        }
    }
}
