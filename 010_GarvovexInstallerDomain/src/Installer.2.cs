/*
 * Installs or uninstalls a patch described by an InstallManifest and returns an InstallationResult
 * for the first stage that fails. Both paths build a file operation manager from the resolved
 * folder labels plus "InstallDir", record which services are running, stop all of them, and
 * dry-run every file action. They then apply or reverse the actions in order, collecting those
 * whose result asks to be reverted. If an action or the registry step fails, the collected actions
 * are rolled back. Services that were running beforehand are restarted only when startServices or
 * hasUi is set. A failure there gives a warning rather than an error.
 */
using System.Collections.Generic;
using System.Linq;
using Garvovex.Installer.Actions;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Domain
{
    public class Installer : IInstaller
    {
        private readonly IServiceManager _serviceManager;
        private readonly IFileOperationManagerFactory _fileOperationManagerFactory;
        private readonly IRegistryManager _registryManager;
        private readonly IWindowsInstallerWrapper _windowsInstallerWrapper;
        private readonly ISystemDependencyManager _systemDependencyManager;
        private readonly IEmbeddedFileHelper _embeddedFileHelper;
        private readonly IMessageManager _messageManager;
        /// <summary>
        /// Filled on the first call to EvaluateServiceRestoreStates and reused after that. A second
        /// Install or Uninstall on the same instance therefore keeps the restore states recorded by
        /// the first call.
        /// </summary>
        private List<ServiceEntity> _services;
        private IPatchUninstaller _patchUninstaller;

        public Installer(IServiceManager serviceManager, IFileOperationManagerFactory fileOperationManagerFactory,
           IRegistryManager registryManager,
           ISystemDependencyManager systemDependencyManager,
           IEmbeddedFileHelper embeddedFileHelper, IWindowsInstallerWrapper windowsInstallerWrapper,
           IMessageManager messageManager, IPatchUninstaller patchUninstaller)
        {
            _serviceManager = serviceManager;
            _fileOperationManagerFactory = fileOperationManagerFactory;
            _registryManager = registryManager;
            _systemDependencyManager = systemDependencyManager;
            _windowsInstallerWrapper = windowsInstallerWrapper;
            _embeddedFileHelper = embeddedFileHelper;
            _messageManager = messageManager;
            _patchUninstaller = patchUninstaller;
        }

        /// <summary>
        /// Stage order: resolve paths, stop services, optionally remove the old patch, dry run,
        /// unpack the payload, apply the file actions, then register. Failures before the file
        /// actions return at once without rollback, because no file action has run yet.
        /// </summary>
        public InstallationResult Install(InstallManifest installManifest, bool hasUi = false, bool startServices = false, bool uninstallOldPatch = false)
        {
            Logger.AppendToLog("Entered Install");
            var fileActions = new List<Actions.FileActions.FileAction>();
            var rollback = false;

            if (hasUi)
            {
                ReportInstallationStarted(CalculateTotalSteps(installManifest));
            }

            // Throws if any static folder location cannot be resolved, and Install does not catch
            // that exception.
            var fileOperationManager = CreateFileOperationManager(installManifest);

            // Must run before StopServices. It reads the live running state, and once the services
            // are stopped every service would read as not running.
            EvaluateServiceRestoreStates(installManifest.Services);
            var successfullyStoppedServices = StopServices(_services);

            if (!successfullyStoppedServices)
            {
                return new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_SERVICES_STOP_FAILURE };
            }

            // Runs after the services are stopped and before the dry run, so the dry run checks
            // files with the old patch already removed.
            if (uninstallOldPatch)
            {
                _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_UNINSTALLING_OLD_PATCH);
                var successfullyRemovedOldPatch = _patchUninstaller.UninstallOldPatch();
                if (!successfullyRemovedOldPatch)
                {
                    return new InstallationResult { Success = false, ErrorMessage = CommonStrings.UNINSTALL_OLD_PATCH_FAILED };
                }
                _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_OLD_PATCH_UNINSTALLED);
            }

            var failedDryRun = false;
            // failedDryRun is set through ref. The returned list holds distinct locking process
            // names and can be empty even when the dry run failed.
            var lockingProcesses = DryRunInstall(installManifest, fileOperationManager, ref failedDryRun);

            if (failedDryRun)
            {
                // If two processes held locks, the message lists both names separated by commas.
                // With no names, the generic dry-run message is used.
                return new InstallationResult { Success = false, ErrorMessage = lockingProcesses.Any() ? string.Format(CommonStrings.INSTALLATION_ERROR_DRY_RUN_FAILED_LOCKING, string.Join(",", lockingProcesses)) : CommonStrings.INSTALLATION_ERROR_DRY_RUN_FAILED };
            }

            // The payload is unpacked only after the dry run passes, so a blocked install never
            // extracts it.
            var successfullyUnpacked = UnpackPayload(fileOperationManager);

            if (!successfullyUnpacked)
            {
                return new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_COULD_NOT_UNPACK };
            }

            // rollback comes back true when an action failed. fileActions then holds only the
            // actions whose result set Revert, which can include the failing one.
            fileActions = ApplyFileActions(installManifest.FileActions, fileOperationManager, hasUi, ref rollback);

            if (rollback)
            {
                RollbackInstall(fileActions, fileOperationManager);
                return new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_COULD_NOT_APPLY_FILE_ACTIONS };
            }

            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_REGISTER_PACKAGE);
            // Registration happens only after every file action has succeeded, so a registered
            // installation always has its files in place.
            var wasRegisteredAndCopied = RegisterInstallationAndCopyInstaller(fileOperationManager, installManifest);

            if (!wasRegisteredAndCopied)
            {
                // A registration failure still undoes the file changes. RollbackInstall also
                // removes the unpacked payload and the package cache entry.
                RollbackInstall(fileActions, fileOperationManager);
                return new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_COULD_NOT_REGISTER };
            }

            // The payload is no longer needed once the files are applied and the installer is
            // registered.
            fileOperationManager.RemoveUnpackedInstallerPayload();
            _messageManager.RaiseUpdateProgress();

            // On two bools, the non-short-circuit | gives the same result as ||. Only services
            // recorded as running before the stop are started again.
            if (startServices | hasUi)
            {
                var successfullyStartedServices = StartServices(_services);
                if (!successfullyStartedServices)
                {
                    // Success stays false on this warning path, so callers must check Warning to
                    // tell it apart from a failure. InstallationResult.Equals ignores Warning.
                    return new InstallationResult { Warning = true, ErrorMessage = CommonStrings.INSTALLATION_WARNING_SERVICES_START_FAILURE };
                }
            }

            return new InstallationResult { Success = true };
        }

        /// <summary>
        /// Follows Install but skips the payload unpack and the registration. The actions are
        /// reversed, the product is unregistered, and removal of the package cache entry is
        /// scheduled at the end. The payload is unpacked only if a rollback needs it.
        /// </summary>
        public InstallationResult Uninstall(InstallManifest installManifest, bool hasUi = false, bool startServices = false)
        {
            Logger.AppendToLog("Entered Uninstall");
            var fileActions = new List<Actions.FileActions.FileAction>();
            var rollback = false;

            if (hasUi)
            {
                ReportInstallationStarted(CalculateTotalSteps(installManifest));
            }

            var fileOperationManager = CreateFileOperationManager(installManifest);

            EvaluateServiceRestoreStates(installManifest.Services);
            var successfullyStoppedServices = StopServices(_services);

            if (!successfullyStoppedServices) return new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_SERVICES_STOP_FAILURE };

            // Progress step raised right after the services are stopped.
            _messageManager.RaiseUpdateProgress();
            var failedDryRun = false;
            var lockingProcesses = DryRunUninstall(installManifest, fileOperationManager, ref failedDryRun);

            if (failedDryRun)
            {
                return new InstallationResult { Success = false, ErrorMessage = lockingProcesses.Any() ? string.Format(CommonStrings.INSTALLATION_ERROR_DRY_RUN_FAILED_LOCKING, string.Join(",", lockingProcesses)) : CommonStrings.INSTALLATION_ERROR_DRY_RUN_FAILED };
            }

            // Uses the same stop-at-first-failure and Revert-collection rules as ApplyFileActions.
            fileActions = ReverseFileActions(installManifest.FileActions, fileOperationManager, hasUi, ref rollback);

            if (rollback)
            {
                RollbackUninstall(fileActions, fileOperationManager);
                return new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_COULD_NOT_APPLY_FILE_ACTIONS };
            }

            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_UNREGISTER_PACKAGE);
            // Unregistered by ProductName. A false result rolls back the reversed actions.
            var wasUnregistered = _registryManager.UnregisterInstallation(installManifest.ProductName);

            if (!wasUnregistered)
            {
                RollbackUninstall(fileActions, fileOperationManager);
                return new InstallationResult { Success = false, ErrorMessage = CommonStrings.INSTALLATION_ERROR_COULD_NOT_UNREGISTER };
            }

            if (startServices | hasUi)
            {
                var successfullyStartedServices = StartServices(_services);
                if (!successfullyStartedServices)
                {
                    return new InstallationResult { Warning = true, ErrorMessage = CommonStrings.INSTALLATION_WARNING_SERVICES_START_FAILURE };
                }
            }

            _messageManager.RaiseUpdateProgress();
            // Reached only after unregistering succeeded and the services were handled; the
            // warning return above skips it.
            fileOperationManager.SchedulePackageCacheEntryRemoval();

            return new InstallationResult { Success = true };
        }

        /// <summary>
        /// Extracts the payload to a location the caller chooses, without stopping services or
        /// running any file action. It uses the factory overload that takes the unpack location.
        /// </summary>
        public InstallationResult UnpackPayload(InstallManifest manifest, string unpackLocation)
        {
            var fileOperationManager = CreateFileOperationManager(manifest, unpackLocation);
            Logger.AppendToLog($"Unpacking patch payload to {unpackLocation}");
            var successfullyUnpacked = UnpackPayload(fileOperationManager);
            return successfullyUnpacked ? new InstallationResult() { Success = true }
                : new InstallationResult { Success = false, ErrorMessage = "Patch payload could not be unpacked." };
        }


        /// <summary>
        /// Applies the actions in list order and stops at the first unsuccessful one. For example,
        /// with actions A, B and C where B fails with Revert set and A succeeded with Revert set, C
        /// never runs and the result is [A, B]. When hasUi is set, one progress step is raised per
        /// successful action.
        /// </summary>
        private List<Actions.FileActions.FileAction> ApplyFileActions(List<Actions.FileActions.FileAction> fileActions, IFileOperationManager fileOperationManager, bool hasUi, ref bool rollback)
        {
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_INSTALLING_FILES);
            var successfulFileActions = new List<Actions.FileActions.FileAction>();

            // rollback also acts as the loop guard; callers pass it in as false.
            for (var x = 0; x < fileActions.Count && !rollback; x++)
            {
                var fileAction = fileActions.ElementAt(x);
                var result = fileAction.Apply(fileOperationManager);
                // On bools, & evaluates both sides but gives the same result as &&.
                if (result.Successful & hasUi)
                {
                    _messageManager.RaiseUpdateProgress();
                }
                if (result.Revert)
                {
                    successfulFileActions.Add(fileAction);
                }
                // Overwritten on every pass, but the loop exits as soon as it becomes true, so it
                // ends true only when the last action run failed.
                rollback = !result.Successful;
            }

            return successfulFileActions;
        }

        /// <summary>
        /// Same as ApplyFileActions but calls Reverse on each action. It shows the same progress
        /// text as install.
        /// </summary>
        private List<Actions.FileActions.FileAction> ReverseFileActions(List<Actions.FileActions.FileAction> fileActions, IFileOperationManager fileOperationManager, bool hasUi, ref bool rollback)
        {
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_INSTALLING_FILES);
            var successfulFileActions = new List<Actions.FileActions.FileAction>();

            for (var x = 0; x < fileActions.Count && !rollback; x++)
            {
                var fileAction = fileActions.ElementAt(x);
                var result = fileAction.Reverse(fileOperationManager);
                if (result.Successful & hasUi)
                {
                    _messageManager.RaiseUpdateProgress();
                }
                if (result.Revert)
                {
                    successfulFileActions.Add(fileAction);
                }
                rollback = !result.Successful;
            }

            return successfulFileActions;
        }

        /// <summary>
        /// Calls ApplyDryRun on every action without stopping at the first failure, so all locking
        /// processes are gathered in one pass. Empty LockedBy values are skipped and duplicates are
        /// removed. For example, two failures locked by the same process and one failure with no
        /// name give failedDryRun true and a one-item list.
        /// </summary>
        private List<string> DryRunInstall(InstallManifest installManifest, IFileOperationManager fileOperationManager, ref bool failedDryRun)
        {
            var lockingProcesses = new List<string>();
            var failed = false;
            installManifest.FileActions.ForEach(x =>
            {
                var result = x.ApplyDryRun(fileOperationManager);
                if (!result.Successful)
                {
                    failed = true;
                    if (!string.IsNullOrEmpty(result.LockedBy)) lockingProcesses.Add(result.LockedBy);
                }
            });

            failedDryRun = failed;
            return lockingProcesses.Distinct().ToList();
        }

        /// <summary>
        /// Same as DryRunInstall but uses ReverseDryRun.
        /// </summary>
        private List<string> DryRunUninstall(InstallManifest installManifest, IFileOperationManager fileOperationManager, ref bool failedDryRun)
        {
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
            return lockingProcesses.Distinct().ToList();
        }

        /// <summary>
        /// Each step returns false on its own failure and skips the later steps: a missing
        /// executing file path, no installation file created from it, or a failed copy to the
        /// backup folder. Only when all three succeed is the installation registered with the
        /// manifest's identity and display strings.
        /// </summary>
        private bool RegisterInstallationAndCopyInstaller(IFileOperationManager fileOperationManager, InstallManifest installManifest)
        {
            var executingFilePath = _systemDependencyManager.GetExecutingFilePath();
            if (string.IsNullOrEmpty(executingFilePath)) return false;

            InstallationFile installationExeFile = fileOperationManager.CreateInstallationFile(executingFilePath, installManifest.BundleUpgradeCode);
            if (installationExeFile == null) return false;
            if (!fileOperationManager.CopyInstallerExecutableToBackupFolder(installationExeFile)) return false;

            return _registryManager.RegisterInstallation(installationExeFile, installManifest.ProductName, installManifest.Id,
                installManifest.BundleUpgradeCode, installManifest.Version, installManifest.DisplayName,
                installManifest.BaselineDisplayName);
        }

        /// <summary>
        /// Overwrites each entity's Start with the live running state, so any Start value read from
        /// the manifest is discarded. It does this only while _services is null. The list instance
        /// itself is stored, not a copy.
        /// </summary>
        private void EvaluateServiceRestoreStates(List<ServiceEntity> services)
        {
            if (_services == null)
            {
                Logger.AppendToLog("Assessing service restore states");
                services.ForEach(x =>
                {
                    Logger.AppendToLog($"Assessing service restore state for {x.Name}");
                    x.Start = _serviceManager.ServiceIsStarted(x.Name);
                    Logger.AppendToLog($"Restore state for Service is started: {x.Start}");
                });
                _services = services;
            }
        }

        /// <summary>
        /// Passes the service manager the names of services that were running before, plus a
        /// callback that raises one progress step each time it is invoked.
        /// </summary>
        private bool StartServices(List<ServiceEntity> services)
        {
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_STARTING_SERVICES);
            var servicesToStart = services.Where(x => x.Start).Select(y => y.Name).ToList();
            return _serviceManager.StartServices(servicesToStart, () =>
                _messageManager.RaiseUpdateProgress());
        }

        /// <summary>
        /// Stops every listed service, whether or not it was running, and passes a progress
        /// callback.
        /// </summary>
        private bool StopServices(List<ServiceEntity> services)
        {
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_STOPPING_SERVICES);
            var servicesToStop = services.Select(y => y.Name).ToList();
            return _serviceManager.StopServices(servicesToStop, () =>
                _messageManager.RaiseUpdateProgress());
        }

        /// <summary>
        /// Uses the install variant of the rollback. A rollback failure is reported through
        /// RaiseRollbackFailed, and the payload and package cache entry are removed either way.
        /// </summary>
        private void RollbackInstall(List<Actions.FileActions.FileAction> successfulFileActions, IFileOperationManager fileOperationManager)
        {
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_ROLLBACK);
            if (!RollbackFileActions(successfulFileActions, fileOperationManager, true))
            {
                _messageManager.RaiseRollbackFailed();
            }
            fileOperationManager.RemoveUnpackedInstallerPayload();
            fileOperationManager.RemovePackageCacheEntry();
        }

        /// <summary>
        /// Unpacks the payload before rolling back the reversed actions. If unpacking fails, the
        /// manual rollback steps for each collected action are logged and the rollback is reported
        /// as failed, without touching any file.
        /// </summary>
        private void RollbackUninstall(List<Actions.FileActions.FileAction> successfulFileActions, IFileOperationManager fileOperationManager)
        {
            _messageManager.RaiseUpdateProgressText(CommonStrings.PROGRESS_ROLLBACK);
            var successfullyUnpacked = UnpackPayload(fileOperationManager);
            if (!successfullyUnpacked)
            {
                Logger.AppendToLog("Patch payload could not be unpacked for rollback.");
                Logger.AppendToLog("Please run Garvovex_Sense_update.exe unpack=[path to unpack folder] and perform rollback manually");
                LogManualRollbackUninstall(successfulFileActions);
                _messageManager.RaiseRollbackFailed();
                return;
            }

            if (!RollbackFileActions(successfulFileActions, fileOperationManager, false))
            {
                _messageManager.RaiseRollbackFailed();
            }
            fileOperationManager.RemoveUnpackedInstallerPayload();
        }

        private void LogManualRollbackUninstall(List<Actions.FileActions.FileAction> fileActions)
        {
            fileActions.ForEach(x => x.LogManualRollbackReverse());
        }

        /// <summary>
        /// true selects RollbackApply, used for install rollbacks; false selects RollbackReverse,
        /// used for uninstall rollbacks.
        /// </summary>
        private bool RollbackFileActions(List<Actions.FileActions.FileAction> fileActions, IFileOperationManager fileOperationManager, bool install)
        {
            if (install)
            {
                return RollbackUpgradeFileActions(fileActions, fileOperationManager);
            }
            return RollbackRemoveFileActions(fileActions, fileOperationManager);
        }

        /// <summary>
        /// Attempts every action even after one fails, and returns false if any of them failed.
        /// </summary>
        private bool RollbackUpgradeFileActions(List<Actions.FileActions.FileAction> fileActions,
            IFileOperationManager fileOperationManager)
        {
            var failedRollback = false;
            fileActions.ForEach(fileAction =>
            {
                var result = fileAction.RollbackApply(fileOperationManager).Successful;
                if (!result)
                {
                    failedRollback = true;
                }
            });

            if (failedRollback)
            {
                Logger.AppendToLog("Rollback of upgrade failed. Please try again or restore failing file actions manually.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as RollbackUpgradeFileActions but uses RollbackReverse. On success it also removes
        /// the unpacked payload.
        /// </summary>
        private bool RollbackRemoveFileActions(List<Actions.FileActions.FileAction> fileActions,
            IFileOperationManager fileOperationManager)
        {
            var failedRollback = false;
            fileActions.ForEach(fileAction =>
            {
                var result = fileAction.RollbackReverse(fileOperationManager).Successful;
                if (!result)
                {
                    failedRollback = true;
                }
            });

            if (failedRollback)
            {
                Logger.AppendToLog("Rollback of remove failed. Please try again or restore failing file actions manually.");
                return false;
            }

            fileOperationManager.RemoveUnpackedInstallerPayload();
            return true;
        }

        /// <summary>
        /// Extracts the embedded zip, then has the file operation manager unpack it. Any exception
        /// from either step is logged and turned into false.
        /// </summary>
        private bool UnpackPayload(IFileOperationManager fileOperationManager)
        {
            try
            {
                var unpackLocation = _embeddedFileHelper.UnpackEmbeddedFile("Garvovex.Installer.Payload.zip");
                var successfullyUnpacked = fileOperationManager.UnpackInstallerPayload(unpackLocation);
                return successfullyUnpacked;
            }
            catch (System.Exception e)
            {
                Logger.AppendToLog(e.Message);
                return false;
            }
        }

        /// <summary>
        /// InstallDir is added after the static folders. Dictionary.Add throws if a static folder
        /// is also labelled "InstallDir".
        /// </summary>
        private IFileOperationManager CreateFileOperationManager(InstallManifest installManifest)
        {
            var resolvedPaths = ResolvePaths(installManifest.StaticFolders);
            var installPath = _windowsInstallerWrapper.GetInstallDir(installManifest.InstallDirReferenceCode);
            Logger.AppendToLog($"InstallDir:{installPath}");
            resolvedPaths.Add("InstallDir", installPath);
            return _fileOperationManagerFactory.CreateFileOperationManager(installManifest.Id, resolvedPaths);
        }

        /// <summary>
        /// Same as the other overload but passes unpackLocation to the factory.
        /// </summary>
        private IFileOperationManager CreateFileOperationManager(InstallManifest installManifest, string unpackLocation)
        {
            var resolvedPaths = ResolvePaths(installManifest.StaticFolders);
            var installPath = _windowsInstallerWrapper.GetInstallDir(installManifest.InstallDirReferenceCode);
            Logger.AppendToLog($"InstallDir:{installPath}");
            resolvedPaths.Add("InstallDir", installPath);
            return _fileOperationManagerFactory.CreateFileOperationManager(installManifest.Id, resolvedPaths, unpackLocation);
        }

        private void ReportInstallationStarted(int totalSteps)
        {
            _messageManager.RaiseInstallationStarted();
            _messageManager.RaiseCalculatedTotalSteps(totalSteps);
        }

        /// <summary>
        /// ToDictionary throws on duplicate labels, and ResolveLocation throws on any location it
        /// cannot resolve.
        /// </summary>
        private Dictionary<string, string> ResolvePaths(List<StaticFolderEntity> staticFolders)
        {
            return staticFolders.ToDictionary(staticFolderEntity => staticFolderEntity.Label,
                staticFolderEntity => staticFolderEntity.ResolveLocation(_systemDependencyManager));
        }

        /// <summary>
        /// Two steps per service, one per file action, and one more. For example, 3 services and 10
        /// file actions give 3*2+10+1 = 17.
        /// </summary>
        private int CalculateTotalSteps(InstallManifest installManifest)
        {
            return installManifest.Services.Count * 2 + installManifest.FileActions.Count + 1;
        }
    }
}
