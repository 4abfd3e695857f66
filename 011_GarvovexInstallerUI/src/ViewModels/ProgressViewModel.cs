/*
 * Backs the progress screen. It turns step messages from the message manager into a whole-number
 * percentage, shows the current progress text and runs a three-slide image carousel that changes
 * every 15 seconds. The total step count has to arrive before step updates, since each update
 * divides the running count by it. When the finished message arrives, it fills the summary view
 * model and makes it the main view.
 */
using System;
using System.Windows.Media.Imaging;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Garvovex.Installer.Localization;
using Garvovex.Installer.UI.Enums;
using Garvovex.Installer.Utility.Interfaces;
using System.Resources;
using Garvovex.Installer.Utility.Messaging;

namespace Garvovex.Installer.UI.ViewModels
{
    public class ProgressViewModel : ViewModelBase, IProgressViewModel
    {
        private int _installValue;
        private string _progressType;
        private readonly IViewModelLocator _locator;
        private readonly ResourceManager _resourceManager;
        private IMessageManager _messageManager;
        private int _totalSteps;
        /// <summary>
        /// Count of step messages received so far; InstallValue is derived from this and
        /// _totalSteps.
        /// </summary>
        private int _actualInstallValue;

        public string ProgressType
        {
            get { return _progressType; }
            set { Set(ref _progressType, value); }
        }

        public string CurrentPackage { get; set; }

        public ImageCarouselViewModel ImageCarouselViewModel { get; set; }

        public int InstallValue
        {
            get { return _installValue; }
            set
            {
                Set(ref _installValue, value);
            }
        }

        public ProgressViewModel(IViewModelLocator locator)
        {
            InstallValue = 0;
            _actualInstallValue = 0;
            _locator = locator;
            _messageManager = _locator.GetMessageManager();

            _messageManager.InstallationFinishedReceived += HandleInstallationFinished;
            _messageManager.TotalProgressStepsReceived += HandleTotalProgressSteps;
            _messageManager.UpdateProgressReceived += HandleUpdateProgress;
            _messageManager.UpdateProgressTextReceived += HandleUpdateProgressText;

            _resourceManager = CommonStrings.ResourceManager;

            ImageCarouselViewModel = new ImageCarouselViewModel { Interval = TimeSpan.FromSeconds(15) };

            BuildImageCarouselItems();
        }

        private void BuildImageCarouselItems()
        {
            // Builds three slides, i from 1 to 3, each with texts and link from resource keys
            // containing that number and an image from a pack URI in the Garvovex.Installer.UI
            // assembly.
            for (var i = 1; i < 4; i++)
            {
                // The Uri constructor throws on a null string, so a missing link resource for any
                // slide stops this constructor.
                var item = new ImageCarouselItemViewModel
                {
                    Title = _resourceManager.GetString($"PROGRESS_VIEW_SLIDE{i}_TITLE"),
                    Description = _resourceManager.GetString($"PROGRESS_VIEW_SLIDE{i}_DESCRIPTION"),
                    LinkTitle = _resourceManager.GetString($"PROGRESS_VIEW_SLIDE{i}_BUTTON_TITLE"),
                    LinkUri = new Uri(_resourceManager.GetString($"PROGRESS_VIEW_SLIDE{i}_LINK")),
                    Image = new BitmapImage(new Uri($"pack://application:,,,/Garvovex.Installer.UI;component/Install_Images/Progress-Slide-{i}.png"))
                };

                ImageCarouselViewModel.ImageItems.Add(item);
            }

            ImageCarouselViewModel.NextImage();
        }

        private void HandleUpdateProgress(object sender, EventArgs e)
        {
            _actualInstallValue++;
            // The cast to double comes before dividing, since integer division would give 0 until
            // the final step.
            var progress = (double)_actualInstallValue / _totalSteps;
            // Convert.ToInt32 rounds halves to even: 1 of 8 steps gives 12.5 and shows 12, while 3
            // of 8 gives 37.5 and shows 38.
            InstallValue = Convert.ToInt32(progress * 100);
        }

        private void HandleTotalProgressSteps(object sender, TotalProgressStepsEventArgs e)
        {
            // Replaces the total but keeps the running count, so steps already received count
            // toward the new total.
            _totalSteps = e.TotalSteps;
        }

        private void HandleInstallationFinished(object sender, InstallationFinishedEventArgs e)
        {
            // The summary is filled before it is shown, because its display properties are plain
            // auto-properties that raise no change notices.
            _locator.SummaryViewModel.PopulateSummaryView(e.IsInstall, e.DisplayName, e.ProductName, e.Result, e.ErrorMessage, e.Warning);
            _locator.MainViewModel.ActiveViewModel = _locator.SummaryViewModel;
        }

        private void HandleUpdateProgressText(object sender, UpdateProgressTextEventArgs e)
        {
            ProgressType = e.ProgressText;
        }
    }
}
