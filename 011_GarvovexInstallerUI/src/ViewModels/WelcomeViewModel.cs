/*
 * Backs the welcome screen, whose single quick-action button starts either an install or an
 * uninstall. SetInstallationOperation must run before the screen is used. It resets the texts and
 * builds QuickInstallCommand for the chosen operation. For installs, it also adds a note when an
 * older patch will be removed, plus a warning naming the latest patch for the baseline when one is
 * found. Either action sends an apply message, switches the main view to the progress screen and
 * starts its carousel; Cancel only sends a cancel message.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Garvovex.Installer.Localization;
using Garvovex.Installer.UI.Enums;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using Garvovex.Installer.Utility.VersionInfo;

namespace Garvovex.Installer.UI.ViewModels
{
    public class WelcomeViewModel : ViewModelBase, IWelcomeViewModel
    {
        private readonly IViewModelLocator _locator;
        private readonly IMessageManager _messageManager;

        public Visibility WarningGridVisibility { get; set; }
        public string WarningText { get; set; }

        public string CloseApplicationsText { get; set; }

        public string QuickActionButtonTitleText { get; set; }
        public string QuickActionButtonContentText { get; set; }
        /// <summary>
        /// Null until SetInstallationOperation runs, because the constructor does not create it.
        /// </summary>
        public RelayCommand QuickInstallCommand { get; set; }
        public RelayCommand CancelCommand { get; set; }
        public string CancelButton { get; set; }

        public WelcomeViewModel(IViewModelLocator locator)
        {
            CancelButton = CommonStrings.CANCEL_BUTTON_TEXT;
            CancelCommand = new RelayCommand(Cancel);
            _locator = locator;
            _messageManager = _locator.GetMessageManager();
        }

        private void Cancel()
        {
            _messageManager.RaiseUiCancelled();
        }

        private void Install()
        {
            _messageManager.RaiseUiApply();
            _locator.MainViewModel.ActiveViewModel = _locator.ProgressViewModel;
            _locator.ProgressViewModel.ImageCarouselViewModel.Start();
        }

        private void Uninstall()
        {
            _messageManager.RaiseUiApply();
            _locator.MainViewModel.ActiveViewModel = _locator.ProgressViewModel;
            _locator.ProgressViewModel.ImageCarouselViewModel.Start();
        }

        public void SetInstallationOperation(bool isInstall, string displayName, string productBaseName, bool isUninstallOldPatch, string patchVersion, string baselineVersion)
        {
            // The warning text and its visibility are reset on every call, so an earlier install
            // setup does not carry into a later uninstall.
            CloseApplicationsText = CommonStrings.WELCOME_VIEW_INSTALL_INFO_TEXT;
            WarningText = string.Empty;
            WarningGridVisibility = Visibility.Collapsed;

            if (isInstall)
            {
                QuickInstallCommand = new RelayCommand(Install);
                QuickActionButtonTitleText = CommonStrings.WELCOME_VIEW_QUICK_INSTALL_BUTTON_TITLE;
                // Argument 0 of the format is productBaseName and argument 1 is displayName.
                QuickActionButtonContentText = string.Format(
                    CommonStrings.WELCOME_VIEW_QUICK_INSTALL_BUTTON_CONTENT,
                    productBaseName,
                    displayName);
                if (isUninstallOldPatch)
                {
                    // The old-patch note is appended to the formatted text after a single space.
                    QuickActionButtonContentText = QuickActionButtonContentText + " " + CommonStrings.OLD_PATCH_INSTALLED_AND_WILL_BE_REMOVED;
                }

                var latestPatchName = GetLatestPatchNameForBaseline(baselineVersion);

                // An empty name, which also results from any lookup failure, leaves the warning
                // hidden.
                if (!string.IsNullOrEmpty(latestPatchName))
                {
                    WarningText = string.Format(
                        CommonStrings.WELCOME_VIEW_NEED_TO_BE_ON_LATEST_PATCH_WARNING,
                        latestPatchName);

                    WarningGridVisibility = Visibility.Visible;
                }
            }
            else
            {
                // Uninstall formats only displayName and never shows the patch warning.
                QuickInstallCommand = new RelayCommand(Uninstall);
                QuickActionButtonTitleText = CommonStrings.WELCOME_VIEW_QUICK_UNINSTALL_BUTTON_TITLE;
                QuickActionButtonContentText = string.Format(
                    CommonStrings.WELCOME_VIEW_QUICK_UNINSTALL_BUTTON_CONTENT,
                    displayName);
            }
        }

        /// <summary>
        /// Scans every patch entry and keeps the name of the last one, in list order, whose
        /// baseline equals the given version, so with several matches the later entry wins; with no
        /// match the result is empty.
        /// </summary>
        private string GetLatestPatchNameForBaseline(string baselineVersion)
        {
            var latestPatchName = string.Empty;

            // Any exception from creating the helper, loading the patch list or comparing versions
            // ends the search and returns whatever name was found before it, often empty.
            try
            {
                IPatchInfoHelper patchInfoHelper = new PatchInfoHelper();

                var allPatchInfo = patchInfoHelper.CreatePatchPreRequisiteInfoList();

                foreach (var patchInfo in allPatchInfo)
                {
                    // The version string is parsed on each pass; a null or malformed string throws
                    // here on the first entry, and the catch turns that into an empty result.
                    if (patchInfo.BaselineVersion.Equals(new Version(baselineVersion)))
                    {
                        latestPatchName = patchInfo.Name;
                    }
                }
            }
            catch (Exception)
            {}

            return latestPatchName;
        }
    }
}
