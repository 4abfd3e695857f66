/*
 * Thin layer over ServiceController that reads a service's status and starts or stops it only when
 * it is not already heading to that state. The wait variants also wait for the target status. They
 * log each attempt and swallow any error, a timeout included, after logging it, so callers must
 * check the status themselves afterwards. A status lookup that fails, for example for an unknown
 * service name, reports Stopped.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using System;
using System.ServiceProcess;

namespace Garvovex.Installer.Utility.Services
{
    public class ServicesHelper : IServicesHelper
    {
        public ServiceControllerStatus GetServiceControllerStatus(string serviceName)
        {
            try
            {
                ServiceController serviceController = new ServiceController(serviceName);
                return serviceController.Status;
            }
            catch
            {
                return ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Nothing is done when the service is Running or StartPending; any other state,
        /// StopPending included, goes to Start, which can throw.
        /// </summary>
        public void StartService(string serviceName)
        {
            var service = new ServiceController(serviceName);
            if ((service.Status.Equals(ServiceControllerStatus.Running)) ||
                (service.Status.Equals(ServiceControllerStatus.StartPending)))
                return;
            service.Start();
        }

        public void StartServiceAndWait(string serviceName, int timeInSeconds)
        {
            Logger.AppendToLog("Starting Service: " + serviceName + ".");
            try
            {
                // A separate controller is used for the wait; WaitForStatus refreshes its status,
                // so it sees the change made through StartService's own controller.
                var service = new ServiceController(serviceName);

                StartService(serviceName);
                // On timeout WaitForStatus throws System.ServiceProcess.TimeoutException, which
                // the catch below logs and discards.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeInSeconds));
            }
            catch (Exception e)
            {
                Logger.AppendToLog(string.Format(
                    "Error when trying to start Service: {0} in {1} s. Details: {2}.", serviceName, timeInSeconds,
                    e.Message));
            }
        }


        public void StopService(string serviceName)
        {
            var service = new ServiceController(serviceName);

            // Stop is requested from any state other than Stopped or StopPending, so a service
            // already stopping is only waited on.
            if ((!service.Status.Equals(ServiceControllerStatus.Stopped)) &&
                (!service.Status.Equals(ServiceControllerStatus.StopPending)))
            {
                service.Stop();
            }
        }

        public void StopServiceAndWait(string serviceName, int timeInSeconds)
        {
            Logger.AppendToLog("Stopping Service: " + serviceName + ".");
            try
            {
                StopService(serviceName);
                var service = new ServiceController(serviceName);
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeInSeconds));
            }
            catch (Exception e)
            {
                Logger.AppendToLog(string.Format(
                    "Error when trying to stop Service: {0} in {1} s. Details: {2}.", serviceName, timeInSeconds, e.Message));
            }
        }

        public ServiceController[] GetServices()
        {
            return ServiceController.GetServices();
        }
    }
}
