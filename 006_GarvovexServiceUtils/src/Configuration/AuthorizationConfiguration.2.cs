/*
 * Bindable authorization settings, with an added identity header name that
 * SecurityConfigurationService reads.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    public class AuthorizationConfiguration : IAuthorizationConfiguration
    {
        public bool Enable { get ;set ; }
        public IEnumerable<string> Roles { get ;set ; }
        public string IdentityHeader { get; set; }
    }
}
