/*
 * Wraps the machine name, environment variables, the executing path, process checks and program
 * launch.
 */
namespace Garvovex.Installer.Utility.Interfaces
{
    public interface ISystemDependencyManager
    {
        string GetMachineName();

        string GetEnvironmentVariable(string name);

        string GetExecutingFilePath();

        bool IsProcessRunning(string processName);

        void LaunchProgram(string path);
    }
}
