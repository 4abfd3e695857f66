/*
 * Severity and outcome levels, from Unknown to Success, for prerequisite messages.
 */
namespace Garvovex.Installer.Utility.Prerequisite
{
    public enum MessageTypeEnum
    {
        Unknown,
        Information,
        Warning,
        Error,
        Failure,
        Success
    }
}
