/*
 * Declares installing, uninstalling, or unpacking a manifest's payload to a location, each
 * returning an InstallationResult.
 */
namespace Garvovex.Installer.Domain.Interfaces
{
    using Garvovex.Installer.Domain.Entity;

    public interface IInstaller
    {
        /// <summary>
        /// All three flags default to false, so a bare call requests none of these behaviours.
        /// </summary>
        InstallationResult Install(InstallManifest manifest, bool hasUi = false, bool startServices = false, bool uninstallOldPatch = false);
        InstallationResult Uninstall(InstallManifest manifest, bool hasUi = false, bool startServices = false);
        InstallationResult UnpackPayload(InstallManifest manifest, string unpackLocation);
    }
}
