/*
 * Starts, stops and queries Windows services by name through ServiceController.
 * GetServiceControllerStatus and ServicesAreStopped treat a service that cannot be queried as
 * stopped. The plain StartService and StopService let exceptions reach the caller. The AndWait
 * variants log any exception, including a wait timeout, and then return normally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Utility.Services
{
    public class ServicesHelper : IServicesHelper
    {
        public ServiceControllerStatus GetServiceControllerStatus(string serviceName)
        {
            try
            {
                var serviceController = new ServiceController(serviceName);
                return serviceController.Status;
            }
            catch
            {
                // If an exception occurs it means the service does not exist, so we'll assume it's a fresh machine installation and return stopped status
                return ServiceControllerStatus.Stopped;
            } 
        }

        public void StartService(string serviceName)
        {
            var service = new ServiceController(serviceName);
            // A running or start-pending service is left as it is; any other status leads to a
            // Start call.
            if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                return;

            service.Start();
        }

        public void StartServiceAndWait(string serviceName, int timeInSeconds)
        {
            Logger.AppendToLog("Starting Service: " + serviceName);
            try
            {
                // This controller is separate from the one StartService creates, but WaitForStatus
                // refreshes its status while polling, so it still sees the change. A timeout
                // throws, which the catch only logs, so the caller gets no signal whether Running
                // was reached.
                var service = new ServiceController(serviceName);
                StartService(serviceName);
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeInSeconds));
            }
            catch (Exception e)
            {
                Logger.AppendToLog($"Error! Exception when trying to start Service: {serviceName} in: {timeInSeconds} s: {e.Message}.");
            }
        }

        public void StopService(string serviceName)
        {
            // Debug.Print output exists only in debug builds; the Logger call is what reaches the
            // log otherwise.
            Debug.Print("Entered ServicesHelper: StopService");
            Logger.AppendToLog("Stopping Service: " + serviceName);
            var service = new ServiceController(serviceName);
            if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
            {
                service.Stop();
            }
        }

        public void StopServiceAndWait(string serviceName, int timeoutInSeconds)
        {
            Debug.Print("Entered ServicesHelper: StopServiceAndWait");
            Debug.Print("Stopping Service: " + serviceName);
            try
            {
                StopService(serviceName);
                var service = new ServiceController(serviceName);
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutInSeconds));
            }
            catch (Exception e)
            {
                Logger.AppendToLog($"Error! Exception when trying to stop Service: {serviceName} in: {timeoutInSeconds} s: {e.Message}.");
            }
        }

        public ServiceController[] GetServices()
        {
            return ServiceController.GetServices();
        }

        public bool ServicesAreStopped(List<string> services)
        {
            Logger.AppendToLog("Entered ServicesHelper: ServicesAreStopped");
            // TakeWhile stops at the first service that is not stopped, so the counts match only
            // when all services are stopped or cannot be queried. For example, with A stopped, B
            // running and C stopped, the list holds only A, 1 is not 3, and the result is false.
            // An empty list gives 0 equal to 0 and returns true.
            List<string> stoppedServices = services.TakeWhile(x =>
            { 
                try
                {
                    ServiceController serviceController = new ServiceController(x);
                    return serviceController.Status == ServiceControllerStatus.Stopped;

                }
                catch (Exception)
                {
                    // If an exception occurs it means the service does not exist in the system, which is acceptable
                    return true;
                }
            }).ToList();

            return stoppedServices.Count == services.Count;
        }
    }
}
