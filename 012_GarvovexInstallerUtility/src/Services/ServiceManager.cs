/*
 * Stops and starts Windows services by name through an IServicesHelper, calling a callback once
 * per success. Both batch methods first drop names the helper does not list, try every remaining
 * service in order, and return true only when all succeeded, so an empty or wholly unknown list
 * yields true. Stopping looks up each process id through WMI first, asks the helper to stop and
 * wait, and if the process outlives a one-minute wait kills its direct children and then the
 * process itself. Messages go to the static Logger, which must already be set.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;

namespace Garvovex.Installer.Utility.Services
{
    public class ServiceManager : IServiceManager
    {
        private readonly IServicesHelper _servicesHelper;

        public ServiceManager(IServicesHelper servicesHelper)
        {
            _servicesHelper = servicesHelper ?? throw new ArgumentNullException("servicesHelper");
        }

        public bool StopServices(List<string> services, Action reportAction, int timeoutInSeconds)
        {
            // A name repeated in the list survives filtering and makes ToDictionary throw.
            var existingServices = MapExistingServicesAndProcessIds(FilterServicesOnExistence(services));

            // ToList forces the Where to run, so every service gets a stop attempt even after an
            // earlier one fails.
            var stopped = existingServices.Keys.Where(service =>
            {
                var result = StopService(service, existingServices[service], timeoutInSeconds);
                if (result)
                {
                    reportAction();
                    return true;
                }

                return false;
            }).ToList();

            return stopped.Count == existingServices.Count;
        }

        public bool StartServices(List<string> services, Action reportAction)
        {
            var existingServices = FilterServicesOnExistence(services);

            var started = existingServices.Where(service =>
            {
                var result = StartService(service);
                if (result)
                {
                    reportAction();
                    return true;
                }

                return false;
            }).ToList();

            return started.Count == existingServices.Count;
        }

        /// <summary>
        /// Only Running counts here, whereas ServiceIsRunning treats any state but Stopped, such as
        /// StopPending, as running.
        /// </summary>
        public bool ServiceIsStarted(string serviceName)
        {
            var status = _servicesHelper.GetServiceControllerStatus(serviceName);
            return status == ServiceControllerStatus.Running;
        }

        private bool StopService(string serviceName, int processId, int timeoutInSeconds)
        {
            Debug.Print("Entered ServiceManager: StopService");
            Debug.Print("Stop service: " + serviceName);

            // The process check runs only once the service reports Stopped, and can block up to a
            // minute.
            if (!ServiceIsRunning(_servicesHelper, serviceName) && !ProcessIsAlive(processId)) return true;

            try
            {
                _servicesHelper.StopServiceAndWait(serviceName, timeoutInSeconds);

                if (!ProcessIsAlive(processId))
                {
                    Logger.AppendToLog(serviceName + " was stopped");
                    return true;
                }
                return KillProcess(processId);
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Exception when trying to stop service: " + serviceName + ": " + ex.Message);
                // Id 0 means no process was recorded, so the failed stop counts as done; -1
                // reaches KillProcess, which finds no such process and returns true.
                if (processId == 0)
                {
                    Logger.AppendToLog("No process running");
                    return true;
                }
                Logger.AppendToLog(string.Format("Trying to kill process for: {0} with id: {1}...", serviceName,
                    processId));
                return KillProcess(processId);
            }
        }

        /// <summary>
        /// True when the process ends up gone: not found, exited within the wait, vanished mid-way,
        /// or killed after its children. False leaves the main process running when a child could
        /// not be killed or another error occurs.
        /// </summary>
        private static bool KillProcess(int processId)
        {
            Process process = null;
            try
            {
                process = Process.GetProcesses()
                    .FirstOrDefault(x => x.Id == processId);

                if (process == null) return true;

                Logger.AppendToLog("Found process: " + process.ProcessName + ", checking status");
                if (!ProcessIsAlive(process))
                {
                    Logger.AppendToLog("Process is not running");
                    return true;
                }

                Logger.AppendToLog("Killing sub-processes");
                var allSubProcessesKilled = KillSubProcesses(process);
                if (!allSubProcessesKilled) return false;

                Logger.AppendToLog("Killed sub-processes, trying to kill main process...");
                process.Kill();
                Logger.AppendToLog("Process was killed");
                return true;
            }
            catch (InvalidOperationException ex)
            {
                Logger.AppendToLog("InvalidOperationException when trying to kill a non running process: " + ex.Message);
                return true;
            }
            catch (Exception ex)
            {
                if (process != null)
                {
                    Logger.AppendToLog("Error! Exception when trying to kill process " + process.ProcessName + ": " +
                                       ex.Message);
                }
                else
                {
                    Logger.AppendToLog("Error! Exception when trying to kill process that is null: " + ex.Message);
                }
                return false;
            }
        }

        private static bool ServiceIsRunning(IServicesHelper servicesHelper, string serviceName)
        {
            var status = servicesHelper.GetServiceControllerStatus(serviceName);

            return status != ServiceControllerStatus.Stopped;
        }


        private static bool ProcessIsAlive(Process process)
        {
            // Alive means still running after up to 60 seconds; the wait returns as soon as the
            // process exits.
            return process.WaitForExit(60000) == false;
        }


        private static bool ProcessIsAlive(int processId)
        {
            if (processId == 0) return false;

            var process = Process.GetProcesses()
                .FirstOrDefault(x => x.Id == processId);

            // A missing process gives null, and null == false is false, so an unknown id such as
            // -1 counts as not alive.
            return process?.WaitForExit(60000) == false;
        }


        /// <summary>
        /// Only direct children are queried, by parent id; a child that already exited is not
        /// counted as an error.
        /// </summary>
        private static bool KillSubProcesses(Process process)
        {
            var errorCount = 0;
            var searcher = new ManagementObjectSearcher(
                "Select * From Win32_Process Where ParentProcessID='" + process.Id + "'");
            var moc = searcher.Get();
            foreach (var mo in moc)
            {
                try
                {
                    var childProcessId = Convert.ToInt32(mo["ProcessID"]);
                    Logger.AppendToLog("Closing sub-process " + mo["ExecutablePath"] + " with ID " +
                                              childProcessId);
                    Process childProcess = Process.GetProcessById(childProcessId);
                    childProcess.Kill();
                }
                catch (InvalidOperationException ex)
                {
                    Logger.AppendToLog(
                        "InvalidOperationException when trying to kill a non running process: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Logger.AppendToLog("Error! Exception when trying to kill sub-process: " + ex.Message);
                    errorCount++;
                }
            }

            return errorCount == 0;
        }

        /// <summary>
        /// Takes the first matching Win32_Service row; Convert.ToInt32 turns a null ProcessId into
        /// 0, and -1 means no row matched.
        /// </summary>
        private static int GetProcessId(string serviceName)
        {
            Debug.Print("Entered ServiceManager: GetProcessId");
            var serviceSearcher = new ManagementObjectSearcher
                ("Select Name, ProcessId From Win32_Service WHERE Name='" + EscapeWqlString(serviceName) + "'");

            var results = serviceSearcher.Get();
            foreach (var o in results)
            {
                var managementObject = (ManagementObject) o;

                var processId = managementObject["ProcessId"];
                var name = managementObject["Name"];
                if (processId != null)
                {
                    Logger.AppendToLog($"Process {processId}: {name}");
                }
                return Convert.ToInt32(processId);
            }

            Logger.AppendToLog("Could not find process with name: " + serviceName + ".");
            return -1;
        }

        private static string EscapeWqlString(string value)
        {
            // Backslashes are doubled before quotes are escaped, so a'b becomes a\'b without its
            // new backslash being doubled; null stays null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Exact, case-sensitive ServiceName match, keeping input order and repeats.
        /// </summary>
        private List<string> FilterServicesOnExistence(IEnumerable<string> serviceList)
        {
            var allExistingServices = _servicesHelper.GetServices();


            var existingServices =
                from serviceName in serviceList
                where
                    allExistingServices.Any(controller => controller.ServiceName.Equals(serviceName))
                select serviceName;

            return existingServices.ToList();
        }

        private Dictionary<string, int> MapExistingServicesAndProcessIds(List<string> existingServices)
        {
            // Every id is captured here, before the first stop begins.
            return existingServices.ToDictionary(x => x, GetProcessId);
        }


        private bool StartService(string serviceName)
        {
            // Success is judged by ServiceIsRunning, so a service still in StartPending counts as
            // started.
            _servicesHelper.StartServiceAndWait(serviceName, 60);
            return ServiceIsRunning(_servicesHelper, serviceName);
        }

        public bool ServicesAreStopped(List<string> services)
        {
            return _servicesHelper.ServicesAreStopped(services);
        }
    }
}
