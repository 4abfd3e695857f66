/*
 * Carries the outcome of one file action: whether it succeeded, plus its Revert flag.
 */
namespace Garvovex.Installer.Actions
{
    public class ActionResult
    {
        public bool Successful { get; set; }
        public bool Revert { get; set; }
    }
}
