/*
 * Plain settable authorization settings exposed through IAuthorizationConfiguration: an on/off
 * flag, a sequence of role strings and a header name.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
	public class AuthorizationConfiguration : IAuthorizationConfiguration
	{
		public bool Enable { get; set; }
		public IEnumerable<string> Roles { get; set; }
		public string IdentityHeader { get; set; }
	}
}
