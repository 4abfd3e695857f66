/*
 * Backs the final screen. PopulateSummaryView picks a result title and explanation from three
 * things: install or uninstall, success or not, and whether a failure counts as a warning. It
 * shows a log link on anything short of success. A separate rollback-failure message from the
 * message manager shows an extra error text. Finish sends a finished message, and the log link
 * opens the path from Logger.GetLogPath through SystemDependencyManager.LaunchProgram. Its display
 * properties are plain auto-properties and raise no change notices.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.UI.ViewModels
{
    public class SummaryViewModel : ViewModelBase, ISummaryViewModel
    {
        private IViewModelLocator _locator;
        private readonly IMessageManager _messageManager;
        private ISystemDependencyManager _systemDependencyManager;

        public string FinishButtonText { get; set; }

        public string ResultText { get; set; }

        public string ResultTextExplanation { get; set; }

        public Visibility LogLinkVisibility { get; set; }

        public string PreLogLinkText { get; set; }
        public string LogLinkText { get; set; }

        public string ErrorText { get; set; }
        public Visibility ErrorVisibility { get; set; }

        public RelayCommand LinkClick { get; set; }
        public RelayCommand FinishCommand { get; set; }

        public SummaryViewModel(IViewModelLocator locator)
        {
            FinishButtonText = CommonStrings.FINISH_BUTTON_TEXT;
            // The log link and the error text start hidden; PopulateSummaryView and the rollback
            // handler are the only code here that shows them.
            LogLinkVisibility = Visibility.Collapsed;

            LinkClick = new RelayCommand(LaunchLog);
            FinishCommand = new RelayCommand(Finish);

            ErrorVisibility = Visibility.Collapsed;

            _locator = locator;
            _messageManager = _locator.GetMessageManager();
            // Created directly, not taken from the locator.
            _systemDependencyManager = new SystemDependencyManager();

            // Subscribed at construction, so a rollback failure is recorded even if it arrives
            // before PopulateSummaryView. That method never touches ErrorVisibility or ErrorText,
            // so either order keeps the error shown.
            _messageManager.RollbackFailedReceived += SetRollbackError;
        }

        private void SetRollbackError(object sender, EventArgs e)
        {
            ErrorVisibility = Visibility.Visible;
            ErrorText = CommonStrings.SUMMARY_VIEW_ROLLBACK_FAILED_TEXT;
        }

        private void Finish()
        {
            _messageManager.RaiseUiFinished();
        }

        public void PopulateSummaryView(bool isInstall, string displayName, string productName, bool success, string errorMessage, bool warning)
        {
            // Success formats the success text with productName for an install and with
            // displayName for an uninstall. Failure uses errorMessage as the explanation, under
            // the success title when warning is true and under the failed title otherwise.
            if (isInstall)
            {
                if (success)
                {
                    ResultText = CommonStrings.SUMMARY_VIEW_INSTALLATION_SUCCESSFUL_TITLE;
                    ResultTextExplanation = string.Format(CommonStrings.SUMMARY_VIEW_INSTALLATION_SUCCESSFUL_TEXT, productName);
                }
                else
                {
                    // Example: an install with success false and warning true shows the
                    // installation-successful title, errorMessage as explanation, and the log
                    // link, since the link depends on success alone.
                    if (warning)
                    {
                        ResultText = CommonStrings.SUMMARY_VIEW_INSTALLATION_SUCCESSFUL_TITLE;
                    }
                    else
                    {
                        ResultText = CommonStrings.INSTALLATION_FAILED_TITLE;
                    }
                    
                    ResultTextExplanation = errorMessage;
                }
            }
            else
            {
                if (success)
                {
                    ResultText = CommonStrings.SUMMARY_VIEW_UNINSTALLATION_SUCCESSFUL_TITLE;
                    ResultTextExplanation = string.Format(CommonStrings.SUMMARY_VIEW_UNINSTALLATION_SUCCESSFUL_TEXT, displayName);
                }
                else
                {
                    if (warning)
                    {
                        ResultText = CommonStrings.SUMMARY_VIEW_UNINSTALLATION_SUCCESSFUL_TITLE;
                    }
                    else
                    {
                        ResultText = CommonStrings.SUMMARY_VIEW_UNINSTALLATION_FAILED_TITLE;
                    }
                    ResultTextExplanation = errorMessage;
                }
            }

            // Keyed on success only, so warning outcomes also get the log link.
            if (!success)
            {
                LogLinkVisibility = Visibility.Visible;
                PreLogLinkText = CommonStrings.INSTALLATION_FAILURE_LOG_PRE_LINK_TEXT;
                LogLinkText = CommonStrings.INSTALLATION_FAILURE_LOG_LINK_TEXT;
            }
        }

        private void LaunchLog()
        {
            _systemDependencyManager.LaunchProgram(Logger.GetLogPath());
        }
    }
}
