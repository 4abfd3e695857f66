/*
 * Copies the type and text of one validation message into a row the prerequisite screen binds to;
 * the values are read once, at construction, so later changes to the entity do not show.
 */
using GalaSoft.MvvmLight;
using Garvovex.Installer.Utility.Prerequisite;

namespace Garvovex.Installer.UI.ViewModels
{
    /// <summary>
    /// One row of the prerequisite screen.
    /// </summary>
    public class PrerequisiteItemViewModel : ViewModelBase
    {
        public MessageTypeEnum MessageType { get; set; }
        public string Message { get; set; }

        public PrerequisiteItemViewModel(ValidationMessageEntity validationMessageEntity)
        {
            MessageType = validationMessageEntity.MessageType;
            Message = validationMessageEntity.Message;
        }
    }
}
