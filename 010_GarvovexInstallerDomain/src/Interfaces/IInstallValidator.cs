/*
 * Checks a manifest before a UI install, a silent install or an uninstall, and returns an
 * InstallConfiguration describing the result.
 */
using Garvovex.Installer.Domain.Entity;

namespace Garvovex.Installer.Domain.Interfaces
{
    public interface IInstallValidator
    {
        InstallConfiguration ValidateUiInstall(InstallManifest installManifest);

        InstallConfiguration ValidateSilentInstall(InstallManifest manifest);

        InstallConfiguration ValidateUninstall(InstallManifest manifest);

    }
}
