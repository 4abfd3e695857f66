/*
 * Outcome of a dry-run check, with the LockedBy text a TryOpen check reports.
 */
namespace Garvovex.Installer.Actions
{
    public class DryRunResult
    {
        public bool Successful { get; set; }
        public string LockedBy { get; set; }
    }
}
