/*
 * Runs a patch install or uninstall by coordinating injected managers for services, files,
 * registry, messages and the embedded payload. Install and Uninstall follow the same order: report
 * a step count to the UI, build a file operation manager from resolved folder paths, record which
 * services are running, stop them, dry-run every file action, apply or reverse the actions,
 * register or unregister the package, then restart the services that were running. A failure after
 * services are stopped rolls back the actions that reported they can be reverted and, when
 * services are to be started or a UI is shown, restarts services before returning the error.
 * Service run states are captured once per instance in a shared field and reused by every later
 * stop and start.
 */
using Garvovex.Installer.Actions.FileActions;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility.Command;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using Garvovex.Installer.Utility.VersionInfo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Garvovex.Installer.Domain
{
    public class Installer :  IInstaller
    {
        private readonly IServiceManager _serviceManager;
        private readonly IFileOperationManagerFactory _fileOperationManagerFactory;
        private readonly IRegistryManager _registryManager;
        private readonly IWindowsInstallerWrapper _windowsInstallerWrapper;
        private readonly ISystemDependencyManager _systemDependencyManager;
        private readonly IEmbeddedFileHelper _embeddedFileHelper;
        private readonly IMessageManager _messageManager;
        private readonly IPatchUninstaller _patchUninstaller;
        private readonly INetFrameworkHandler _netFrameworkHandler;
        private readonly IPatchInfoHelper _patchInfoHelper;
        private readonly IFileSystemManager _fileSystemManager;
        /// <summary>
        /// Services from the first manifest handled by this instance, each with Start set to
        /// whether it was running at that moment; filled once by EvaluateServiceRestoreStates, so a
        /// second Install or Uninstall on the same instance keeps this first list and its states.
        /// </summary>
        private List<ServiceEntity> _services;

        public Installer(IServiceManager serviceManager, IFileOperationManagerFactory fileOperationManagerFactory,
                         IRegistryManager registryManager, ISystemDependencyManager systemDependencyManager,
                         IEmbeddedFileHelper embeddedFileHelper, IWindowsInstallerWrapper windowsInstallerWrapper, 
                         IMessageManager messageManager, IPatchUninstaller patchUninstaller, INetFrameworkHandler netFrameworkHandler,
                         IPatchInfoHelper patchInfoHelper, IFileSystemManager fileSystemManager)
        {
            Logger.AppendToLog("Initializing Installer");
            _serviceManager = serviceManager;
            _fileOperationManagerFactory = fileOperationManagerFactory;
            _registryManager = registryManager;
            _systemDependencyManager = systemDependencyManager;
            _windowsInstallerWrapper = windowsInstallerWrapper;
            _embeddedFileHelper = embeddedFileHelper;
            _messageManager = messageManager;
            _patchUninstaller = patchUninstaller;
            _netFrameworkHandler = netFrameworkHandler;
            _patchInfoHelper = patchInfoHelper;
            _fileSystemManager = fileSystemManager;
        }

        /// <summary>
        /// Returns on the first failing stage, so later stages only run when every earlier one
        /// succeeded; serviceTimeoutInSeconds bounds both the normal stop and the fallback stop.
        /// </summary>
        public InstallationResult Install(InstallManifest installManifest, bool hasUi = false, bool startServices = false, bool uninstallOldPatch = false, int serviceTimeoutInSeconds = 60)
        {
            Logger.AppendToLog("Entered Installer: Install");
            var rollback = false;
            if (hasUi)
            {
                // Example: 3 services and 10 file actions give 3 * 2 + 10 + 1 = 17 steps for the
                // progress bar.
                ReportInstallationStarted(CalculateTotalSteps(installManifest));
            }
            var fileOperationManager = CreateFileOperationManager(installManifest);

            // Run states must be read before the stop below, otherwise every service would be seen
            // as stopped and StartServices would later restart none of them.
            EvaluateServiceRestoreStates(installManifest.Services);
            
            var stopSuccessful = StopServices(_services, serviceTimeoutInSeconds);
            if (!stopSuccessful)
            {
                // This early return does not restart services, so any that were stopped before the
                // failure stay stopped.
                if (!StopServicesWithGarvovexInstallService(_services, serviceTimeoutInSeconds))
                {
                    return new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_SERVICES_STOP_FAILURE };

                }

            }

            // The old patch is removed while services are down and before the dry run, so the dry
            // run checks files against the state left after that removal.
            if (uninstallOldPatch)
            {
                _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_UNINSTALLING_OLD_PATCH);
                var uninstallOldPatchSuccessful = _patchUninstaller.UninstallOldPatch();
                if (!uninstallOldPatchSuccessful)
                {
                    return RestartServicesAfterFailure(new InstallationResult { Success = false, ErrorMessage = CommonStrings.UNINSTALL_OLD_PATCH_FAILED }, startServices, hasUi);
                }

                _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_OLD_PATCH_UNINSTALLED);

            }


            var failedDryRun = false;
            // Example: two actions locked by the same process give one name, which is joined with
            // commas into the locking error; with no names the generic dry run error is used.
            var lockedBy = DryRunInstall(installManifest, fileOperationManager, ref failedDryRun);
            if (failedDryRun)
            {
                return RestartServicesAfterFailure(new InstallationResult { Success = false, ErrorMessage = lockedBy.Any() ? string.Format(CommonStrings.INSTALLATION_ERROR_DRY_RUN_FAILED_LOCKING, string.Join(",", lockedBy)) : CommonStrings.INSTALLATION_ERROR_DRY_RUN_FAILED }, startServices, hasUi);
            }

            var unpackSuccessful = UnpackPayload(fileOperationManager);
            if (!unpackSuccessful)
            {
                return RestartServicesAfterFailure(new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_COULD_NOT_UNPACK }, startServices, hasUi);
            }

            // rollback is set by ApplyFileActions when an action fails; the returned list holds
            // only actions whose result asked to be reverted.
            var successfullyAppliedFileActions = ApplyFileActions(installManifest.FileActions, fileOperationManager, hasUi, ref rollback);
            if (rollback)
            {
                // Rolls back the collected actions and also removes the unpacked payload and the
                // package cache entry before services are restarted.
                RollbackInstall(successfullyAppliedFileActions, fileOperationManager);
                return RestartServicesAfterFailure(new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_COULD_NOT_APPLY_FILE_ACTIONS }, startServices, hasUi);
            }

            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_REGISTER_PACKAGE);
            var registerSuccessful = RegisterInstallationAndCopyInstaller(fileOperationManager, installManifest);
            if (!registerSuccessful)
            {
                // Registration failure undoes the file actions already applied, just like a file
                // action failure.
                RollbackInstall(successfullyAppliedFileActions, fileOperationManager);
                return RestartServicesAfterFailure(new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_COULD_NOT_REGISTER }, startServices, hasUi);
            }

            // On this success path the unpacked payload is removed here; the failure paths remove
            // it inside RollbackInstall.
            fileOperationManager.RemoveUnpackedInstallerPayload();
            _messageManager.RaiseUpdateProgress();

            // Runs after registration; any exception is caught and logged inside, so it cannot
            // turn a finished install into a failure.
            CheckNetFrameworkVersion(installManifest, _fileSystemManager);

            // A start failure gives a warning result, returned before the final log line although
            // files and registration are already in place.
            if (startServices || hasUi)
            {
                var startServicesResult = StartServices(_services);
                if (!startServicesResult)
                {
                    return new InstallationResult { Warning = true, ErrorMessage = CommonStrings.INSTALLATION_WARNING_SERVICES_START_FAILURE };
                }
            }

            Logger.AppendToLog("Install done!");
            return new InstallationResult { Success = true };
        }

        /// <summary>
        /// Mirrors Install but reverses file actions and unregisters the product; there is no
        /// unpack stage because reversal needs no payload until a rollback.
        /// </summary>
        public InstallationResult Uninstall(InstallManifest installManifest, bool hasUi = false, bool startServices = false, int serviceTimeoutInSeconds = 60)
        {
            var rollback = false;
            Logger.AppendToLog("Entered Installer: Uninstall");
            if (hasUi)
            {
                ReportInstallationStarted(CalculateTotalSteps(installManifest));
            }

            var fileOperationManager = CreateFileOperationManager(installManifest);

            EvaluateServiceRestoreStates(installManifest.Services);
            var stopSuccessful = StopServices(_services, serviceTimeoutInSeconds);
            if (!stopSuccessful)
            {
                if (!StopServicesWithGarvovexInstallService(_services, serviceTimeoutInSeconds))
                {
                    return new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_SERVICES_STOP_FAILURE };

                }
            }
            // One progress step for the completed stop phase before the dry run starts.
            _messageManager.RaiseUpdateProgress();

            var failedDryRun = false;
            // Uses ReverseDryRun on each action, so locking is checked for removal rather than for
            // writing.
            var lockedProcesses = DryRunUninstall(installManifest, fileOperationManager, ref failedDryRun);
            if (failedDryRun)
            {
                return RestartServicesAfterFailure(new InstallationResult { Success = false, ErrorMessage = lockedProcesses.Any() ? string.Format(CommonStrings.INSTALLATION_ERROR_DRY_RUN_FAILED_LOCKING, string.Join(",", lockedProcesses)) : CommonStrings.INSTALLATION_ERROR_DRY_RUN_FAILED }, startServices, hasUi);
            }

            // Stops at the first failing reversal; the returned list feeds RollbackUninstall.
            var successfullyReversedFileActions = ReverseFileActions(installManifest.FileActions, fileOperationManager, hasUi, ref rollback);
            if (rollback)
            {
                RollbackUninstall(successfullyReversedFileActions, fileOperationManager);
                return RestartServicesAfterFailure(new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_COULD_NOT_APPLY_FILE_ACTIONS }, startServices, hasUi);
            }

            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_UNREGISTER_PACKAGE);
            // Unregistration is keyed only by the product name from the manifest.
            var unregisterSuccessful = _registryManager.UnregisterInstallation(installManifest.ProductName);
            if (!unregisterSuccessful)
            {
                RollbackUninstall(successfullyReversedFileActions, fileOperationManager);
                return RestartServicesAfterFailure(new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_COULD_NOT_UNREGISTER }, startServices, hasUi);
            }

            // Same rule as Install: services are only started again when asked to or when a UI is
            // shown.
            if (startServices || hasUi)
            {
                var startServicesResult = StartServices(_services);
                if (!startServicesResult)
                {
                    return new InstallationResult { Warning = true, ErrorMessage = CommonStrings.INSTALLATION_WARNING_SERVICES_START_FAILURE };
                }
            }
            Logger.AppendToLog("Uninstall successfully done!");
            _messageManager.RaiseUpdateProgress();

            // Reached only on full success; a failure or a service start warning returns earlier
            // and leaves the package cache entry in place.
            fileOperationManager.SchedulePackageCacheEntryRemoval();

            return new InstallationResult { Success = true };
        }

        /// <summary>
        /// Only extracts the payload to unpackLocation; no services are stopped, nothing is applied
        /// and nothing is registered.
        /// </summary>
        public InstallationResult UnpackPayload(InstallManifest manifest, string unpackLocation)
        {
            var fileOperationManager = CreateFileOperationManager(manifest, unpackLocation);

            Logger.AppendToLog("Unpacking patch payload to " + unpackLocation);
            var unpackSuccessful = UnpackPayload(fileOperationManager);
            if (unpackSuccessful)
            {
                return new InstallationResult { Success = true };
            }

            return new InstallationResult { Success = false, ErrorMessage = "Patch payload could not be unpacked." };
        }

        /// <summary>
        /// Applies actions in list order and stops after the first failure, leaving rollback true.
        /// </summary>
        private List<FileAction> ApplyFileActions(List<FileAction> fileActions, IFileOperationManager fileOperationManager, bool hasUi, ref bool rollback)
        {
            Logger.AppendToLog($"Applying {fileActions.Count} files");
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_INSTALLING_FILES);
            var successfulFileActions = new List<FileAction>();
            for (var i = 0; i < fileActions.Count && !rollback; i++)
            {
                var fileAction = fileActions.ElementAt(i);
                var actionResult = fileAction.Apply(fileOperationManager);
                // Progress advances only for successful actions and only when a UI is shown.
                if (actionResult.Successful & hasUi)
                {
                    _messageManager.RaiseUpdateProgress();
                }
                // Revert is read apart from Successful, so an action that failed part way can
                // still be added and rolled back.
                if (actionResult.Revert)
                {
                    successfulFileActions.Add(fileAction);
                }
                // Each pass overwrites rollback with the latest result; the loop condition then
                // ends the run after the first failure.
                rollback = !actionResult.Successful;
            }
            Logger.AppendToLog("Applying files done");
            return successfulFileActions;
        }

        /// <summary>
        /// Same scheme as ApplyFileActions, but calls Reverse on each action and stops at the first
        /// failed reversal.
        /// </summary>
        private List<FileAction> ReverseFileActions(List<FileAction> fileActions, IFileOperationManager fileOperationManager, bool hasUi, ref bool rollback)
        {
            Logger.AppendToLog($"Reversing {fileActions.Count} files...");
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_UNINSTALLING_FILES);
            var successfulFileActions = new List<FileAction>();
            for (var i = 0; i < fileActions.Count && !rollback; i++)
            {
                var fileAction = fileActions.ElementAt(i);
                var actionResult = fileAction.Reverse(fileOperationManager);
                if (actionResult.Successful & hasUi)
                {
                    _messageManager.RaiseUpdateProgress();
                }
                if (actionResult.Revert)
                {
                    successfulFileActions.Add(fileAction);
                }
                rollback = !actionResult.Successful;
            }
            Logger.AppendToLog("Reversing files done");
            return successfulFileActions;
        }

        /// <summary>
        /// Unlike the real apply, every action is dry-run even after a failure, so all locking
        /// processes are gathered for one error message.
        /// </summary>
        private List<string> DryRunInstall(InstallManifest installManifest, IFileOperationManager fileOperationManager,
            ref bool failedDryRun)
        {
            Logger.AppendToLog("Dry run install started");

            var lockingProcesses = new List<string>();
            var failed = false;

            installManifest.FileActions.ForEach(x =>
            {
                var result = x.ApplyDryRun(fileOperationManager);
                if (!result.Successful)
                {
                    failed = true;
                    // Only failures that name a locking process add to the list; other failures
                    // just set the flag.
                    if (!string.IsNullOrEmpty(result.LockedBy)) lockingProcesses.Add(result.LockedBy);
                }
            });

            failedDryRun = failed;

            Logger.AppendToLog("Dry run install done");
            
            // Distinct removes repeats, e.g. three files locked by the same process report that
            // process once.
            return lockingProcesses.Distinct().ToList();
        }

        /// <summary>
        /// Same as DryRunInstall but with ReverseDryRun, collecting locks that would block removal.
        /// </summary>
        private List<string> DryRunUninstall(InstallManifest installManifest, IFileOperationManager fileOperationManager, ref bool failedDryRun)
        {
            Logger.AppendToLog("Dry run uninstall...");

            var lockingProcesses = new List<string>();
            var failed = false;
            installManifest.FileActions.ForEach(x =>
            {
                var result = x.ReverseDryRun(fileOperationManager);
                if (!result.Successful)
                {
                    failed = true;
                    if (!string.IsNullOrEmpty(result.LockedBy)) lockingProcesses.Add(result.LockedBy);
                }
            });

            failedDryRun = failed;

            Logger.AppendToLog("Dry run uninstall done");
            return lockingProcesses.Distinct().ToList();
        }

        /// <summary>
        /// Each step depends on the one before it: the running executable's path, an installation
        /// file built from it and the bundle upgrade code, a backup copy of the installer, then the
        /// registry entry; the first failure returns false.
        /// </summary>
        private bool RegisterInstallationAndCopyInstaller(IFileOperationManager fileOperationManager, InstallManifest installManifest)
        {
            var executingFilePath = _systemDependencyManager.GetExecutingFilePath();
            if (string.IsNullOrEmpty(executingFilePath))
            {
                return false;
            }

            // A null installation file counts as failure and stops before anything is copied or
            // registered.
            var installationFile = fileOperationManager.CreateInstallationFile(executingFilePath, installManifest.BundleUpgradeCode);
            if (installationFile == null)
            {
                return false;
            }

            var copySuccessful = fileOperationManager.CopyInstallerExecutableToBackupFolder(installationFile);
            if (!copySuccessful)
            {
                return false;
            }

            // The result of the registry write becomes the result of the whole method.
            return _registryManager.RegisterInstallation(installationFile, installManifest.ProductName, installManifest.Id, 
                installManifest.BundleUpgradeCode, installManifest.Version, installManifest.DisplayName, installManifest.BaselineDisplayName);
        }

        /// <summary>
        /// Runs only while the cached list is empty, so states are read once, before the first
        /// stop; the manifest's own entries have Start overwritten.
        /// </summary>
        private void EvaluateServiceRestoreStates(List<ServiceEntity> services)
        {
            if (_services == null)
            {
                Logger.AppendToLog("Assessing service restore states");
                services.ForEach(x =>
                {
                    x.Start = _serviceManager.ServiceIsStarted(x.Name);
                    Logger.AppendToLog($"{x.Name} is started: {x.Start}");
                });
                _services = services;
            }
        }

        /// <summary>
        /// Returns the given result unchanged; the outcome of restarting services is ignored so the
        /// original error is what the caller sees.
        /// </summary>
        private InstallationResult RestartServicesAfterFailure(InstallationResult result, bool startServices, bool hasUi)
        {
            if (startServices || hasUi)
            {
                StartServices(_services);
            }
            return result;
        }

        private bool StartServices(List<ServiceEntity> services)
        {
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_STARTING_SERVICES);
            // Only services that were running before the stop are started again.
            var servicesToStart = services.Where(x => x.Start).Select(y => y.Name).ToList();
            return _serviceManager.StartServices(servicesToStart, () =>
            {
                _messageManager.RaiseUpdateProgress();
            });
        }

        private bool StopServices(List<ServiceEntity> services, int serviceTimeoutInSeconds)
        {
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_STOPPING_SERVICES);
            // Every listed service is stopped, whatever its recorded state.
            var servicesToStop = services.Select(y => y.Name).ToList();
            return _serviceManager.StopServices(servicesToStop, () =>
            {
                _messageManager.RaiseUpdateProgress();
            }, serviceTimeoutInSeconds);
        }

        /// <summary>
        /// Fallback stop: creates and starts a temporary Windows service through sc, then polls
        /// until the listed services report stopped or the timeout runs out; the temporary service
        /// is stopped and deleted in every case.
        /// </summary>
        private bool StopServicesWithGarvovexInstallService(List<ServiceEntity> serviceEntities, int timeoutInSeconds)
        {
            var servicesStopped = false;
            Logger.AppendToLog("Entered StopServicesWithGarvovexInstallService");
            Logger.AppendToLog("Trying to stop services by creating GarvovexInstallService");
            IProgramRunner programRunner = new ProgramRunner();

            // The trailing backslash is trimmed so the helper path below has one separator.
            var tempFolderPath = System.IO.Path.GetTempPath().TrimEnd('\\');

            // Both output lists are shared by every sc call in this method and its cleanup
            // helpers, so they gather output from all of them.
            var stdOutput = new List<string>();
            var stdErrOutput = new List<string>();
            var services = serviceEntities.Select(s => s.Name).ToList();

            string garvovexInstallerServiceName = "GarvovexInstallService";

            try
            {
                Logger.AppendToLog($"Adding temporary service: {garvovexInstallerServiceName}.");
                // A nonzero exit code from sc ends the attempt with false; the finally block still
                // runs stop and delete.
                var errorCode = programRunner.RunCommandsUsingProgram("cmd", $"/c sc create {garvovexInstallerServiceName} binpath= \"{tempFolderPath}\\GarvovexSenseServiceHelper.exe\"", new List<string>(), stdOutput, stdErrOutput, null);
                if (errorCode != 0)
                {
                    Logger.AppendToLog("Error! Could not create service!");
                    return false;
                }

                Logger.AppendToLog($"Starting new temporary service...");
                errorCode = programRunner.RunCommandsUsingProgram("cmd", $"/c sc start {garvovexInstallerServiceName}", new List<string>(), stdOutput, stdErrOutput, null);
                if (errorCode != 0)
                {
                    Logger.AppendToLog("Error! Could not start service!");
                    return false;
                }

                // The deadline is taken from the local clock after the temporary service has
                // started.
                var currentTime = DateTime.Now;
                var endTime = currentTime.AddSeconds(timeoutInSeconds);

                Logger.AppendToLog($"Waiting for Garvovex Sense services to be stopped in: {timeoutInSeconds} s...");
                // The stop check runs before the deadline check, so at least one check happens
                // even with a zero timeout; with 60 seconds there are about 30 checks two seconds
                // apart.
                while (!(servicesStopped = _serviceManager.ServicesAreStopped(services)) && DateTime.Now < endTime)
                {
                    Logger.AppendToLog("Retrying...");
                    Thread.Sleep(2000);
                }

            }
            catch (Exception ex)
            {
                // Exceptions are only logged; servicesStopped keeps its last value, false unless a
                // check had already succeeded.
                Logger.AppendToLog($"Error! Exception when trying to stop Garvovex Sense services with {garvovexInstallerServiceName}: {ex.Message}");

            }
            finally
            {
                // Runs on every exit, including the early returns above, so the temporary service
                // is never left registered unless these commands fail.
                StopGarvovexInstallerService(programRunner, garvovexInstallerServiceName, stdOutput, stdErrOutput);
                DeleteGarvovexInstallerService(programRunner, garvovexInstallerServiceName, stdOutput, stdErrOutput);
            }

            Logger.AppendToLog($"Garvovex Sense services were stopped: {servicesStopped}");

            Logger.AppendToLog($"StopServicesWithGarvovexInstallService done!");
            return servicesStopped;
        }

        private void StopGarvovexInstallerService(IProgramRunner programRunner, string garvovexInstallerServiceName, List<string> stdOutput, List<string> stdErrOutput)
        {
            Logger.AppendToLog($"Stopping {garvovexInstallerServiceName}...");
            var arguments = new List<string>();
            // A failure here is only logged as a warning and does not change the caller's result.
            var errorCode = programRunner.RunCommandsUsingProgram("cmd", $"/c sc stop {garvovexInstallerServiceName}", arguments, stdOutput, stdErrOutput, null);
            if (errorCode != 0)
            {
                Logger.AppendToLog($"Warning! Could not stop {garvovexInstallerServiceName}! Please stop manually.");
            }
        }

        private void DeleteGarvovexInstallerService(IProgramRunner programRunner, string garvovexInstallerServiceName, List<string> stdOutput, List<string> stdErrOutput)
        {
            Logger.AppendToLog($"Removing {garvovexInstallerServiceName}...");
            var arguments = new List<string>();
            // As with the stop, a failed delete only logs a warning.
            var errorCode = programRunner.RunCommandsUsingProgram("cmd", $"/c sc delete {garvovexInstallerServiceName}", arguments, stdOutput, stdErrOutput, null);
            if (errorCode != 0)
            {
                Logger.AppendToLog($"Warning! Could not delete {garvovexInstallerServiceName}! Please delete manually.");
            }
        }

        /// <summary>
        /// Rolls back applied actions through RollbackApply, then clears the unpacked payload and
        /// the package cache entry even when some actions could not be rolled back.
        /// </summary>
        private void RollbackInstall(List<FileAction> successfulFileActions, IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog($"Rolling back {successfulFileActions.Count} install files");
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_ROLLBACK);
            var success = RollbackFileActions(successfulFileActions, fileOperationManager, true);
            if (!success)
            {
                // Reports the failure to the UI but rollback continues with the cleanup below.
                _messageManager.RaiseRollbackFailed();
            }
            fileOperationManager.RemoveUnpackedInstallerPayload();
            fileOperationManager.RemovePackageCacheEntry();
            Logger.AppendToLog("Rolling back install files done");
        }

        /// <summary>
        /// The payload is unpacked again before any reversed action is rolled back; if that fails
        /// no action is rolled back and each one logs its manual steps instead.
        /// </summary>
        private void RollbackUninstall(List<FileAction> successfulFileActions, IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog($"Rolling back {successfulFileActions.Count} uninstall files");
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_ROLLBACK);
            var unpackSuccessful = UnpackPayload(fileOperationManager);
            if (!unpackSuccessful)
            {
                Logger.AppendToLog("Patch payload could not be unpacked for rollback.");
                Logger.AppendToLog("Please run Garvovex_Sense_update.exe unpack=[path to unpack folder] and perform rollback manually");
                // Logs manual steps for every action in the list, since none of them was rolled
                // back.
                LogManualRollbackUninstall(successfulFileActions);
                _messageManager.RaiseRollbackFailed();
            }
            else
            {
                var success = RollbackFileActions(successfulFileActions, fileOperationManager, false);
                if (!success)
                {
                    _messageManager.RaiseRollbackFailed();
                }
                // Also removed inside RollbackRemoveFileActions on success; this call covers the
                // case where some rollbacks failed.
                fileOperationManager.RemoveUnpackedInstallerPayload();
                Logger.AppendToLog("Rolling back uninstall files done");
            }
        }

        private void LogManualRollbackUninstall(List<FileAction> fileActions)
        {
            fileActions.ForEach(x => x.LogManualRollbackReverse());
        }

        /// <summary>
        /// install selects RollbackApply for actions from Install and RollbackReverse for actions
        /// from Uninstall.
        /// </summary>
        private bool RollbackFileActions(List<FileAction> fileActions, IFileOperationManager fileOperationManager, bool install)
        {
            if (install)
            {
                return RollbackUpgradeFileActions(fileActions, fileOperationManager);
            }
            return RollbackRemoveFileActions(fileActions, fileOperationManager);
        }

        private bool RollbackUpgradeFileActions(List<FileAction> fileActions, IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog("Rollback of upgrade files started");
            var failed = false;

            // Every action is tried even after one fails; the flag only decides the final result
            // and log line.
            fileActions.ForEach(fileAction =>
            {
                var result = fileAction.RollbackApply(fileOperationManager).Successful;
                if (!result)
                {
                    failed = true;
                }
            });

            if (failed)
            {
                Logger.AppendToLog("Rollback of upgrade failed. Please try again or restore failing file actions manually.");
                return false;
            }
            Logger.AppendToLog("Rollback of upgrade files done");
            return true;
        }

        private bool RollbackRemoveFileActions(List<FileAction> fileActions, IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog("Rollback of remove files started");
            var failed = false;

            // Every action is tried even after a failure, matching RollbackUpgradeFileActions.
            fileActions.ForEach(fileAction =>
            {
                var result = fileAction.RollbackReverse(fileOperationManager).Successful;
                if (!result)
                {
                    failed = true;
                }
            });

            if (failed)
            {
                Logger.AppendToLog("Rollback of remove failed. Please try again or restore failing file actions manually.");
                return false;
            }

            // The payload is cleared here only when every rollback succeeded.
            fileOperationManager.RemoveUnpackedInstallerPayload();
            Logger.AppendToLog("Rollback of remove files done");
            return true;
        }

        /// <summary>
        /// Extracts the embedded zip resource to a location, then has the file operation manager
        /// unpack it; any exception gives false.
        /// </summary>
        private bool UnpackPayload(IFileOperationManager fileOperationManager)
        {
            string location = String.Empty;
            try
            {
                _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_UNPACKING_FILES);
                location = _embeddedFileHelper.UnpackEmbeddedFile("Garvovex.Installer.Payload.zip");
                return fileOperationManager.UnpackInstallerPayload(location);
            }
            catch (Exception ex)
            {
                // location stays empty in this log line when the extraction itself threw.
                Utility.Logging.Logger.AppendToLog($"Error! Exception when trying to unpack files to path: {location}: {ex.Message}");
                return false;
            }
        }

        private IFileOperationManager CreateFileOperationManager(InstallManifest installManifest)
        {
            // Static folder labels must be unique and must not be "InstallDir", or ToDictionary or
            // the Add below throws ArgumentException.
            var paths = ResolvePaths(installManifest.StaticFolders);
            var installDir = _windowsInstallerWrapper.GetInstallDir(installManifest.InstallDirReferenceCode);
            Logger.AppendToLog("InstallDir:" + installDir);
            // The install directory is looked up through Windows Installer using the manifest's
            // reference code and stored under the fixed key "InstallDir".
            paths.Add("InstallDir", installDir);

            return _fileOperationManagerFactory.CreateFileOperationManager(installManifest.Id, paths);
        }

        /// <summary>
        /// Same path map as the overload above, with the unpack location passed on to the factory.
        /// </summary>
        private IFileOperationManager CreateFileOperationManager(InstallManifest installManifest, string unpackLocation)
        {
            var paths = ResolvePaths(installManifest.StaticFolders);
            var installDir = _windowsInstallerWrapper.GetInstallDir(installManifest.InstallDirReferenceCode);
            Logger.AppendToLog("InstallDir:" + installDir);
            paths.Add("InstallDir", installDir);

            return _fileOperationManagerFactory.CreateFileOperationManager(installManifest.Id, paths,unpackLocation);
        }

        private void ReportInstallationStarted(int totalSteps)
        {
            _messageManager.RaiseInstallationStarted();
            _messageManager.RaiseCalculatedTotalSteps(totalSteps);
        }

        private Dictionary<string, string> ResolvePaths(List<StaticFolderEntity> staticFolders)
        {
            // Maps each folder label to its resolved location; duplicate labels throw.
            return staticFolders.ToDictionary(staticFolderEntity => staticFolderEntity.Label, staticFolderEntity => staticFolderEntity.ResolveLocation(_systemDependencyManager));
        }

        private int CalculateTotalSteps(InstallManifest installManifest)
        {
            // Each service counts twice in the step total.
            return installManifest.Services.Count * 2 + installManifest.FileActions.Count + 1; // + 1 is for unregistration or registration
        }

        /// <summary>
        /// Collects the connectors whose file actions carry an executable at or above the
        /// connector's threshold version and passes their names to the .NET Framework handler to
        /// update config files.
        /// </summary>
        public void CheckNetFrameworkVersion(InstallManifest manifest, IFileSystemManager fileSystemManager)
        {
            Logger.AppendToLog("Checking if .NET Framework version needs to be updated");

            List<string> netVersionUpdateList = new List<string>();

            try
            {
                foreach (ConnectorInfo connectorInfo in _patchInfoHelper.ConnectorInfos)
                {
                    Logger.AppendToLog("Checking " + connectorInfo.Name);

                    var fileActions = manifest.FileActions.FindAll(fileAction => !string.IsNullOrWhiteSpace(fileAction.Name)
                                        && fileAction.Name.Equals(connectorInfo.Name + ".exe", StringComparison.InvariantCultureIgnoreCase)
                                        && !string.IsNullOrWhiteSpace(fileAction.Version)
                                        && new Version(fileAction.Version) >= connectorInfo.NetFrameWorkReleaseVersion);

                    if (fileActions.Any())
                    {
                        netVersionUpdateList.Add(connectorInfo.Name);
                        Logger.AppendToLog($".NET Framework version for '{connectorInfo.Name}.config.exe' needs to be updated to version 4.8 if not version 4.8.1 is installed.");
                    }
                }

                // The handler is called only when at least one connector matched.
                if (netVersionUpdateList.Any())
                {
                    _netFrameworkHandler.UpdateConfigFile(netVersionUpdateList, fileSystemManager);
                }
                else
                {
                    Logger.AppendToLog("Patch is already targeting .NET Framework v4.8 or v4.8.1. No components needs update.");
                }

            }
            catch (Exception ex)
            {
                // Any exception ends the whole check, including connectors not yet examined, and
                // is only logged.
                Logger.AppendToLog("Error! Failed with exception when trying to read file actions for patch: " + ex.Message);
            }
        }
    }
}
