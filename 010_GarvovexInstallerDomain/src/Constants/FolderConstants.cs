/*
 * Key name for the install directory folder, the only constant here.
 */
namespace Garvovex.Installer.Domain.Constants
{
    public class FolderConstants
    {
        public const string Installdir = "InstallDir";
    }
}
