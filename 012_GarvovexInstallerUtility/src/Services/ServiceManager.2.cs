/*
 * Stops and starts Windows services by name, skipping names that are not installed and calling a
 * report callback once for each service that succeeds. Stopping first looks up each service's
 * process id through WMI, then asks the service to stop through IServicesHelper, and finally kills
 * the process, direct children first, if it has not exited. Both bulk methods return true only
 * when every installed service in the list reached the wanted state. Process checks wait up to a
 * minute each, so one stubborn service can take several minutes. Logging goes through the static
 * Logger, which must be set up first.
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
    public class ServiceManager : IServiceManager
    {
        /// <summary>
        /// All service status, start and stop calls go through this helper.
        /// </summary>
        private readonly IServicesHelper _servicesHelper;

        public ServiceManager(IServicesHelper servicesHelper)
        {
            _servicesHelper = servicesHelper;
        }

        public bool StopServices(List<string> services, Action reportAction)
        {
            // Process ids are read before any stop request; WMI reports 0 for a service with no
            // running process, and -1 here means the query found no service of that name.
            var existingServices = MapExistingServicesAndProcessIds(FilterServicesOnExistence(services));
            // Where runs StopService for each key as ToList enumerates it, and reportAction fires
            // once per service that ended stopped; the count comparison then tells whether all
            // did.
            var stoppedServices = existingServices.Keys.Where(service =>
            {
                var serviceStopped = StopService(service, existingServices[service]);
                if (serviceStopped)
                {
                    reportAction();
                    return true;
                }

                return false;
            }).ToList();
            return stoppedServices.Count == existingServices.Count;
        }

        public bool StartServices(List<string> services, Action reportAction)
        {
            // No process ids are needed here; success is judged only by the service status after
            // the start attempt.
            var stoppableServices = FilterServicesOnExistence(services);
            var startedServices = stoppableServices.Where(service =>
            {
                var serviceStopped = StartService(service);
                if (serviceStopped)
                {
                    reportAction();
                    return true;
                }

                return false;
            }).ToList();
            return startedServices.Count == stoppableServices.Count;
        }

        /// <summary>
        /// Only Running counts, so pending states give false; with ServicesHelper a failed lookup
        /// reads as Stopped and also gives false.
        /// </summary>
        public bool ServiceIsStarted(string serviceName)
        {
            ServiceControllerStatus controllerStatus = _servicesHelper.GetServiceControllerStatus(serviceName);
            return controllerStatus == ServiceControllerStatus.Running;
        }

        /// <summary>
        /// Returns true when the service is already down and its process gone. Otherwise it
        /// requests a stop, waiting up to 60 seconds, and kills the process if it is still alive
        /// after a further wait of up to 60 seconds. With ServicesHelper, stop errors and timeouts
        /// are logged and swallowed inside StopServiceAndWait, so control still reaches the process
        /// check.
        /// </summary>
        public bool StopService(string serviceName, int processId)
        {
            // ServiceIsRunning treats every status other than Stopped, pending ones included, as
            // running. A process id of 0 or -1 never counts as alive.
            if (!ServiceIsRunning(_servicesHelper, serviceName) &&
                !ProcessIsAlive(processId))
            {
                return true;
            }

            try
            {
                _servicesHelper.StopServiceAndWait(serviceName, 60);
                Logger.AppendToLog(serviceName + " was stopped");
                if (!ProcessIsAlive(processId))
                {
                    return true;
                }

                return KillProcess(processId);
            }
            catch
            {
                Logger.AppendToLog(serviceName + " could not be stopped, trying to kill process for " + serviceName);
                // Id 0 is what WMI gives for a service with no process, so there is nothing to
                // kill; -1 goes on to KillProcess, which finds no such process and returns true.
                if (processId == 0)
                {
                    Logger.AppendToLog("No process running");
                    return true;
                }
                Logger.AppendToLog(string.Format("Trying to kill process: {0}", processId));
                return KillProcess(processId);
            }
        }

        /// <summary>
        /// Reports success whenever the process ends up gone: not found, exited during the wait, or
        /// killed. False means a child could not be killed or Kill itself failed.
        /// </summary>
        private static bool KillProcess(int processId)
        {
            try
            {
                Process process = Process.GetProcesses().FirstOrDefault(x => x.Id == processId);
                if (process == null)
                {
                    return true;
                }

                Logger.AppendToLog("Found process, checking status");
                // This blocks up to 60 seconds waiting for a natural exit before deciding a kill
                // is needed.
                if (!ProcessIsAlive(process))
                {
                    Logger.AppendToLog("Process is not running");
                    return true;
                }

                Logger.AppendToLog("Killing sub processes");
                bool subProcessesKilled = KillSubProcesses(process);
                if (subProcessesKilled == false)
                {
                    return false;
                }
                Logger.AppendToLog("Killed subprocesses, trying to kill process");
                process.Kill();
                Logger.AppendToLog("Process was killed");
                return true;
            }
            catch (InvalidOperationException)
            {
                // Process throws InvalidOperationException once the process has exited, which is
                // taken to mean it is already gone.
                Logger.AppendToLog("Tried to kill a non running process");
                return true;
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Could not kill process for some reason: " + ex.Message);
                return false;
            }
        }

        private static bool ServiceIsRunning(IServicesHelper servicesHelper, string serviceName)
        {
           ServiceControllerStatus controllerStatus = servicesHelper.GetServiceControllerStatus(serviceName);
            return !(controllerStatus == ServiceControllerStatus.Stopped);
        }

        private static bool ProcessIsAlive(Process process)
        {
            // WaitForExit returns false on timeout, so true here means the process was still
            // running after 60 seconds.
            return !process.WaitForExit(60000);
        }

        private static bool ProcessIsAlive(int processId)
        {
            if (processId == 0) return false;
            Process process = Process.GetProcesses().FirstOrDefault(x => x.Id == processId);
            // With no process of that id the result is null, and null == false is false, so a
            // missing process reads as not alive.
            return process?.WaitForExit(60000) == false;
        }
        /// <summary>
        /// Finds direct children through WMI by parent process id and kills each of them;
        /// descendants further down are not searched. InvalidOperationException, which Kill raises
        /// for a child that has already exited, is skipped, and any other failure is logged and
        /// makes the result false.
        /// </summary>
        private static bool KillSubProcesses(Process process)
        {
            var exceptions = 0;
            var searcher = new System.Management.ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID='" + process.Id + "'");
            var processCollection = searcher.Get();
            foreach (System.Management.ManagementObject item in processCollection)
            {
                try
                {
                    var pid = Convert.ToInt32(item["ProcessID"]);
                    var filePath = item["ExecutablePath"];
                    Logger.AppendToLog("Closing sub-process " + filePath + " with ID " + pid);
                    Process childProcess = Process.GetProcessById(pid);
                    childProcess.Kill();
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    Logger.AppendToLog("Exception: " + ex.Message);
                    exceptions++;
                    continue;
                }
            }
            return exceptions == 0;
        }

        /// <summary>
        /// Asks WMI for the service's ProcessId by exact name, escaping backslashes and single
        /// quotes for the WQL string literal; a null name becomes empty, the first match wins, and
        /// -1 means no match.
        /// </summary>
        private static int GetProcessId(string serviceName)
        {
            string escapedServiceName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            System.Management.ManagementObjectSearcher query = new System.Management.ManagementObjectSearcher("Select Name, ProcessId From Win32_Service WHERE Name='" + escapedServiceName + "'");
            System.Management.ManagementObjectCollection processCollection = query.Get();
            foreach (System.Management.ManagementBaseObject managementObject in processCollection)
            {
                var processId = managementObject["ProcessId"];
                var name = managementObject["Name"];
                Logger.AppendToLog($"Id: {processId} Name: {name}");
                return Convert.ToInt32(processId);
            }
            return -1;
        }

        /// <summary>
        /// Keeps only names equal, ordinal and case-sensitive, to an installed service name, in
        /// input order and with duplicates kept.
        /// </summary>
        private List<string> FilterServicesOnExistence(IEnumerable<string> serviceList)
        {
            ServiceController[] allExistingServices = _servicesHelper.GetServices();

            IEnumerable<string> existingServices = serviceList.Where(serviceName =>
            allExistingServices.Any(controller => controller.ServiceName.Equals(serviceName)));

            return existingServices.ToList();
        }

        private Dictionary<string, int> MapExistingServicesAndProcessIds(List<string> filterServicesOnExistence)
        {
            // A name listed twice makes ToDictionary throw ArgumentException.
            return filterServicesOnExistence.ToDictionary(x => x, GetProcessId);
        }

        /// <summary>
        /// Success is any status other than Stopped, so a service still StartPending after the
        /// 60-second wait counts as started.
        /// </summary>
        private bool StartService(string serviceName)
        {
            _servicesHelper.StartServiceAndWait(serviceName, 60);
            return ServiceIsRunning(_servicesHelper, serviceName);
        }
    }
}
