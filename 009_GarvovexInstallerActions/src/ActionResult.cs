/*
 * Results of patch actions: a run gives success and a revert flag, a dry run success and lock
 * holder.
 */
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Actions
{
    public class ActionResult
    {
        public bool Successful { get; set; }

        public bool Revert { get; set; }
    }

    public class DryRunResult
    {
        public bool Successful { get; set; }

        public string LockedBy { get; set; }
    }
}
