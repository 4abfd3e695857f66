/*
 * Carries the start-up settings for the installer UI into IMainViewModel.Initialize: install or
 * uninstall, product and version names, whether an older patch is removed, the view to open and an
 * error message.
 */
using System;
using System.Collections.Generic;
using Garvovex.Installer.UI.Enums;
using Garvovex.Installer.Utility.Prerequisite;

namespace Garvovex.Installer.UI.Entities
{
    public class InitInstallUiConfiguration
    {
        public bool IsInstall { get; set; }
        /// <summary>
        /// Validation results known before the UI starts, of the same element type that
        /// IPrerequisiteViewModel.SetInitialPrerequisiteMessages takes.
        /// </summary>
        public List<ValidationMessageEntity> InitialValidationMessageEntities { get; set; }
        public string ProductName { get; set; }
        public string BaselineVersion { get; set; }
        public string Version { get; set; }
        public string DisplayName { get; set; }
        public bool UninstallOlderPatch { get; set; }
        public ViewTypes ViewType { get; set; }
        public string ErrorMessage { get; set; }
    }
}
