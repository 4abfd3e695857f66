/*
 * Builds one of each screen view model, passing itself so they can reach each other, and hands out
 * a message manager held in a static property that every locator shares.
 */
using GalaSoft.MvvmLight;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.UI.ViewModels
{
    public class ViewModelLocator : ViewModelBase, IViewModelLocator
    {
        public ViewModelLocator()
        {
            // The four screen view models are built before MainViewModel. Their constructors here
            // only store the locator and read the message manager, and they reach MainViewModel
            // later from commands and events.
            PrerequisiteViewModel = new PrerequisiteViewModel(this);
            WelcomeViewModel = new WelcomeViewModel(this);
            ProgressViewModel = new ProgressViewModel(this);
            SummaryViewModel = new SummaryViewModel(this);
            MainViewModel = new MainViewModel(this);
            HelpViewModel = new HelpViewModel(this);
        }

        public IMainViewModel MainViewModel { get; set; }
        public IPrerequisiteViewModel PrerequisiteViewModel { get; set; }
        public IWelcomeViewModel WelcomeViewModel { get; set; }
        public IProgressViewModel ProgressViewModel { get; set; }
        public ISummaryViewModel SummaryViewModel { get; set; }
        public IHelpViewModel HelpViewModel { get; set; }
        /// <summary>
        /// Must be assigned before a locator is created, because the view model constructors
        /// subscribe to its events.
        /// </summary>
        public static IMessageManager MessageManager { get; set; }

        public IMessageManager GetMessageManager()
        {
            return MessageManager;
        }
    }
}
