/*
 * Data holder for one installed product entry: its name, id, version and uninstall command, all
 * kept as strings.
 */
namespace Garvovex.Installer.Utility.Registration
{
    public class InstallerEntity
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public string UninstallString { get; set; }
    }
}
