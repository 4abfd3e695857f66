/*
 * Operations on Windows services through ServiceController: reading status, starting or stopping
 * with or without a wait in seconds, listing all services, and checking that a list is stopped.
 */
using System.Collections.Generic;
using System.ServiceProcess;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IServicesHelper
    {
        ServiceControllerStatus GetServiceControllerStatus(string serviceName);
        void StartService(string serviceName);
        void StartServiceAndWait(string serviceName, int timeInSeconds);
        void StopService(string serviceName);
        void StopServiceAndWait(string serviceName, int timeInSeconds);
        ServiceController[] GetServices();
        bool ServicesAreStopped(List<string> services);
    }
}
