/*
 * Extends the standard JWT handler so that signing keys come from an ISecurityKeyProvider looked
 * up per token, and failures get logged. ValidateToken delegates to the base and, on any
 * exception, logs the message as a warning and rethrows it unchanged, keeping the stack trace. The
 * base validation calls the ValidateSignature override, which installs the provider's key before
 * the base signature check runs.
 */
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

namespace Garvovex.ServiceUtils.Security.Jwt;
public class JwtSecurityTokenHandler : System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler
{
    private readonly ILogger<JwtSecurityTokenHandler> _logger;
    private readonly ISecurityKeyProvider _keyProvider;

    public JwtSecurityTokenHandler(ILogger<JwtSecurityTokenHandler> logger,
                                   ISecurityKeyProvider keyProvider)
    {
        _logger = logger;
        _keyProvider = keyProvider;
    }

    public override ClaimsPrincipal ValidateToken(string token,
                                                  TokenValidationParameters validationParameters,
                                                  out SecurityToken validatedToken)
    {
        try
        {
            return base.ValidateToken(token, validationParameters, out validatedToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Invalid token error: {message}", ex.Message);
            throw;
        }
    }

    protected override JwtSecurityToken ValidateSignature(string token, TokenValidationParameters validationParameters)
    {
        // Get signing key using our own security token key store.
        var securityKey = _keyProvider.GetKey(token);
        if (securityKey == null)
            _logger.LogWarning("No matching signing key found when validating token.'");

        // This overwrites IssuerSigningKey on the caller's parameters object even when the key is
        // null, replacing any key set there.
        validationParameters.IssuerSigningKey = securityKey;

        return base.ValidateSignature(token, validationParameters);
    }
}
