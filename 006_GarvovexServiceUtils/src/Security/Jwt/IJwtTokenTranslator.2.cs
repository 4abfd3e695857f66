/*
 * Builds a token string from a payload and optional extra headers, and reads the payload
 * dictionary back out of a token.
 */
using Microsoft.IdentityModel.Tokens;
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    public interface IJwtTokenTranslator
    {
        string CreateToken(IDictionary<string, object> payload, IDictionary<string, object> extraHeaders = null);

        IDictionary<string, object> GetPayload(string token);
    }
}
