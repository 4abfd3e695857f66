/*
 * Holds the data of one carousel slide, plus a command that opens the slide's link through the
 * shell, in whatever handler is registered for the URI.
 */
using System;
using System.Diagnostics;
using System.Windows.Media;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Garvovex.Installer.UI.ViewModels
{
    /// <summary>
    /// One slide: a picture, a text and a link opened in the browser.
    /// </summary>
    public class ImageCarouselItemViewModel : ViewModelBase
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string LinkTitle { get; set; }
        public Uri LinkUri { get; set; }
        public ImageSource Image { get; set; }
        public RelayCommand OpenLinkCommand { get; }

        public ImageCarouselItemViewModel()
        {
            // UseShellExecute lets Process.Start open a URL instead of looking for an executable
            // by that name; LinkUri is read when the command runs, so it may be set after
            // construction.
            OpenLinkCommand = new RelayCommand(() => Process.Start(new ProcessStartInfo(LinkUri.AbsoluteUri) { UseShellExecute = true }));
        }
    }
}
