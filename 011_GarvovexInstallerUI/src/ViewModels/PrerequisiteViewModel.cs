/*
 * Backs the prerequisite screen, showing validation results as a list of item view models and
 * deciding whether Next can be pressed. Results arrive two ways. SetInitialPrerequisiteMessages
 * appends them once at start, while the message manager's validation event later replaces the
 * whole list. Next sends a navigate message and then makes the welcome screen the main view;
 * Cancel only sends a cancel message. The locator's static message manager must be set before
 * construction, because the constructor subscribes to it at once.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Garvovex.Installer.Localization;
using Garvovex.Installer.UI.Enums;
using Garvovex.Installer.Utility.Interfaces;
using System.Collections.ObjectModel;
using Garvovex.Installer.Utility.Messaging;
using Garvovex.Installer.Utility.Prerequisite;

namespace Garvovex.Installer.UI.ViewModels
{
    public class PrerequisiteViewModel : ViewModelBase, IPrerequisiteViewModel
    {
        private ObservableCollection<PrerequisiteItemViewModel> _prerequisiteItemViewModels;
        private bool _nextButtonEnabled;
        private readonly IViewModelLocator _locator;
        private readonly IMessageManager _messageManager;
        /// <summary>
        /// Dispatcher of the thread that builds this object, kept so the event handler can apply
        /// list changes on that thread whatever thread raises the event.
        /// </summary>
        private System.Windows.Threading.Dispatcher _dispatcher;

        public string Title { get; set; }
        public string Information { get; set; }        
        public ObservableCollection<PrerequisiteItemViewModel> PrerequisiteItemViewModels
        {
            get { return _prerequisiteItemViewModels; }
            // Set raises a property-changed notice, so assigning a new collection makes the view
            // rebind to it.
            set { Set(ref _prerequisiteItemViewModels, value); }
        }

        public string NextButton { get; set; }
        public string CancelButton { get; set; }

        public RelayCommand NextCommand { get; set; }
        public RelayCommand CancelCommand { get; set; }

        public bool NextButtonEnabled
        {
            get { return _nextButtonEnabled; }
            set { Set(ref _nextButtonEnabled, value); }
        }

        public PrerequisiteViewModel(IViewModelLocator locator)
        {
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            Title = CommonStrings.PREREQUISITE_VIEW_TITLE;
            Information = CommonStrings.PREREQUISITE_VIEW_INFORMATION;
            NextButton = CommonStrings.NEXT_BUTTON_TEXT;
            CancelButton = CommonStrings.CANCEL_BUTTON_TEXT;

            NextCommand = new RelayCommand(Next);
            CancelCommand = new RelayCommand(Cancel);

            PrerequisiteItemViewModels = new ObservableCollection<PrerequisiteItemViewModel>();

            _locator = locator;
            _messageManager = _locator.GetMessageManager();
            _messageManager.ValidationMessageEntitiesReceived += UpdatePrerequisites;
        }

        private void UpdatePrerequisites(object sender, UpdatePrerequisitesEventArgs e)
        {
            // Invoke runs the block synchronously on the captured dispatcher, so the event's
            // raiser waits until the list is rebuilt.
            _dispatcher.Invoke(() =>
            {
                // A fresh collection on each update drops every earlier item, including those
                // added by SetInitialPrerequisiteMessages.
                PrerequisiteItemViewModels = new ObservableCollection<PrerequisiteItemViewModel>();

                // Any received entity, whatever its MessageType, disables Next; only an empty list
                // adds the ready-to-install success row and enables it. For example, two entries
                // give two rows and a disabled Next, while zero entries give one success row and
                // an enabled Next.
                if (e.ValidationMessageEntities.Count != 0)
                {
                    e.ValidationMessageEntities.ForEach(x => PrerequisiteItemViewModels.Add(new PrerequisiteItemViewModel(x)));
                    EnableDisableNextButton(true);
                    return;
                }

                PrerequisiteItemViewModels.Add(new PrerequisiteItemViewModel(new ValidationMessageEntity() { MessageType = MessageTypeEnum.Success, Message = CommonStrings.PREREQUISITE_VIEW_INSTALLATION_READY_MESSAGE }));
                EnableDisableNextButton(false);
            });
        }

        private void Cancel()
        {
            _messageManager.RaiseUiCancelled();
        }

        private void Next()
        {
            // The navigate message goes out before the main view switches to the welcome screen.
            _messageManager.RaiseNavigateToWelcomeView();
            _locator.MainViewModel.ActiveViewModel = _locator.WelcomeViewModel;
        }

        public void SetInitialPrerequisiteMessages(List<ValidationMessageEntity> validationMessageEntities)
        {
            // Appends to the existing collection and needs a non-null list; an empty list adds
            // nothing and leaves Next enabled.
            validationMessageEntities.ForEach(x => PrerequisiteItemViewModels.Add(new PrerequisiteItemViewModel(x)));
            // Only Error entries block here: a list with one Error disables Next, a list with no
            // Error entries enables it.
            EnableDisableNextButton(validationMessageEntities.Any(x => x.MessageType == MessageTypeEnum.Error));
        }

        /// <summary>
        /// The parameter means disable, so true turns Next off and false turns it on.
        /// </summary>
        private void EnableDisableNextButton(bool disable)
        {
            if (disable)
            {
                NextButtonEnabled = false;
                return;
            }

            NextButtonEnabled = true;
        }
    }
}
