/*
 * Patch action that overwrites an existing file. Apply backs up the current file and then copies
 * the new one into RootFolder at RelativePath, and Reverse restores the backup. RollbackApply
 * restores the backup and RollbackReverse copies the new file again, each logging a manual
 * instruction when it fails. Both dry runs open-check the file, since both directions write over
 * it. Apply and Reverse set Revert equal to Successful, and the rollbacks always clear it.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Actions.FileActions
{
    public class ReplaceFileAction : FileAction
    {
        public override ActionResult Apply(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog("Applying replace file action: " + RelativePath);
            // The backup has to come first: the copy overwrites the file, and Reverse and
            // RollbackApply later restore from this backup.
            if (!fileOperationManager.BackupFile(RootFolder, RelativePath))
            {
                Logger.AppendToLog("Replace file action apply " + RelativePath + " was successful: false");
                return new ActionResult { Successful = false, Revert = false };
            }
            // If the copy fails after a good backup, the method returns both flags false without
            // restoring anything.
            if (!fileOperationManager.CopyFileToDestination(RootFolder, RelativePath))
            {
                Logger.AppendToLog("Replace file action apply " + RelativePath + " was successful: false");
                return new ActionResult { Successful = false, Revert = false };
            }
            Logger.AppendToLog("Replace file action apply " + RelativePath + " was successful: true");
            return new ActionResult { Successful = true, Revert = true };
        }

        public override ActionResult Reverse(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog("Reversing replace file action: " + RelativePath);
            bool restoreResult = fileOperationManager.RestoreFileToDestination(RootFolder, RelativePath);
            // Unlike the rollbacks, a failed reverse logs no manual instruction; it only returns
            // both flags false.
            if (!restoreResult)
            {
                Logger.AppendToLog("Replace file action reverse " + RelativePath + " failed at restore");
                return new ActionResult { Successful = false, Revert = false };
            }
            Logger.AppendToLog("Replace file action reverse " + RelativePath + " was successful");
            return new ActionResult { Successful = true, Revert = true };
        }

        public override ActionResult RollbackApply(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog($"Rolling back apply of {GetType()}  {RelativePath}");

            // Undoes Apply by restoring the backup, the same call Reverse makes.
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
            Logger.AppendToLog($"Rolling back reverse of {GetType()} {RelativePath}");

            // Undoes a Reverse by copying the new file over the restored one again, which is
            // Apply's second step without the backup.
            var success = fileOperationManager.CopyFileToDestination(RootFolder, RelativePath);
            if (!success)
            {
                Logger.AppendToLog($"Rollback of reverse {GetType()}  {RelativePath} failed at copy new file");

                LogManualRollbackReverse();

                return new ActionResult { Revert = false, Successful = false };
            }

            Logger.AppendToLog($"Rollback of reverse {GetType()}  {RelativePath} was successful");

            return new ActionResult { Revert = false, Successful = true };
        }

        public override DryRunResult ApplyDryRun(IFileOperationManager fileOperationManager)
        {
            // Apply overwrites the file, so the file must be openable; Item1 becomes Successful
            // and Item2 becomes LockedBy.
            var result = fileOperationManager.TryOpen(RootFolder, RelativePath);
            return new DryRunResult() { Successful = result.Item1, LockedBy = result.Item2 };
        }

        public override DryRunResult ReverseDryRun(IFileOperationManager fileOperationManager)
        {
            // Reverse also overwrites the file when restoring, so it gets the same open check.
            var result = fileOperationManager.TryOpen(RootFolder, RelativePath);
            return new DryRunResult() { Successful = result.Item1, LockedBy = result.Item2 };
        }

        public override void LogManualRollbackApply()
        {
            Logger.AppendToLog("To rollback manually: copy " + RelativePath + " from backup folder to " + RootFolder);
        }

        public override void LogManualRollbackReverse()
        {
            // Names the unpack folder as the source, unlike the apply message, which names the
            // backup folder.
            Logger.AppendToLog("To rollback manually: copy " + RelativePath + " from unpack folder to " + RootFolder);
        }
    }
}
