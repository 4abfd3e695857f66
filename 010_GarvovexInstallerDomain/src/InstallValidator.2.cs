using System;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility.Logging;
using Garvovex.Installer.Utility.Registration;

namespace Garvovex.Installer.Domain {
    /// <summary>
    /// Decides whether a patch may be installed, upgraded or removed, checking the baseline
    /// product, any related patch and leftover Package Cache entries.
    /// </summary>
    public class InstallValidator : IInstallValidator
    {
        private readonly IWindowsInstallerWrapper _windowsInstallerWrapper;
        private readonly IRegistryManager _registryManager;
        private readonly IFileSystemManager _fileSystemManager;

        public InstallValidator(IWindowsInstallerWrapper windowsInstallerWrapper, IRegistryManager registryManager, IFileSystemManager fileSystemManager)
        {
            _windowsInstallerWrapper = windowsInstallerWrapper;
            _registryManager = registryManager;
            _fileSystemManager = fileSystemManager;
        }

        /// <summary>
        /// Checks the baseline first and only then looks at related patches; unlike
        /// ValidateInstall, finding this same patch already installed yields an Uninstall operation
        /// instead of a failure.
        /// </summary>
        public InstallConfiguration ValidateUiInstall(InstallManifest installManifest)
        {
            // A null version means no baseline product was found for the reference code, so the
            // patch has nothing to apply to.
            var existingBaselineVersion = GetExistingBaselineVersion(installManifest.InstallDirReferenceCode);
            if (existingBaselineVersion == null)
            {
                return new InstallConfiguration
                    {
                        InstallOperation = InstallOperation.Install,
                        IsValid = false,
                        Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_BASELINE,
                                                installManifest.BaselineDisplayName, installManifest.DisplayName)
                    };
            }

            var junePrerelease = new Version(13, 82, 3);
            var juneRelease = new Version(13, 82, 4);

            // A detected 13.82.3 baseline is accepted only when the manifest targets 13.82.4; any
            // other target fails.
            if (existingBaselineVersion.Equals(junePrerelease))
            {
                // new Version throws when BaselineVersion is null or malformed, so the manifest
                // must carry a parseable version.
                if (!juneRelease.Equals(new Version(installManifest.BaselineVersion)))
                {
                    // Patch contains the prerelease of June 2020.
                    // Detected version is June 2020 Prelease; OK.
                    // If a later version comes up as a detected, fail.
                    return new InstallConfiguration
                    {
                        InstallOperation = InstallOperation.Install,
                        IsValid = false,
                        Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_JUNE_2020_PRE_RELEASE_OR_RELEASE_BASELINE,
                                                    installManifest.BaselineDisplayName, junePrerelease, installManifest.DisplayName)
                    };
                }
            }
            else
            {
                // Every other baseline must match the manifest version exactly; a newer baseline
                // is rejected just like an older one.
                if (!existingBaselineVersion.Equals(new Version(installManifest.BaselineVersion)))
                {
                    return new InstallConfiguration
                    {
                        InstallOperation = InstallOperation.Install,
                        IsValid = false,
                        Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_BASELINE_FOR_THIS_VERSION,
                                                installManifest.BaselineDisplayName, installManifest.BaselineVersion, installManifest.DisplayName)
                    };
                }
            }

            // Check if an earlier/later version of this patch (or any other version) is currently installed on the machine
            var existingPatch = GetExistingPatch(installManifest.ProductName);

            // When patch is installed, the Windows Registry is not updated with a Product entry. This check assures that
            // we will detect previously installed patches in a case when e.g. a machine was rebooted after uninstalling
            // a patch.
            if (existingPatch == null && _fileSystemManager.PackageCacheEntryExists(installManifest.Id))
            {
                // The log names the exact folder so the leftover cache can be removed by hand.
                Logger.AppendToLog("There is a Package Cache entry for this patch. If the machine has been rebooted " +
                    "after the patch was uninstalled you may delete the folder '" + Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Package Cache\" + 
                    installManifest.Id + "'");
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = false,
                    Message = CommonStrings.INSTALLATION_FAILED_PACKAGE_CACHE_EXISTS_REBOOT
                };
            }

            // Reached only when no related patch exists and no cache entry was found, so a plain
            // install is allowed.
            if (existingPatch == null)
            {
                // If no other patch is installed we should be able to install this one (if all other pre-conditions are met obviously, e.g. the right version of the 
                // baseline product is installed) 
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = true
                };
            }

            // Check if current patch is already installed
            var currentPatchInstalled = CurrentPatchIsInstalled(existingPatch, installManifest.Id);

            // If the current patch already is installed we want to uninstall it. This will likely have been done by the UI or Bundle already (in order to show
            // the user a minimal UI (i.e. progress dialog)), but we should also check this here to be able to run the patch executable without getting into 
            // problems when uninstalling the old patch while installing the new one at the same time.
            if (currentPatchInstalled)
            {
                // Uninstall is returned with IsValid true so the caller removes the patch instead
                // of installing it twice.
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Uninstall,
                    IsValid = true
                };
            }
            
            // If current version is already installed we want to skip install
            var currentVersionInstalled = CurrentPatchVersionIsInstalled(existingPatch, installManifest.Version);

            // A different patch Id with the same version string is treated as a conflict rather
            // than an upgrade.
            if (currentVersionInstalled)
            {
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = false,
                    Message = CommonStrings.INSTALLATION_FAILED_CURRENT_PATCH_VERSION_ALREADY_INSTALLED
                };
            }
            
            // Newer version installed
            var newerVersionInstalled = new Version(existingPatch.Version) > new Version(installManifest.Version);
            // Versions are compared as Version objects, so "1.10" counts as newer than "1.9",
            // which string ordering would get wrong.
            if (newerVersionInstalled)
            {
                // Installing an older patch over a newer one is refused instead of downgrading.
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = false,
                    Message = string.Format(CommonStrings.INSTALLATION_FAILED_NEWER_PATCH_ALREADY_INSTALLED, installManifest.DisplayName)
                };
            }
            
            // This is a valid upgrade. We need to uninstall the old patch before installing this one
            return new InstallConfiguration
            {
                // UninstallOldPatch property is used in the UI bootstrapper and this is not set via command line
                // by the GarvovexClient software 
                UninstallOldPatch = true,
                IsValid = true
            };
        }

        /// <summary>
        /// Checks related patches before the baseline, so an upgrade returns early without checking
        /// the baseline; the baseline is checked only when no related patch exists.
        /// </summary>
        public InstallConfiguration ValidateInstall(InstallManifest installManifest)
        {
            // Assume success
            var config = new InstallConfiguration
            {
                InstallOperation = InstallOperation.Install,
                IsValid = true,
                Message = string.Empty
            };

            // Check if an earlier/later version of this patch (or any other version) is currently installed on the machine
            var existingPatch = GetExistingPatch(installManifest.ProductName);

            // When patch is installed, the Windows Registry is not updated with a Product entry. This check assures that
            // we will detect previously installed patches in a case when e.g. a machine was rebooted after uninstalling
            // a patch.
            if (existingPatch == null && _fileSystemManager.PackageCacheEntryExists(installManifest.Id))
            {
                // A cache entry without a registry entry shows a patch whose removal is not
                // finished, so install is blocked until it is cleared.
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = false,
                    Message = CommonStrings.INSTALLATION_FAILED_PACKAGE_CACHE_EXISTS_REBOOT
                };
            }

            // Any related patch ends validation here; the baseline checks below apply only to
            // fresh installs.
            if (existingPatch != null)
            {
                // If this patch OR another version of it is installed we won't allow installing this version

                // Current patch installed
                var currentPatchInstalled = CurrentPatchIsInstalled(existingPatch, installManifest.Id);
                // From the command line the same patch is reported as already installed instead of
                // being turned into an uninstall.
                if (currentPatchInstalled)
                {
                    config.IsValid = false;
                    config.Message = string.Format(CommonStrings.INSTALLATION_FAILED_CURRENT_PATCH_ALREADY_INSTALLED, installManifest.DisplayName);
                    return config;
                }

                // Current version installed
                var currentVersionInstalled = CurrentPatchVersionIsInstalled(existingPatch, installManifest.Version);

                if (currentVersionInstalled)
                {
                    config.IsValid = false;
                    config.Message = CommonStrings.INSTALLATION_FAILED_CURRENT_PATCH_VERSION_ALREADY_INSTALLED;
                    return config;
                }

                // Newer version installed
                var newerVersionInstalled = new Version(existingPatch.Version) > new Version(installManifest.Version);
                if (newerVersionInstalled)
                {
                    config.IsValid = false;
                    config.Message = string.Format(CommonStrings.INSTALLATION_FAILED_NEWER_PATCH_ALREADY_INSTALLED, installManifest.DisplayName);
                    return config;
                }

                // This is a valid upgrade. We need to uninstall the old patch before installing this one
                config.UninstallOldPatch = true;
                // The returned config keeps InstallOperation Install, IsValid true and an empty
                // Message, with UninstallOldPatch set.
                return config;
            }

            // Get the installed GarvovexView version
            var existingBaselineVersion = GetExistingBaselineVersion(installManifest.InstallDirReferenceCode);
            // With no baseline product found there is nothing to patch.
            if (existingBaselineVersion == null)
            {
                config.IsValid = false;
                config.Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_BASELINE,
                                               installManifest.BaselineDisplayName, installManifest.DisplayName);
                return config;
            }

            var junePrerelease = new Version(13, 82, 3);
            var juneRelease = new Version(13, 82, 4);

            // Same baseline rule as ValidateUiInstall: a 13.82.3 baseline passes only for a
            // 13.82.4 target, any other baseline must match exactly.
            if (existingBaselineVersion.Equals(junePrerelease))
            {
                if (!juneRelease.Equals(new Version(installManifest.BaselineVersion)))
                {
                    // Patch contains the prerelease of June 2020.
                    // Detected version is June 2020 Prelease; OK.
                    // If a later version comes up as a detected, fail.
                    return new InstallConfiguration
                    {
                        InstallOperation = InstallOperation.Install,
                        IsValid = false,
                        Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_JUNE_2020_PRE_RELEASE_OR_RELEASE_BASELINE,
                                                    installManifest.BaselineDisplayName, junePrerelease, installManifest.DisplayName)
                    };
                }
            }
            else
            {
                if (!existingBaselineVersion.Equals(new Version(installManifest.BaselineVersion)))
                {
                    return new InstallConfiguration
                    {
                        InstallOperation = InstallOperation.Install,
                        IsValid = false,
                        Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_BASELINE_FOR_THIS_VERSION,
                                                installManifest.BaselineDisplayName, installManifest.BaselineVersion, installManifest.DisplayName)
                    };
                }
            }
            
            // Reached only on a fresh install with the required baseline, so the initial success
            // result is returned unchanged.
            return config;
        }

        /// <summary>
        /// Uninstall is allowed only when the related patch found has exactly this manifest's Id;
        /// another version of the patch fails.
        /// </summary>
        public InstallConfiguration ValidateUninstall(InstallManifest installManifest)
        {
            // Assume success
            var config = new InstallConfiguration
            {
                InstallOperation = InstallOperation.Uninstall,
                IsValid = true,
                Message = string.Empty
            };

            var existingPatch = GetExistingPatch(installManifest.ProductName);
            // The null check comes first because no related installation means nothing to
            // uninstall.
            if (existingPatch != null && installManifest.Id.Equals(existingPatch.Id))
            {
                return config; // This is the one we want to uninstall, correct version
            }
            
            config.IsValid = false;
            config.Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_UNINSTALLED, installManifest.DisplayName);
            return config;
        }
        
        private Version GetExistingBaselineVersion(string installDirReferenceCode)
        {
            return _windowsInstallerWrapper.GetInstalledVersion(installDirReferenceCode);
        }

        private InstallerEntity GetExistingPatch(string patchProductName)
        {
            return _registryManager.GetRelatedInstallation(patchProductName);
        }

        /// <summary>
        /// Id comparison is ordinal and case-sensitive, and a null Id on the existing patch throws.
        /// </summary>
        private bool CurrentPatchIsInstalled(InstallerEntity existingPatch, string currentPatchId)
        {
            return existingPatch.Id.Equals(currentPatchId);
        }

        /// <summary>
        /// Compares version strings as text, so "1.0" and "1.0.0" count as different versions here.
        /// </summary>
        private bool CurrentPatchVersionIsInstalled(InstallerEntity existingPatch, string currentPatchVersion)
        {
             return existingPatch.Version.Equals(currentPatchVersion);
        }
    }
}
