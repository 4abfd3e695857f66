/*
 * Contract for a patch step that a file operation manager can apply and reverse.
 */
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Actions
{
    public interface IPatchAction
    {
        ActionResult Apply(IFileOperationManager fileOperationManager);
        ActionResult Reverse(IFileOperationManager fileOperationManager);
    }
}
