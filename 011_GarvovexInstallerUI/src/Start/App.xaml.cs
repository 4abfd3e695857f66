/*
 * Drives the installer from the command line. It sets up the log and shows the help window for
 * help or incompatible arguments; otherwise it extracts the embedded manifest and exits with code
 * 1 if there is none. With a manifest it builds the installer and validator, then dispatches on
 * the launch operation. Silent install, uninstall and unpack go through Finish, which validates,
 * runs the operation and shuts down with 0 or 1; any other operation opens the window. In window
 * mode the MessageManager events start the operation on a worker task, refresh the prerequisite
 * checks on a timer and shut the application down.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Garvovex.Installer.Domain;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.UI.Entities;
using Garvovex.Installer.UI.Enums;
using Garvovex.Installer.UI.ViewModels;
using Garvovex.Installer.Utility;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Logging;
using Garvovex.Installer.Utility.Messaging;
using Garvovex.Installer.Utility.Prerequisite;
using Garvovex.Installer.Utility.Registration;
using Garvovex.Installer.Utility.Services;
using Garvovex.Installer.Utility.VersionInfo;

namespace Garvovex.Installer.UI.Start
{
    /// <summary>
    /// The installer's start: reads the command line, sets the log, extracts the embedded manifest
    /// and runs the chosen mode (the window, a silent install or uninstall, an unpack or the help).
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The log path comes from the command line, so the logger is set only after parsing;
            // an empty path uses HybridLogger's parameterless constructor.
            var commandLine = new CommandLineManager().HandleCommandLine(e.Args);
            Logger.SetLogger(string.IsNullOrEmpty(commandLine.LogPath) ? new HybridLogger() : new HybridLogger(commandLine.LogPath));
            Logger.AppendToLog("Started with operation " + commandLine.LaunchOperation);

            // Help and Incompatible both show the help view without reading the manifest or
            // building any installer objects.
            if (commandLine.LaunchOperation == CommandLineInstallOperationEnum.Help || commandLine.LaunchOperation == CommandLineInstallOperationEnum.Incompatible)
            {
                ShowWindow(new MessageManager(), new InitInstallUiConfiguration { ViewType = ViewTypes.Help });
                return;
            }

            var registryManager = new RegistryManager();
            var systemDependencyManager = new SystemDependencyManager();
            var embeddedFileHelper = new EmbeddedFileHelper();
            var windowsInstallerWrapper = new WindowsInstallerWrapper();
            var fileSystemManager = new FileSystemManager();
            var messageManager = new MessageManager();
            var manifest = new ManifestExtractor(new XmlHelper(), embeddedFileHelper).ExtractManifest();
            // Without a manifest nothing can be validated or installed, so the process ends with
            // exit code 1 and opens no window.
            if (manifest == null)
            {
                Shutdown(1);
                return;
            }

            var installer = new Domain.Installer(new ServiceManager(new ServicesHelper()), new FileOperationManagerFactory(),
                registryManager, systemDependencyManager, embeddedFileHelper, windowsInstallerWrapper, messageManager,
                new PatchUninstaller(registryManager),
                new NetFrameworkHandler(registryManager, windowsInstallerWrapper.GetInstallDir(manifest.InstallDirReferenceCode)),
                new PatchInfoHelper(), fileSystemManager);
            var validator = new InstallValidator(windowsInstallerWrapper, registryManager, fileSystemManager);

            switch (commandLine.LaunchOperation)
            {
                case CommandLineInstallOperationEnum.Install:
                    // The validation result is kept because Install needs its UninstallOldPatch
                    // flag; Finish still refuses to run the operation if IsValid is false.
                    var install = validator.ValidateSilentInstall(manifest);
                    // The second argument is false on this silent path and true on the window path
                    // below.
                    Finish(install, () => installer.Install(manifest, false, commandLine.StartServices, install.UninstallOldPatch));
                    break;
                case CommandLineInstallOperationEnum.Uninstall:
                    Finish(validator.ValidateUninstall(manifest), () => installer.Uninstall(manifest, false, commandLine.StartServices));
                    break;
                case CommandLineInstallOperationEnum.Unpack:
                    // Unpack has no validation step, so Finish gets a configuration that is
                    // already marked valid.
                    Finish(new InstallConfiguration { IsValid = true }, () => installer.UnpackPayload(manifest, commandLine.UnpackPath));
                    break;
                default:
                    // Any other launch operation takes the window path.
                    var configuration = validator.ValidateUiInstall(manifest);
                    var prerequisiteValidator = new PrerequisiteValidator(registryManager, systemDependencyManager);
                    // The checks are wrapped in a function so the same list can be built now and
                    // again on each timer tick: risky processes first, then the state of every
                    // service named in the manifest.
                    System.Func<List<ValidationMessageEntity>> checkPrerequisites = () =>
                    {
                        var found = prerequisiteValidator.DetectRiskyProcesses();
                        found.AddRange(prerequisiteValidator.DoServiceStateValidation(manifest.Services.Select(x => x.Name).ToList()));
                        return found;
                    };
                    var messages = checkPrerequisites();
                    var uiConfiguration = new InitInstallUiConfiguration
                    {
                        IsInstall = configuration.InstallOperation == InstallOperation.Install,
                        InitialValidationMessageEntities = messages,
                        ProductName = manifest.ProductBaseName,
                        BaselineVersion = manifest.BaselineVersion,
                        Version = manifest.Version,
                        DisplayName = manifest.DisplayName,
                        UninstallOlderPatch = configuration.UninstallOldPatch,
                        ViewType = configuration.IsValid ? ViewTypes.Install : ViewTypes.Failure,
                        ErrorMessage = configuration.Message
                    };
                    // Apply runs the operation on a thread-pool task so the UI thread stays free,
                    // and the result goes back to the views through RaiseInstallationFinished.
                    messageManager.UiApplyReceived += (s, a) => Task.Run(() =>
                    {
                        // IsInstall was set from the validator's InstallOperation before the
                        // window opened, so Apply performs the operation that was validated.
                        var result = uiConfiguration.IsInstall
                            ? installer.Install(manifest, true, false, configuration.UninstallOldPatch)
                            : installer.Uninstall(manifest, true);
                        messageManager.RaiseInstallationFinished(uiConfiguration.IsInstall, manifest.DisplayName,
                            uiConfiguration.ProductName, result.Success, result.ErrorMessage, result.Warning);
                    });
                    // While the prerequisite screen is shown, the checks run again every few seconds, so
                    // closing a risky program or enabling a service unblocks Next.
                    var prerequisiteTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(3) };
                    // Each tick rebuilds the list and pushes it to the view; the timer stops when
                    // the user goes to the welcome view or cancels.
                    prerequisiteTimer.Tick += (s, a) => messageManager.RaiseUpdatePrerequisites(checkPrerequisites());
                    messageManager.NavigateToWelcomeViewReceived += (s, a) => prerequisiteTimer.Stop();
                    messageManager.UiCancelledReceived += (s, a) => prerequisiteTimer.Stop();
                    ShowWindow(messageManager, uiConfiguration);
                    // The timer starts only when validation passed; on the Failure view it never
                    // runs.
                    if (uiConfiguration.ViewType == ViewTypes.Install) prerequisiteTimer.Start();
                    break;
            }
        }

        /// <summary>
        /// Runs a silent operation when its validation passed, and ends with 0 on success, else 1.
        /// </summary>
        private void Finish(InstallConfiguration configuration, System.Func<InstallationResult> operation)
        {
            // A failed validation is logged and ends the process with 1 before the operation is
            // invoked.
            if (!configuration.IsValid)
            {
                Logger.AppendToLog("Error! " + configuration.Message);
                Shutdown(1);
                return;
            }

            // The operation runs synchronously on the startup thread; Shutdown then exits with 0
            // on success and 1 on failure.
            var result = operation();
            Logger.AppendToLog(result.Success ? "Done." : "Error! " + result.ErrorMessage);
            Shutdown(result.Success ? 0 : 1);
        }

        private void ShowWindow(MessageManager messageManager, InitInstallUiConfiguration uiConfiguration)
        {
            ViewModelLocator.MessageManager = messageManager;
            var locator = new ViewModelLocator();
            locator.MainViewModel.Initialize(uiConfiguration);
            // Cancelling, finishing and closing the window all call Shutdown with no argument, so
            // each of them ends the process with exit code 0.
            messageManager.UiCancelledReceived += (s, a) => Shutdown();
            messageManager.UiFinishedReceived += (s, a) => Shutdown();
            var window = new MainWindow { DataContext = locator.MainViewModel };
            // The progress screen has no cancel: the window stays open until the installation has finished.
            window.Closing += (s, a) => a.Cancel = locator.MainViewModel.ActiveViewModel == locator.ProgressViewModel;
            window.Closed += (s, a) => Shutdown();
            window.Show();
        }
    }
}
