/*
 * Turns an install manifest into an install configuration, with separate validation for UI
 * installs, non-UI installs and uninstalls.
 */
namespace Garvovex.Installer.Domain.Interfaces
{
    using Garvovex.Installer.Domain.Entity;

    public interface IInstallValidator
    {
        InstallConfiguration ValidateUiInstall(InstallManifest installManifest);
        InstallConfiguration ValidateInstall(InstallManifest manifest);
        InstallConfiguration ValidateUninstall(InstallManifest manifest);
    }
}
