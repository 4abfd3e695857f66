/*
 * Step that puts a new file in place: Apply copies it to RootFolder/RelativePath and Reverse
 * deletes it. The two rollback methods undo those calls in the opposite direction and, on failure,
 * log both the error and a manual recovery hint. Only the reverse dry run checks the file, since
 * only reversing touches an existing file.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using System.Linq;

namespace Garvovex.Installer.Actions.FileActions
{
    public class NewFileAction : FileAction
    {
        public override ActionResult Apply(IFileOperationManager fileOperationManager)
        {
            // Revert follows success, so only a completed copy is flagged with Revert true.
            bool applyResult = fileOperationManager.CopyFileToDestination(RootFolder, RelativePath);
            return new ActionResult { Successful = applyResult, Revert = applyResult };
        }

        public override ActionResult Reverse(IFileOperationManager fileOperationManager)
        {
            bool reverseResult = fileOperationManager.RemoveFile(RootFolder, RelativePath);
            return new ActionResult { Successful = reverseResult, Revert = reverseResult };
        }

        public override ActionResult RollbackApply(IFileOperationManager fileOperationManager)
        {
            // Uses RemoveFileIfPresent rather than the RemoveFile call of Reverse, so the rollback
            // is not tied to the file being there.
            bool removeResult = fileOperationManager.RemoveFileIfPresent(RootFolder, RelativePath);
            if (!removeResult)
            {
                Logger.AppendToLog($"Error! Rollback of apply {GetType()}  {RelativePath} failed at remove");
                LogManualRollbackApply();
                return new ActionResult { Revert = false, Successful = false };
            }
            // Rollback results keep Revert false in every path.
            return new ActionResult { Revert = false, Successful = true };
        }

        public override ActionResult RollbackReverse(IFileOperationManager fileOperationManager)
        {
            bool copyResult = fileOperationManager.CopyFileToDestination(RootFolder, RelativePath);
            if (!copyResult)
            {
                Logger.AppendToLog($"Error! Rollback of reverse {GetType()}  {RelativePath} failed at copy new file");
                LogManualRollbackReverse();
                return new ActionResult { Revert = false, Successful = false };
            }
            return new ActionResult { Revert = false, Successful = true };
        }

        public override DryRunResult ApplyDryRun(IFileOperationManager fileOperationManager)
        {
            // No existing file is touched, so nothing is checked and LockedBy stays null.
            return new DryRunResult { Successful = true };
        }

        public override DryRunResult ReverseDryRun(IFileOperationManager fileOperationManager)
        {
            System.Diagnostics.Debug.Print("NewFileAction: ReverseDryRun: Trying to open: "+RootFolder+RelativePath+".");
            // Item1 decides success and Item2 is passed on as LockedBy.
            var result = fileOperationManager.TryOpen(RootFolder, RelativePath);
            return new DryRunResult { Successful = result.Item1, LockedBy = result.Item2 };
        }

        public override void LogManualRollbackApply()
        {
            Logger.AppendToLog("To rollback manually: remove " + RelativePath + " from " + RootFolder);
        }

        public override void LogManualRollbackReverse()
        {
            Logger.AppendToLog("To rollback manually: copy " + RelativePath + " from unpack folder to " + RootFolder);
        }
    }
}
