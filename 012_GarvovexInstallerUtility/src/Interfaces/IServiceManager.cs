/*
 * Stops and starts lists of Windows services, taking a reportAction callback, and checks whether
 * services are started or stopped.
 */
using System;
using System.Collections.Generic;

using Garvovex.Installer.Utility.Messaging;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IServiceManager
    {
        bool StopServices(List<string> services, Action reportAction, int timeoutInSeconds);
        bool StartServices(List<string> services, Action reportAction);
        bool ServiceIsStarted(string serviceName);
        bool ServicesAreStopped(List<string> services);
    }
}
