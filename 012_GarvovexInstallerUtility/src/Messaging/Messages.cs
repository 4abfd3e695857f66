/*
 * Defines the argument types carried by the messaging events. Each is a plain property bag that
 * inherits EventArgs and holds only what the raiser sets, with no validation and no defaults
 * beyond the language's false, zero and null.
 */
namespace Garvovex.Installer.Utility.Messaging
{
    using System;
    using System.Collections.Generic;

    using Garvovex.Installer.Utility.Prerequisite;

    /// <summary>
    /// Messaging handling
    /// </summary>

    public class UiFinishedEventArgs : EventArgs
    {
        public UiFinishedActionEnum UiFinishedAction { get; set; }
    }

    public class TotalProgressStepsEventArgs : EventArgs
    {
        public int TotalSteps { get; set; }
    }

    public class InstallationFinishedEventArgs : EventArgs
    {
        public bool IsInstall { get; set; }
        public string DisplayName { get; set; }
        public string ProductName { get; set; }
        public bool Result { get; set; }
        public string ErrorMessage { get; set; }
        public bool Warning { get; set; }
    }

    public class InstallationOperationEventArgs : EventArgs
    {
        public bool IsInstall { get; set; }
    }

    public class UpdatePrerequisitesEventArgs : EventArgs
    {
        /// <summary>
        /// A public field rather than a property; it stays null unless the raiser assigns it.
        /// </summary>
        public List<ValidationMessageEntity> ValidationMessageEntities;
    }

    public class UpdateProgressTextEventArgs : EventArgs
    {
        public string ProgressText { get; set; }
    }
}
