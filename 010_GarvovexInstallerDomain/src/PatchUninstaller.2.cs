/*
 * Removes the previously installed patch found in the registry by running its uninstall command
 * and waiting for it to finish. Success is then confirmed by looking the patch up in the registry
 * again. The method returns true only when the process exits with code 0 and that second lookup
 * comes back null.
 */
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Registration;
using System.Diagnostics;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Domain
{
    public class PatchUninstaller : IPatchUninstaller
    {
        private readonly IRegistryManager _registryManager;

        public PatchUninstaller(IRegistryManager registryManager)
        {
            _registryManager = registryManager;
        }

        public bool UninstallOldPatch()
        {
            // Expects a related installation to exist, because its Name and Version are read
            // straight away.
            var oldInstaller = _registryManager.GetRelatedInstallation("GarvovexSenseEnterprisePatch");
            Logger.AppendToLog($"Uninstalling old Patch '{oldInstaller.Name}' with version '{oldInstaller.Version}'.");

            var exitCode = UninstallSilent(oldInstaller);

            if (exitCode == 0)
            {
                Logger.AppendToLog($"Uninstall process exited successfully.");
                // A zero exit code alone is not enough; the registry entry must also be gone.
                if (_registryManager.GetRelatedInstallation("GarvovexSenseEnterprisePatch") == null)
                {
                    Logger.AppendToLog($"GarvovexSenseEnterprisePatch is not installed.");
                    return true;
                }
            }

            Logger.AppendToLog($"Error! Uninstall of old Patch '{oldInstaller.Name}' with version '{oldInstaller.Version}' failed.");
            return false;
        }

        /// <summary>
        /// Returns -1 when no process was started or an exception occurred before the exit code was
        /// read; otherwise it returns the process exit code.
        /// </summary>
        private int UninstallSilent(InstallerEntity installerEntity)
        {
            var result = -1;
            try
            {
                // Every double quote becomes a space and the ends are trimmed, so a quoted path
                // such as "C:\App\setup.exe" becomes the bare path.
                var installCommand = installerEntity.UninstallString.Replace('"', ' ').Trim();
                var unattendedArgs = "uninstall";

                Logger.AppendToLog($"Uninstalling '{installCommand}' with uninstallcommand '{unattendedArgs}'.");

                var uninstallationProcess = Process.Start(installCommand, unattendedArgs);

                if (uninstallationProcess != null)
                {
                    if (uninstallationProcess.HasExited)
                    {
                        Logger.AppendToLog($"Uninstall: uninstallationProcess '{uninstallationProcess.ProcessName}' has already exited.");
                    }
                    Logger.AppendToLog("Uninstall process started.");
                    Logger.AppendToLog($"Waiting for exit on uninstall process '{uninstallationProcess.ProcessName}' with PID '{uninstallationProcess.Id}'.");
                    // Blocks with no timeout until the uninstall process exits.
                    uninstallationProcess.WaitForExit();
                    result = uninstallationProcess.ExitCode;
                }
            }
            catch (System.Exception e)
            {
                // result is still -1 here if the exception came before the exit code was read.
                Logger.AppendToLog($"Error! Uninstall process exited with exit code '{result}'. Details '{e.Message}'.");
            }

            Logger.AppendToLog($"Uninstall process exited with exit code '{result}'.");

            return result;
        }
    }
}
