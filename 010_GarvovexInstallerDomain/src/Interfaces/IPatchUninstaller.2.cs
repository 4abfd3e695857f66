/*
 * Uninstalls an old patch and reports the outcome as a boolean.
 */
namespace Garvovex.Installer.Domain.Interfaces
{
    public interface IPatchUninstaller
    {
        bool UninstallOldPatch();
    }
}
