/*
 * Turns raw command-line arguments into a CommandlineConfiguration.
 */
namespace Garvovex.Installer.Utility.Interfaces
{
    public interface ICommandLineManager
    {
        CommandlineConfiguration HandleCommandLine(string[] commandLineArguments);
    }
}
