/*
 * Minimal authorization contract: an on/off switch and a list of role names.
 */
using System;
using System.Collections.Generic;

namespace Garvovex.ServiceUtils.Configuration
{
    public interface IAuthorizationConfiguration
    {
        bool Enable{ get; set; }
        IEnumerable<String> Roles { get; set; }
    }
}
