/*
 * Step that deletes a file while keeping a copy: Apply backs it up and then removes it, and
 * Reverse and RollbackApply both restore that backup. RollbackReverse deletes the restored file
 * again. Each failure in a rollback is logged with a manual recovery hint, and only the apply dry
 * run checks the file, because only Apply touches the existing one.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using System.Linq;

namespace Garvovex.Installer.Actions.FileActions
{
    public class RemoveFileAction : FileAction
    {
        public override ActionResult Apply(IFileOperationManager fileOperationManager)
        {
            // Backup comes first so a later restore has something to copy back; if it fails the
            // file is left untouched and the step reports failure with Revert false.
            var backupResult = fileOperationManager.BackupFile(RootFolder, RelativePath);
            if (!backupResult)
            {
                Logger.AppendToLog("Error! Remove file action apply: " + RootFolder + RelativePath + " failed!");
                return new ActionResult { Successful = false, Revert = false };
            }

            // A failed remove after a good backup also returns Revert false, even though a backup
            // now exists.
            var removeResult = fileOperationManager.RemoveFile(RootFolder, RelativePath);
            if (!removeResult)
            {
                Logger.AppendToLog("Error! Remove file action apply: " + RootFolder + RelativePath + " failed!");
                return new ActionResult {Successful = false, Revert = false };
            }
            return new ActionResult { Successful = true, Revert = true };
        }

        public override ActionResult Reverse(IFileOperationManager fileOperationManager)
        {
            bool restoreResult = fileOperationManager.RestoreFileToDestination(RootFolder, RelativePath);
            // Revert follows success, as in Apply.
            return new ActionResult { Successful = restoreResult, Revert = restoreResult};
        }

        public override ActionResult RollbackApply(IFileOperationManager fileOperationManager)
        {

            // Same call as Reverse; both bring the backed-up copy back to RootFolder.
            bool restoreResult = fileOperationManager.RestoreFileToDestination(RootFolder, RelativePath);
            if (!restoreResult)
            {
                Logger.AppendToLog($"Error! Rollback of apply {GetType()}  {RelativePath} failed at restore");
                LogManualRollbackApply();
                return new ActionResult { Revert = false, Successful = false};
            }
            return new ActionResult { Revert = false, Successful = true };
        }

        public override ActionResult RollbackReverse(IFileOperationManager fileOperationManager)
        {
            // Undoes the restore done by Reverse by deleting the file again.
            bool removeResult = fileOperationManager.RemoveFileIfPresent(RootFolder, RelativePath);
            if (!removeResult)
            {
                Logger.AppendToLog($"Error! Rollback of reverse {GetType()}  {RelativePath} failed at remove");
                LogManualRollbackReverse();
                return new ActionResult { Revert = false, Successful = false};
            }
            return new ActionResult { Revert = false, Successful = true };
        }

        public override DryRunResult ApplyDryRun(IFileOperationManager fileOperationManager)
        {
            // Fails when the file cannot be opened, passing Item2 on as LockedBy.
            var result = fileOperationManager.TryOpen(RootFolder, RelativePath);
            return new DryRunResult {Successful = result.Item1, LockedBy = result.Item2 };
        }

        public override DryRunResult ReverseDryRun(IFileOperationManager fileOperationManager)
        {

            // Reversing only restores a backup, so no existing file is checked.
            return new DryRunResult { Successful = true };
        }

        public override void LogManualRollbackApply()
        {
            Logger.AppendToLog("To rollback manually: copy "+RelativePath+" from backup folder to "+RootFolder);
        }

        public override void LogManualRollbackReverse()
        {
            Logger.AppendToLog("To rollback manually: remove " + RelativePath + " from " + RootFolder);
        }
    }
}
