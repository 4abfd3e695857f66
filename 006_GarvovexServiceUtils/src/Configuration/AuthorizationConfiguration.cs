/*
 * Settings for authorization: an on/off switch, role names and a header name. The interface
 * exposes only the switch.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration;

public interface IAuthorizationConfiguration
{
	bool Enable { get; }
}

public class AuthorizationConfiguration : IAuthorizationConfiguration
{
	public bool Enable { get; set; }
	public IEnumerable<string> Roles { get; set; }
	public string IdentityHeader { get; set; }
}
