/*
 * Contract for a patch step: Apply and Reverse act through a file operation manager.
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
