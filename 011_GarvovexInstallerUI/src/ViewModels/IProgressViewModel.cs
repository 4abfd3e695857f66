/*
 * Exposes the progress screen's image carousel so the welcome screen can start it when work
 * begins.
 */
namespace Garvovex.Installer.UI.ViewModels
{
    public interface IProgressViewModel
    {
        ImageCarouselViewModel ImageCarouselViewModel { get; set; }
    }
}
