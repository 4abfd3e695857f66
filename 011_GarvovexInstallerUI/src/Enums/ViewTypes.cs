/*
 * Names the three views the installer window can open with.
 */
namespace Garvovex.Installer.UI.Enums
{
    public enum ViewTypes
    {
        Install,
        Failure,
        Help
    }
}
