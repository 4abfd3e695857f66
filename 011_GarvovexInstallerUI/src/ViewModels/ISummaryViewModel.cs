/*
 * Lets the progress screen fill the summary screen with the outcome before showing it.
 */
namespace Garvovex.Installer.UI.ViewModels
{
    public interface ISummaryViewModel
    {
        void PopulateSummaryView(bool isInstall, string displayName, string productName, bool success, string errorMessage, bool warning);
    }
}
