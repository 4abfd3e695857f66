/*
 * Authorization settings: an on/off switch and a list of role names.
 */
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    public interface IAuthorizationConfiguration
    {
        bool Enable { get; set; }
        IEnumerable<string> Roles { get; set; }
    }
}
