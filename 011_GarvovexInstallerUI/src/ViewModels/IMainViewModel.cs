/*
 * Contract for the main view model: the child view model currently shown, a start-up call taking
 * the initial configuration, and a logo text.
 */
using Garvovex.Installer.UI.Entities;

namespace Garvovex.Installer.UI.ViewModels
{
    public interface IMainViewModel
    {
        /// <summary>
        /// Other view models switch screens by assigning one of the locator's view models here.
        /// </summary>
        object ActiveViewModel { get; set; }
        void Initialize(InitInstallUiConfiguration initInstallUiConfiguration);
        string GarvovexSenseLogoText { get; set; }
    }
}
