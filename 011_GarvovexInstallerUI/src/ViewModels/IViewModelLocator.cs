/*
 * Gives each view model access to the others and to one shared message manager, so they can switch
 * the main view and exchange messages without constructing each other.
 */
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.UI.ViewModels
{
    public interface IViewModelLocator
    {
        IMainViewModel MainViewModel { get; set; }
        IPrerequisiteViewModel PrerequisiteViewModel { get; set; }
        IWelcomeViewModel WelcomeViewModel { get; set; }
        IProgressViewModel ProgressViewModel { get; set; }
        ISummaryViewModel SummaryViewModel { get; set; }
        IHelpViewModel HelpViewModel { get; set; }
        IMessageManager GetMessageManager();
    }
}
