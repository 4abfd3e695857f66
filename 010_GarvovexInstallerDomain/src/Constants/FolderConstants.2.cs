/*
 * Holds a shared string key that names the install directory setting.
 */
namespace Garvovex.Installer.Domain.Constants
{
    public class FolderConstants
    {
        public const string INSTALLDIR = "InstallDir";
    }
}
