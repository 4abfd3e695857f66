/*
 * Abstract base for file patch steps that XML serialization can restore as any of three concrete
 * subclasses through the XmlInclude list. Each step names a file by RootFolder plus RelativePath
 * and hands all disk work to the given IFileOperationManager. Base methods do nothing: they return
 * results whose flags default to false, so a subclass that leaves one unoverridden reports
 * failure.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using System;
using System.Xml.Serialization;

namespace Garvovex.Installer.Actions.FileActions
{
    /// <summary>
    /// A new subclass must be added here too, or XmlSerializer cannot read or write it through this
    /// base type.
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

        [XmlElement("Version")]
        public string Version { get; set; }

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
