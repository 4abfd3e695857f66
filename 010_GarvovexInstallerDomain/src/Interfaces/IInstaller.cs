/*
 * Contract for installing, uninstalling and unpacking a payload from a manifest, each of which
 * reports an InstallationResult. Optional flags control the UI, starting services and removing an
 * old patch. Service operations default to a 60-second timeout.
 */
using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Domain.Interfaces
{
    public interface IInstaller
    {
        InstallationResult Install(
            InstallManifest manifest,
            bool hasUi = false, 
            bool startServices = false,
            bool uninstallOldPatch = false, 
            int serviceTimeoutInSeconds = 60);

        InstallationResult Uninstall(
            InstallManifest manifest,
            bool hasUi = false, 
            bool startServices = false, 
            int serviceTimeoutInSeconds = 60);

        InstallationResult UnpackPayload(InstallManifest manifest, string unpackLocation);
    }
}
