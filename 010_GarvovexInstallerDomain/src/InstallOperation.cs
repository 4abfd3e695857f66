/*
 * Lists the three kinds of operation an installer run can perform.
 */
namespace Garvovex.Installer.Domain
{
    public enum InstallOperation
    {
        Install,
        Uninstall,
        Unpack
    }
}
