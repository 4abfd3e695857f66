/*
 * Settings for issuing a JWT: algorithm, audience, issuer, signing key, expiration and extra
 * claims. Code that holds IJwtConfiguration sees them read-only, while the class setters let
 * configuration binding fill them in.
 */
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;

namespace Garvovex.ServiceUtils.Configuration;

public interface IJwtConfiguration
{
    string Alg { get; }
    string Audience { get; }
    IEnumerable<ClaimConfiguration> Claims { get; }
    int Expiration { get; }
    string Issuer { get; }
    string SigningKey { get; }
}

public class JwtConfiguration : IJwtConfiguration
{
    public JwtConfiguration()
    {
    }

    public string Alg { get; set; }

    public string Audience { get; set; }

    public IEnumerable<ClaimConfiguration> Claims { get; set; }

    public int Expiration { get; set; }

    public string Issuer { get; set; }

    public string SigningKey { get; set; }
}
