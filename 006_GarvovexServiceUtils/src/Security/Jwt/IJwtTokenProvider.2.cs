/*
 * Supplies a JWT as a string, needing no arguments from the caller.
 */
namespace Garvovex.ServiceUtils.Security.Jwt
{
    public interface IJwtTokenProvider
    {
        string GetToken();
    }
}
