/*
 * Windows Installer queries by upgrade or product code: install folder, installed state, installed
 * version and other patches.
 */
using System;
namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IWindowsInstallerWrapper
    {
        string GetInstallDir(string upgradeCode);
        bool IsProductInstalled(string productCode);
        Version GetInstalledVersion(string upgradeCode);
        bool OtherPatchInstalled(string patchCode);
    }
}
