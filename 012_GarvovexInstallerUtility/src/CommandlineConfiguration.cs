/*
 * Holds the parsed installer arguments: chosen operation, service-start flag, and optional log and
 * unpack paths.
 */
namespace Garvovex.Installer.Utility
{
    public class CommandlineConfiguration
    {
        public CommandLineInstallOperationEnum LaunchOperation { get; set; }

        public bool StartServices { get; set; }

        public string LogPath { get; set; }
        public string UnpackPath { get;  set; }
    }
}
