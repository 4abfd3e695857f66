/*
 * Supplies a JWT as a string and takes no arguments.
 */
namespace Garvovex.ServiceUtils.Security.Jwt
{
    public interface IJwtTokenProvider
    {
        string GetToken();
    }
}
