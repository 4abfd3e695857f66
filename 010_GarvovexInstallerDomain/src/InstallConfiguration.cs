/*
 * Holds a validator's verdict: which operation to run, whether it may proceed, and why not.
 */
namespace Garvovex.Installer.Domain
{
    public class InstallConfiguration
    {
        public InstallOperation InstallOperation;

        public bool IsValid { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Set true only for valid upgrades, where the older installed patch must be removed first.
        /// </summary>
        public bool UninstallOldPatch { get; set; }
    }
}
