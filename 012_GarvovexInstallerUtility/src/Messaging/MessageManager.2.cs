/*
 * Acts as a central hub for installer notifications. Each Raise method builds the matching
 * argument object, if the event has one, and fires a single event through the SafeRaise extension,
 * always with a null sender, so handlers cannot tell who raised it and must rely on the event
 * itself. No state is kept between calls. Every call just forwards its arguments to whoever is
 * subscribed at that moment, so handlers attached later miss earlier notifications.
 */
namespace Garvovex.Installer.Utility.Messaging
{
    using System;
    using System.Collections.Generic;

    using Garvovex.Installer.Utility.Interfaces;
    using Garvovex.Installer.Utility.Prerequisite;

    public class MessageManager : IMessageManager
    {
        /// <summary>
        /// Events without data of their own are declared with plain EventArgs, but most of their
        /// Raise methods pass null rather than EventArgs.Empty, so handlers must not dereference e.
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

        public void RaiseCalculatedTotalSteps(int totalSteps)
        {
            // The total is passed through unchecked, so a zero or negative count reaches handlers
            // as given.
            TotalProgressStepsReceived.SafeRaise(null, new TotalProgressStepsEventArgs
            {
                TotalSteps = totalSteps
            });
        }

        public void RaiseUpdateProgress()
        {
            // Unlike the other data-less raises, this one passes EventArgs.Empty instead of null.
            UpdateProgressReceived.SafeRaise(null, EventArgs.Empty);
        }

        public void RaiseInstallationFinished(bool isInstall, string displayName, string productName, bool result, string errorMessage, bool warning)
        {
            // The six parameters map one to one onto the argument properties. Result and Warning
            // are independent flags, so a call with result true and warning true reports both to
            // the same handler.
            InstallationFinishedReceived.SafeRaise(null, new InstallationFinishedEventArgs
            {
                IsInstall = isInstall,
                Result = result,
                ErrorMessage = errorMessage,
                DisplayName = displayName,
                ProductName = productName,
                Warning = warning,
            });
        }

        public void RaiseInstallationStarted()
        {
            InstallationStartedReceived.SafeRaise(null, null);
        }

        public void RaiseUpdatePrerequisites(List<ValidationMessageEntity> validationMessages)
        {
            // The list reference is handed to handlers as is, so changes made to it by the caller
            // or by a handler are visible to the other side.
            ValidationMessageEntitiesReceived.SafeRaise(null, new UpdatePrerequisitesEventArgs
            {
                ValidationMessageEntities = validationMessages
            });
        }

        public void RaiseNavigateToWelcomeView()
        {
            NavigateToWelcomeViewReceived.SafeRaise(null, null);
        }

        public void RaiseUpdateProgressText(string progressText)
        {
            UpdateProgressTextReceived.SafeRaise(null, new UpdateProgressTextEventArgs
            {
                ProgressText = progressText
            });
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
