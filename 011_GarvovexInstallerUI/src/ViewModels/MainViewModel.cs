/*
 * Holds the screen the single window shows, and picks it once from the start-up configuration.
 * Initialize takes the other view models from the locator. It fills the chosen one with the
 * configuration's values and assigns it to ActiveViewModel. That setter raises the change
 * notification the window binds to.
 */
using GalaSoft.MvvmLight;
using Garvovex.Installer.Localization;
using Garvovex.Installer.UI.Entities;
using Garvovex.Installer.UI.Enums;

namespace Garvovex.Installer.UI.ViewModels
{
    /// <summary>
    /// Host of the window: ActiveViewModel is the screen shown.
    /// </summary>
    public class MainViewModel : ViewModelBase, IMainViewModel
    {
        private readonly IViewModelLocator _locator;
        private object _activeViewModel;

        public object ActiveViewModel
        {
            get { return _activeViewModel; }
            set { Set(ref _activeViewModel, value); }
        }

        public string GarvovexSenseLogoText { get; set; }

        public MainViewModel(IViewModelLocator locator)
        {
            _locator = locator;
            GarvovexSenseLogoText = CommonStrings.GARVOVEX_SENSE_LOGO_TEXT;
        }

        /// <summary>
        /// Install opens the prerequisites (the welcome screen follows them), Failure the summary
        /// with the error, Help the help text.
        /// </summary>
        public void Initialize(InitInstallUiConfiguration initInstallUiConfiguration)
        {
            var c = initInstallUiConfiguration;
            switch (c.ViewType)
            {
                case ViewTypes.Install:
                    // For Install the welcome screen is filled here as well, before it is reached,
                    // although only the prerequisite screen becomes active now.
                    _locator.PrerequisiteViewModel.SetInitialPrerequisiteMessages(c.InitialValidationMessageEntities);
                    _locator.WelcomeViewModel.SetInstallationOperation(c.IsInstall, c.DisplayName, c.ProductName, c.UninstallOlderPatch, c.Version, c.BaselineVersion);
                    ActiveViewModel = _locator.PrerequisiteViewModel;
                    break;
                case ViewTypes.Failure:
                    _locator.SummaryViewModel.PopulateSummaryView(c.IsInstall, c.DisplayName, c.ProductName, false, c.ErrorMessage, false);
                    ActiveViewModel = _locator.SummaryViewModel;
                    break;
                // Any other view type, including values the enum may gain later, ends on the help
                // screen.
                default:
                    ActiveViewModel = _locator.HelpViewModel;
                    break;
            }
        }
    }
}
