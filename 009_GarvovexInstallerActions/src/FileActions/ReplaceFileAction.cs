/*
 * Step that swaps an existing file for a new one: Apply backs up the current file and then copies
 * the new one over it, and Reverse restores the backup. RollbackApply restores the backup too,
 * while RollbackReverse copies the new file back. Unlike the other steps, Reverse here logs its
 * own failure, and both dry runs check the file, since both directions overwrite it.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using System.Linq;

namespace Garvovex.Installer.Actions.FileActions
{
    public class ReplaceFileAction : FileAction
    {
        public override ActionResult Apply(IFileOperationManager fileOperationManager)
        {
            // The backup must succeed before the copy, or the old file could not be brought back;
            // on failure nothing has been overwritten yet and Revert stays false.
            var backupResult = fileOperationManager.BackupFile(RootFolder, RelativePath);
            if (!backupResult)
            {
                Logger.AppendToLog("Error! Replace file action apply: " + RootFolder + RelativePath + " failed!");
                return new ActionResult { Successful = false, Revert = false };
            }

            // If the copy fails after the backup, the step still reports Revert false, though a
            // backup exists.
            var copyResult = fileOperationManager.CopyFileToDestination(RootFolder, RelativePath);
            if (!copyResult)
            {
                Logger.AppendToLog("Error! Replace file action apply: " + RootFolder + RelativePath + " failed!");
                return new ActionResult { Successful = false, Revert = false };
            }
            return new ActionResult { Successful = true, Revert = true };
        }

        public override ActionResult Reverse(IFileOperationManager fileOperationManager)
        {
            // Restoring puts the backed-up original back over the new file.
            bool restoreResult = fileOperationManager.RestoreFileToDestination(RootFolder, RelativePath);
            if (!restoreResult)
            {
                Logger.AppendToLog("Error! Replace file action reverse "+RootFolder + RelativePath + " failed at restore");
                return new ActionResult { Successful = false, Revert = false};
            }
            // Revert is true only when the restore succeeds.
            return new ActionResult { Successful = true, Revert = true };
        }

        public override ActionResult RollbackApply(IFileOperationManager fileOperationManager)
        {
            bool restoreResult = fileOperationManager.RestoreFileToDestination(RootFolder, RelativePath);
            if (!restoreResult)
            {
                Logger.AppendToLog($"Error! Rollback of apply {GetType()}  {RelativePath} failed at restore");
                LogManualRollbackApply();
                return new ActionResult { Revert = false, Successful = false};
            }
            return new ActionResult { Revert = false, Successful = true};
        }

        public override ActionResult RollbackReverse(IFileOperationManager fileOperationManager)
        {
            // Undoes a reverse by copying the new file over the restored original again.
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
            // Apply overwrites the current file, so a file that cannot be opened fails the dry run
            // and Item2 is passed on as LockedBy.
            var result = fileOperationManager.TryOpen(RootFolder, RelativePath);
            return new DryRunResult { Successful = result.Item1, LockedBy = result.Item2 };
        }

        public override DryRunResult ReverseDryRun(IFileOperationManager fileOperationManager)
        {
            // Reverse overwrites it too, so the same open check applies.
            var result = fileOperationManager.TryOpen(RootFolder, RelativePath);
            return new DryRunResult { Successful = result.Item1, LockedBy = result.Item2 };
        }

        public override void LogManualRollbackApply()
        {
            Logger.AppendToLog("To rollback manually: copy " + RelativePath + " from backup folder to " + RootFolder);
        }

        public override void LogManualRollbackReverse()
        {
            Logger.AppendToLog("To rollback manually: copy " + RelativePath + " from unpack folder to " + RootFolder);
        }
    }
}
