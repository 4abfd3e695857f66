/*
 * Backs the help screen, which MainViewModel shows for any view type other than Install or
 * Failure; its texts come from the localized strings, and it closes through the message manager.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.UI.ViewModels
{
    public class HelpViewModel : ViewModelBase, IHelpViewModel
    {
        private readonly IMessageManager _messageManager;

        public string HelpText { get; set; }
        public string CloseButton { get; set; }
        public RelayCommand CloseCommand { get; set; }

        public HelpViewModel(IViewModelLocator locator)
        {
            HelpText = CommonStrings.INVALID_COMMANDLINE_MESSAGE;
            CloseButton = CommonStrings.FINISH_BUTTON_TEXT;
            _messageManager = locator.GetMessageManager();
            // Closing only raises the UI-finished event on the message manager taken from the
            // locator; the command does nothing else itself.
            CloseCommand = new RelayCommand(() => _messageManager.RaiseUiFinished());
        }
    }
}
