/*
 * Contract for the prerequisite screen: its list of item view models, Next and Cancel commands,
 * and a call that seeds the list with validation results known at start.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight.Command;
using Garvovex.Installer.Utility.Prerequisite;
using System.Collections.ObjectModel;

namespace Garvovex.Installer.UI.ViewModels
{
    public interface IPrerequisiteViewModel
    {
        ObservableCollection<PrerequisiteItemViewModel> PrerequisiteItemViewModels { get; set; }

        RelayCommand NextCommand { get; set; }
        RelayCommand CancelCommand { get; set; }
        void SetInitialPrerequisiteMessages(List<ValidationMessageEntity> validationMessageEntities);
    }
}
