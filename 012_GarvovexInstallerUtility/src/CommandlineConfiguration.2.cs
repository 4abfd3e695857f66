/*
 * Plain result of command-line parsing; LogPath and UnpackPath stay null unless a matching
 * "name=value" argument was given.
 */
namespace Garvovex.Installer.Utility
{
    public class CommandlineConfiguration
    {
        public CommandLineInstallOperationEnum LaunchOperation { get; set; }
        public bool StartServices { get; set; }
        public string LogPath { get; set; }
        public string UnpackPath { get; set; }
    }
}
