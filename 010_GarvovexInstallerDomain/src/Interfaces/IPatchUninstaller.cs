/*
 * Removes a previously installed patch and reports whether the removal succeeded.
 */
namespace Garvovex.Installer.Domain.Interfaces
{
    public interface IPatchUninstaller
    {
        bool UninstallOldPatch();
    }
}
