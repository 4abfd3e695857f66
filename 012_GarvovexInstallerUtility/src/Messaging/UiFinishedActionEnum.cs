/*
 * Two choices, Apply and Cancel, for how the UI finishes.
 */
namespace Garvovex.Installer.Utility.Messaging
{
    public enum UiFinishedActionEnum
    {
        Apply,
        Cancel
    }
}
