/*
 * Patch action that deletes a file while keeping a copy. Apply backs the file up and then removes
 * it, and Reverse restores the backup into RootFolder. RollbackApply also restores, while
 * RollbackReverse removes the file again if present. When either rollback fails, it logs steps for
 * doing it by hand. Apply and Reverse report Revert equal to Successful, and the rollbacks always
 * report Revert false.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Actions.FileActions
{
    public class RemoveFileAction : FileAction
    {
        public override ActionResult Apply(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog("Applying remove file action: " + RelativePath);
            // Backup runs before removal so the restore used by Reverse and RollbackApply has a
            // source. If it fails, RemoveFile is never called and the method stops with both flags
            // false.
            if (!fileOperationManager.BackupFile(RootFolder, RelativePath))
            {
                Logger.AppendToLog("Remove file action apply " + RelativePath + " was successful: false");
                return new ActionResult { Successful = false, Revert = false };
            }
            // Reached only after a good backup; a failed remove still returns both flags false and
            // makes no attempt to undo the backup.
            if (!fileOperationManager.RemoveFile(RootFolder, RelativePath))
            {
                Logger.AppendToLog("Remove file action apply " + RelativePath + " was successful: false");
                return new ActionResult { Successful = false, Revert = false };
            }
            Logger.AppendToLog("Remove file action apply " + RelativePath + " was successful: true");
            // Only the path where backup and remove both succeed sets Revert true.
            return new ActionResult { Successful = true, Revert = true };
        }

        public override ActionResult Reverse(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog("Reversing remove file action: " + RelativePath);
            var restore = fileOperationManager.RestoreFileToDestination(RootFolder, RelativePath);
            Logger.AppendToLog($"Remove file action reverse {RelativePath} was successful: {restore}");
            // Both flags follow the restore result, e.g. true gives Successful and Revert both
            // true.
            return new ActionResult { Successful = restore, Revert = restore };
        }

        public override ActionResult RollbackApply(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog($"Rollback of apply {GetType()} {RelativePath}");

            // Undoes Apply by putting the backed-up copy back, the same call Reverse makes.
            var success = fileOperationManager.RestoreFileToDestination(RootFolder, RelativePath);
            if (!success)
            {
                Logger.AppendToLog($"Rollback of apply {GetType()}  {RelativePath} failed at restore");

                LogManualRollbackApply();

                return new ActionResult { Revert = false, Successful = false };
            }

            Logger.AppendToLog($"Rollback of apply {GetType()}  {RelativePath} was successful");

            return new ActionResult { Revert = false, Successful = true };
        }

        public override ActionResult RollbackReverse(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog($"Rollback of reverse {GetType()} {RelativePath}");

            // Undoes a Reverse by deleting the restored file again.
            var success = fileOperationManager.RemoveFileIfPresent(RootFolder, RelativePath);
            if (!success)
            {
                Logger.AppendToLog($"Rollback of reverse {GetType()}  {RelativePath} failed at remove");

                LogManualRollbackReverse();

                return new ActionResult { Revert = false, Successful = false };
            }

            Logger.AppendToLog($"Rollback of reverse {GetType()}  {RelativePath} was successful");

            return new ActionResult { Revert = false, Successful = true };
        }

        public override DryRunResult ApplyDryRun(IFileOperationManager fileOperationManager)
        {
            // Apply deletes the existing file, so the dry run checks it can be opened; Item1
            // becomes Successful and Item2 becomes LockedBy.
            var result = fileOperationManager.TryOpen(RootFolder, RelativePath);
            return new DryRunResult() { Successful = result.Item1, LockedBy = result.Item2 };
        }

        public override DryRunResult ReverseDryRun(IFileOperationManager fileOperationManager)
        {
            // Reverse only restores from the backup, so no check is made and this dry run always
            // passes.
            return new DryRunResult() { Successful = true };
        }

        public override void LogManualRollbackApply()
        {
            Logger.AppendToLog("To rollback manually: copy " + RelativePath + " from backup folder to " + RootFolder);
        }

        public override void LogManualRollbackReverse()
        {
            Logger.AppendToLog("To rollback manually: remove " + RelativePath + " from " + RootFolder);
        }
    }
}
