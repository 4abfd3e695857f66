/*
 * Patch action that adds a file. Apply copies it into RootFolder at RelativePath through the file
 * operation manager, and Reverse removes it again. Each rollback undoes the matching step:
 * RollbackApply removes the file if present and RollbackReverse copies it back. When a rollback
 * fails, it logs a manual instruction. Apply and Reverse set Revert equal to Successful, and the
 * rollbacks always return Revert false.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Actions.FileActions
{
    public class NewFileAction : FileAction
    {
        public override ActionResult Apply(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog("Applying new file action: " + RelativePath);
            var result = fileOperationManager.CopyFileToDestination(RootFolder, RelativePath);
            Logger.AppendToLog($"New file action apply: {RelativePath} was successful: {result} ");
            // Revert copies the outcome, so a failed copy yields both flags false.
            return new ActionResult { Successful = result, Revert = result };
        }

        public override ActionResult Reverse(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog("Reversing new file action: " + RelativePath);
            var result = fileOperationManager.RemoveFile(RootFolder, RelativePath);
            Logger.AppendToLog($"New file action reverse: {RelativePath} was successful: {result} ");
            return new ActionResult { Successful = result, Revert = result };
        }

        public override ActionResult RollbackApply(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog($"Rollback of apply {GetType()} {RelativePath}");

            // Undoes Apply's copy; both branches return Revert false, so a rolled-back action is
            // never flagged for reverting.
            var success = fileOperationManager.RemoveFileIfPresent(RootFolder, RelativePath);
            if (!success)
            {
                Logger.AppendToLog($"Rollback of apply {GetType()}  {RelativePath} failed at remove");

                // Automatic rollback did not succeed, so the removal a person must do by hand is
                // written to the log.
                LogManualRollbackApply();

                return new ActionResult { Revert = false, Successful = false };
            }

            Logger.AppendToLog($"Rollback of apply {GetType()}  {RelativePath} was successful");

            return new ActionResult { Revert = false, Successful = true };
        }

        public override ActionResult RollbackReverse(IFileOperationManager fileOperationManager)
        {
            Logger.AppendToLog($"Rollback of reverse {GetType()} {RelativePath}");

            // Undoes a Reverse by making the same copy call Apply uses.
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
            // Adding a file gets no check up front, so the apply dry run always passes and leaves
            // LockedBy null.
            return new DryRunResult() { Successful = true };
        }

        public override DryRunResult ReverseDryRun(IFileOperationManager fileOperationManager)
        {
            // Reversing deletes the file, so it is open-checked first: Item1 becomes Successful
            // and Item2 becomes LockedBy, e.g. a (false, "x") result reports failure with LockedBy
            // "x".
            var result = fileOperationManager.TryOpen(RootFolder, RelativePath);
            return new DryRunResult() { Successful = result.Item1, LockedBy = result.Item2 };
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
