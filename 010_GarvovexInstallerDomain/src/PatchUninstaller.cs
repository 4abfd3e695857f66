/*
 * Looks up the installed patch through the registry manager, runs its uninstall command with the
 * argument "uninstall" and waits for that process to end. It then queries the registry a second
 * time to confirm the patch is gone. Success needs both a zero exit code and the second lookup
 * returning null. Each step, including failures, is written to the log, and any error reaches the
 * caller only as false.
 */
using System;
using System.Diagnostics;
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using Garvovex.Installer.Utility.Registration;

namespace Garvovex.Installer.Domain
{
    public class PatchUninstaller : IPatchUninstaller
    {
        private readonly IRegistryManager _registryManager;

        public PatchUninstaller(IRegistryManager registryManager)
        {
            _registryManager = registryManager;
        }

        /// <summary>
        /// Returns true only when the uninstall process exits with 0 and a second lookup of the
        /// same name returns null. A nonzero exit, or an entry that is still present, logs an error
        /// and returns false.
        /// </summary>
        public bool UninstallOldPatch()
        {
            var installedPatch = _registryManager.GetRelatedInstallation("GarvovexSenseEnterprisePatch");

            Logger.AppendToLog($"Uninstalling old Patch '{installedPatch.Name}' with version '{installedPatch.Version}'.");
            var exitCode = UninstallSilent(installedPatch);
            if (exitCode == 0)
            {
                Logger.AppendToLog("Uninstall process exited successfully.");
                // The registry is read again because a zero exit code alone does not show that the
                // entry was removed.
                if (_registryManager.GetRelatedInstallation("GarvovexSenseEnterprisePatch") == null)
                {
                    Logger.AppendToLog("GarvovexSenseEnterprisePatch is not installed.");
                    return true;
                }
            }

            Logger.AppendToLog($"Error! Uninstall of old Patch '{installedPatch.Name}' with version '{installedPatch.Version}' failed.");
            return false;
        }

        /// <summary>
        /// Returns the process exit code, or -1 if Process.Start returns null or any exception
        /// occurs before ExitCode is read.
        /// </summary>
        private int UninstallSilent(InstallerEntity installerEntity)
        {
            var exitCode = -1;
            try
            {
                var installCmd = installerEntity.UninstallString.Replace('"', ' ').Trim();
                var arg = "uninstall";
                Logger.AppendToLog($"Uninstalling '{installCmd}' with uninstallcommand '{arg}'.");
                Process uninstallationProcess = Process.Start(installCmd, arg);

                if (uninstallationProcess != null)
                {
                    // An already exited process is only logged; the code still waits on it and
                    // reads its ExitCode.
                    if (uninstallationProcess.HasExited)
                    {
                        Logger.AppendToLog($"Uninstall: uninstallationProcess '{uninstallationProcess.ProcessName}' has already exited.");
                    }
                    Logger.AppendToLog("Uninstall process started.");
                    Logger.AppendToLog($"Waiting for exit on uninstall process '{uninstallationProcess.ProcessName}' with PID '{uninstallationProcess.Id}'.");
                    // WaitForExit has no timeout, so this call blocks until the uninstaller ends.
                    uninstallationProcess.WaitForExit();
                    exitCode = uninstallationProcess.ExitCode;
                }
            }

            catch (Exception e)
            {
                // exitCode is always -1 here, because it is assigned only as the last step of the
                // try.
                Logger.AppendToLog($"Error! Uninstall process exited with exit code '{exitCode}'. Details '{e.Message}'.");
            }

            Logger.AppendToLog($"Uninstall process exited with exit code '{exitCode}'.");

            return exitCode;
        }

    }
}
