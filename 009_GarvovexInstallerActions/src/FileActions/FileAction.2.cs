/*
 * Abstract base for serializable file patch actions, each naming a file by RootFolder and
 * RelativePath. Its virtual Apply, Reverse, two rollback, two dry-run and two manual-log methods
 * do nothing here. The action methods return an ActionResult and the dry runs return a
 * DryRunResult, each with every flag false, so a subclass that skips an override reports failure.
 */
using System.Xml.Serialization;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Actions.FileActions
{
    /// <summary>
    /// XmlInclude lets XmlSerializer write and read these three subclasses wherever a FileAction is
    /// declared, so any further subclass has to be listed here as well.
    /// </summary>
    [XmlInclude(typeof(NewFileAction))]
    [XmlInclude(typeof(RemoveFileAction))]
    [XmlInclude(typeof(ReplaceFileAction))]
    public abstract class FileAction : IPatchAction
    {
        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("RootFolder")]
        public string RootFolder { get; set; }

        [XmlElement("RelativePath")]
        public string RelativePath { get; set; }

        public virtual ActionResult Apply(IFileOperationManager fileOperationManager)
        {
            return new ActionResult();
        }

        public virtual ActionResult Reverse(IFileOperationManager fileOperationManager)
        {
            return new ActionResult();
        }

        public virtual ActionResult RollbackApply(IFileOperationManager fileOperationManager)
        {
            return new ActionResult();
        }

        public virtual ActionResult RollbackReverse(IFileOperationManager fileOperationManager)
        {
            return new ActionResult();
        }

        public virtual DryRunResult ApplyDryRun(IFileOperationManager fileOperationManager)
        {
            return new DryRunResult();
        }

        public virtual DryRunResult ReverseDryRun(IFileOperationManager fileOperationManager)
        {
            return new DryRunResult();
        }

        public virtual void LogManualRollbackApply()
        {
        }

        public virtual void LogManualRollbackReverse()
        {
        }
    }
}
