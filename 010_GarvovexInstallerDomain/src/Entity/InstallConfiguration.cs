/*
 * Outcome of install validation: whether it passed, a message, the chosen operation, and whether
 * an old patch should be uninstalled first.
 */
namespace Garvovex.Installer.Domain.Entity
{
    public class InstallConfiguration
    {
        public bool IsValid { get; set; }
        
        public string Message { get; set; }

        public bool UninstallOldPatch { get; set; }

        public InstallOperation InstallOperation;

    }
    public enum InstallOperation
    {
        Install,
        Uninstall,
        Unpack,
    }
}
