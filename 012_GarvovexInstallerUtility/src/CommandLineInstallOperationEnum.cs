/*
 * Operations the installer can be asked to run from its command line.
 */
namespace Garvovex.Installer.Utility
{
    public enum CommandLineInstallOperationEnum
    {
        Install,
        Uninstall,
        Ui,
        Incompatible,
        Unpack,
        Help,
    }
}
