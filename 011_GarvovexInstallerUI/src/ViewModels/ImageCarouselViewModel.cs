/*
 * Cycles a carousel through its slides. A DispatcherTimer calls NextImage on each tick, using the
 * Interval set before Start. NextImage moves an index round ImageItems and publishes that slide as
 * CurrentImage, with a change notification. Nothing is shown until the first tick or a direct
 * NextImage call.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using GalaSoft.MvvmLight;

namespace Garvovex.Installer.UI.ViewModels
{
    /// <summary>
    /// Shows the slides in turn, one every Interval once started.
    /// </summary>
    public class ImageCarouselViewModel : ViewModelBase
    {
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private ImageCarouselItemViewModel _currentImage;
        /// <summary>
        /// Starts at -1 so that the first NextImage lands on item 0.
        /// </summary>
        private int _index = -1;

        public TimeSpan Interval { get; set; }
        public ObservableCollection<ImageCarouselItemViewModel> ImageItems { get; } = new ObservableCollection<ImageCarouselItemViewModel>();

        public ImageCarouselItemViewModel CurrentImage
        {
            get { return _currentImage; }
            set { Set(ref _currentImage, value); }
        }

        public ImageCarouselViewModel()
        {
            _timer.Tick += (s, e) => NextImage();
        }

        public void NextImage()
        {
            if (ImageItems.Count == 0) return;
            // Wraps around: with 3 items the index runs 0, 1, 2, 0, and the modulo keeps it in
            // range even after items are removed.
            _index = (_index + 1) % ImageItems.Count;
            CurrentImage = ImageItems[_index];
        }

        public void Start()
        {
            // Interval is copied only here, so a later change takes effect only when Start is
            // called again.
            _timer.Interval = Interval;
            _timer.Start();
        }
    }
}
