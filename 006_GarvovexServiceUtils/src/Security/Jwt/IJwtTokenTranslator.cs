using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Security.Jwt
{
    /// <summary>
    /// Payload entries become the token's claims. CreateToken adds no lifetime, so any expiry must
    /// be supplied in the payload.
    /// </summary>
    public interface IJwtTokenTranslator
    {
        /// <summary>
        /// This creates a new (w/o lifetime validation) token from the given payload and sets its type to "JWT" (default).
        /// </summary>
        /// <param name="payload">Token payload name-value pairs.</param>
        /// <returns>Base64 JWT token.</returns>
        string CreateToken(IDictionary<string, object> payload, IDictionary<string, object> extraHeaders = null);
        
        /// <summary>
        /// Gets payload for the given JWT token
        /// </summary>
        /// <param name="token">Base64 JWT token.</param>
        /// <returns>Name-value pairs</returns>
        IDictionary<string, object> GetPayload(string token);
    }
}
