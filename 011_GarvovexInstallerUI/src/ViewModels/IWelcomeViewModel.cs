/*
 * Contract for the welcome screen: its Cancel command and a setup call that chooses between
 * install and uninstall wording and action.
 */
using GalaSoft.MvvmLight.Command;

namespace Garvovex.Installer.UI.ViewModels
{
    public interface IWelcomeViewModel
    {
        RelayCommand CancelCommand { get; set; }
        void SetInstallationOperation(bool isInstall, string displayName, string productBaseName, bool isUninstallOldPatch, string patchVersion, string baselineVersion);
    }
}
