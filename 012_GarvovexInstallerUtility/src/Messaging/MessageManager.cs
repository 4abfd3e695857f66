/*
 * Passes notifications between installer logic and its user interface: one side calls a Raise
 * method, and code subscribed to the matching event receives the data packed into one of the
 * EventArgs classes declared here. Each of the thirteen events has exactly one Raise method. Every
 * Raise method forwards to the SafeRaise extension with a null sender, so handlers must tell
 * sources apart by which event fired, not by sender. Events without a payload are raised with null
 * args, except UpdateProgressReceived, which gets EventArgs.Empty.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using Garvovex.Installer.Utility.Prerequisite;
using System;
using System.Collections.Generic;

namespace Garvovex.Installer.Utility.Messaging
{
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
        /// This is a public field rather than a property. RaiseUpdatePrerequisites stores the
        /// caller's list reference in it, so later changes the caller makes to that list are
        /// visible to handlers holding these args.
        /// </summary>
        public List<ValidationMessageEntity> ValidationMessageEntities;
    }

    public class UpdateProgressTextEventArgs : EventArgs
    {
        public string ProgressText { get; set; }
    }

    public class MessageManager : IMessageManager
    {
        /// <summary>
        /// The class keeps no state besides these events, so a handler attached after a Raise call
        /// never sees that call.
        /// </summary>
        public event EventHandler<EventArgs> UiApplyReceived;
        public event EventHandler<EventArgs> UiCancelledReceived;
        public event EventHandler<TotalProgressStepsEventArgs> TotalProgressStepsReceived;
        public event EventHandler<EventArgs> UpdateProgressReceived;
        public event EventHandler<InstallationFinishedEventArgs> InstallationFinishedReceived;
        public event EventHandler<EventArgs> InstallationStartedReceived;
        public event EventHandler<UpdatePrerequisitesEventArgs> ValidationMessageEntitiesReceived;
        public event EventHandler<EventArgs> NavigateToWelcomeViewReceived;
        public event EventHandler<UpdateProgressTextEventArgs> UpdateProgressTextReceived;
        public event EventHandler<EventArgs> UiInstallReceived;
        public event EventHandler<EventArgs> UiFinishedReceived;
        public event EventHandler<EventArgs> RollbackFailedReceived;
        public event EventHandler<EventArgs> InstallationFailedReceived;

        public void RaiseUiApply()
        {
            UiApplyReceived.SafeRaise(null, null);
        }

        public void RaiseUiCancelled()
        {
            UiCancelledReceived.SafeRaise(null, null);
        }

        /// <summary>
        /// totalSteps is forwarded unchecked, so zero or negative counts reach handlers exactly as
        /// given.
        /// </summary>
        public void RaiseCalculatedTotalSteps(int totalSteps)
        {
            TotalProgressStepsReceived.SafeRaise(null, new TotalProgressStepsEventArgs()
            {
                TotalSteps = totalSteps
            });
        }

        public void RaiseUpdateProgress()
        {
            UpdateProgressReceived.SafeRaise(null, EventArgs.Empty);
        }

        /// <summary>
        /// Copies the six arguments one-to-one into the args object and checks no combination of
        /// them, so a true result can still carry an error message or the warning flag if the
        /// caller sets them.
        /// </summary>
        public void RaiseInstallationFinished(bool isInstall, string displayName, string productName, bool result, string errorMessage, bool warning)
        {
            InstallationFinishedReceived.SafeRaise(null, new InstallationFinishedEventArgs()
            {
                IsInstall = isInstall,
                Result = result,
                ErrorMessage = errorMessage,
                DisplayName = displayName,
                ProductName = productName,
                Warning = warning
            });
        }

        public void RaiseInstallationStarted()
        {
            InstallationStartedReceived.SafeRaise(null, null);
        }

        /// <summary>
        /// The list is passed straight through, so a null argument reaches handlers as a null
        /// ValidationMessageEntities.
        /// </summary>
        public void RaiseUpdatePrerequisites(List<ValidationMessageEntity> validationMessages)
        {
            ValidationMessageEntitiesReceived.SafeRaise(null, new UpdatePrerequisitesEventArgs() 
                { ValidationMessageEntities = validationMessages });
        }

        public void RaiseNavigateToWelcomeView()
        {
            NavigateToWelcomeViewReceived.SafeRaise(null, null);
        }

        public void RaiseUpdateProgressText(string progressText)
        {
            UpdateProgressTextReceived.SafeRaise(null, new UpdateProgressTextEventArgs() { ProgressText = progressText });
        }

        public void RaiseUiInstall()
        {
            UiInstallReceived.SafeRaise(null, null);
        }

        public void RaiseUiFinished()
        {
            UiFinishedReceived.SafeRaise(null, null);
        }

        public void RaiseRollbackFailed()
        {
            RollbackFailedReceived.SafeRaise(null, null);
        }

        public void RaiseInstallationFailed()
        {
            InstallationFailedReceived.SafeRaise(null, null);
        }
    }
}
