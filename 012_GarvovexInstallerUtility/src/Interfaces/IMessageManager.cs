/*
 * Event hub between installer logic and its user interface: the twelve Raise methods match the
 * twelve events by name. The events carry total step counts, progress text, prerequisite
 * validation messages or the final outcome. Others carry no data and only signal apply, cancel,
 * install, finish, start, welcome navigation or a failed rollback.
 */
using System;
using System.Collections.Generic;

using Garvovex.Installer.Utility.Messaging;
using Garvovex.Installer.Utility.Prerequisite;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IMessageManager
    {
        event EventHandler<EventArgs> UiApplyReceived;
        event EventHandler<EventArgs> UiCancelledReceived;
        event EventHandler<TotalProgressStepsEventArgs> TotalProgressStepsReceived;
        event EventHandler<EventArgs> UpdateProgressReceived;
        event EventHandler<InstallationFinishedEventArgs> InstallationFinishedReceived;
        event EventHandler<EventArgs> InstallationStartedReceived;
        event EventHandler<UpdatePrerequisitesEventArgs> ValidationMessageEntitiesReceived;
        event EventHandler<EventArgs> NavigateToWelcomeViewReceived;
        event EventHandler<UpdateProgressTextEventArgs> UpdateProgressTextReceived;
        event EventHandler<EventArgs> UiInstallReceived;
        event EventHandler<EventArgs> UiFinishedReceived;
        event EventHandler<EventArgs> RollbackFailedReceived;

        void RaiseUiApply();
        void RaiseUiCancelled();
        void RaiseCalculatedTotalSteps(int totalSteps);
        void RaiseUpdateProgress();
        /// <summary>
        /// Carries, in one call, whether the run was an install, two names for display, the success
        /// flag, an error message and a warning flag.
        /// </summary>
        void RaiseInstallationFinished(bool isInstall, string displayName, string productName, bool result, string errorMessage, bool warning);
        void RaiseInstallationStarted();
        void RaiseUpdatePrerequisites(List<ValidationMessageEntity> validationMessages);
        void RaiseNavigateToWelcomeView();
        void RaiseUpdateProgressText(string progressText);
        void RaiseUiInstall();
        void RaiseUiFinished();
        void RaiseRollbackFailed();
    }
}
