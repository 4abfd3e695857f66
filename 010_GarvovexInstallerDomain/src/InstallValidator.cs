/*
 * Decides from an install manifest whether a patch may be installed or uninstalled, and what the
 * installer should do, returning the answer as an InstallConfiguration rather than throwing when a
 * rule fails. Three injected collaborators supply the machine state: the Windows Installer wrapper
 * reports the installed baseline version, the registry manager returns the related installed
 * patch, and the file system manager reports leftover Package Cache entries. The interactive and
 * silent validators apply the same baseline and cache rules in different orders. The interactive
 * one checks the baseline first and offers an uninstall when the same patch is already present.
 * The silent one checks the existing patch first and checks the baseline only when no related
 * patch is installed.
 */
using System;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Domain.Interfaces;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using Garvovex.Installer.Utility.Registration;

namespace Garvovex.Installer.Domain
{
    /// <summary>
    /// Holds no state beyond its three collaborators, so each validation reads the machine state
    /// afresh on every call.
    /// </summary>
    public class InstallValidator : IInstallValidator
    {
        private readonly IWindowsInstallerWrapper _windowsInstallerWrapper;
        private readonly IRegistryManager _registryManager;
        private readonly IFileSystemManager _fileSystemManager;
        public InstallValidator(IWindowsInstallerWrapper windowsInstallerWrapper,
            IRegistryManager registryManager,
            IFileSystemManager fileSystemManager)
        {
            _windowsInstallerWrapper = windowsInstallerWrapper;
            _registryManager = registryManager;
            _fileSystemManager = fileSystemManager;
        }
        /// <summary>
        /// Runs the checks in a fixed order and returns at the first that decides: baseline
        /// present, baseline version matches, no leftover Package Cache entry, no existing patch,
        /// same patch Id, same version string, newer existing version. Anything left is an upgrade
        /// or downgrade that replaces the old patch.
        /// </summary>
        public InstallConfiguration ValidateUiInstall(InstallManifest installManifest)
        {
            var baseLineVersion = GetExistingBaselineVersion(installManifest.InstallDirReferenceCode);
            if (baseLineVersion == null)
            {
                // A missing baseline blocks the install before any patch state is examined.
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = false,
                    Message =
                        string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_BASELINE,
                            installManifest.BaselineDisplayName, installManifest.DisplayName)
                };
            }
            
            // An installed baseline of 13.82.3 is accepted only for a manifest whose baseline is
            // 13.82.4, and every other installed baseline must equal the manifest's
            // BaselineVersion exactly. For example, installed 13.82.3 with manifest 13.82.4
            // passes, installed 13.82.3 with manifest 13.82.3 is rejected, and installed 13.82.5
            // with manifest 13.82.5 passes.
            var may2020Release = new Version(13, 82, 3);
            var june2020PreRelease = new Version(13, 82, 4);

            if (baseLineVersion.Equals(may2020Release))
            {
                // new Version(string) throws if BaselineVersion is not a parseable version string,
                // so a malformed manifest surfaces as an exception, not as an invalid
                // configuration.
                if (!june2020PreRelease.Equals(new Version(installManifest.BaselineVersion)))
                {
                    return new InstallConfiguration
                    {
                        InstallOperation = InstallOperation.Install,
                        IsValid = false,
                        Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_JUNE_2020_PRE_RELEASE_OR_RELEASE_BASELINE,
                            installManifest.BaselineDisplayName, may2020Release, installManifest.DisplayName)
                    };
                }
            }
            else if (!baseLineVersion.Equals(new Version(installManifest.BaselineVersion)))
            {
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = false,
                    Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_BASELINE_FOR_THIS_VERSION,
                        installManifest.BaselineDisplayName, installManifest.BaselineVersion, installManifest.DisplayName)
                };
            }
            // A null result is treated throughout as no related patch installed.
            var existingPatch = GetExistingPatch(installManifest.ProductName);           

            // Check PackageCache to prevent reinstall before the patch has been uninstalled.
            if (existingPatch == null && this._fileSystemManager.PackageCacheEntryExists(installManifest.Id))
            {
                // The log line gives the full folder path, built from CommonApplicationData,
                // "Package Cache" and the manifest Id, so it can be cleared by hand; the user only
                // sees the resource message.
                Logger.AppendToLog(@"There is a Package Cache entry for this patch. If the machine has been rebooted after the patch was uninstalled you may delete the folder '"
                    + System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Package Cache\"
                    + installManifest.Id + "'");
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = false,
                    Message = CommonStrings.INSTALLATION_FAILED_PACKAGE_CACHE_EXISTS_REBOOT
                };
            }
            
            //There is not an existing patch
            if (existingPatch == null)
            {
                // A clean machine with a matching baseline is the plain install case.
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = true
                };
            }

            //The current product installer is already installed
            var currentPatchIsInstalled = CurrentPatchIsInstalled(existingPatch, installManifest.Id);
            // When the Id matches, this exact patch is already on the machine, so the interactive
            // path offers an uninstall instead of reporting an error.
            if (currentPatchIsInstalled)
            {
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Uninstall,
                    IsValid = true
                };
            }
            
            // Current product patch (installer) version is already installed
            var currentPatchVersionIsInstalled =
                CurrentPatchVersionIsInstalled(existingPatch, installManifest.Version);
            // The version strings are compared as plain strings, so a different patch with an
            // identical version string is refused; "2.0" and "2.0.0" do not match here and fall
            // through to the Version comparison.
            if (currentPatchVersionIsInstalled)
            {
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = false,
                    Message = CommonStrings.INSTALLATION_FAILED_CURRENT_PATCH_VERSION_ALREADY_INSTALLED
                };
            }
            
            var existingPatchVersion = new Version(existingPatch.Version);
            var currentPatchVersion = new Version(installManifest.Version);

            // The versions are compared as System.Version, component by component. An existing
            // 2.10.0 against a current 2.9.0 counts as newer and blocks the install, where a text
            // comparison would order them the other way.
            if (existingPatchVersion > currentPatchVersion)
            {
                return new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = false,
                    Message = string.Format(CommonStrings.INSTALLATION_FAILED_NEWER_PATCH_ALREADY_INSTALLED, installManifest.DisplayName)
                };
            }

            // Reached when a different patch whose version is not newer is installed;
            // UninstallOldPatch signals that the existing patch is to be removed as part of this
            // install.
            return new InstallConfiguration
            {
                UninstallOldPatch = true,
                IsValid = true
            };
        }
        /// <summary>
        /// Starts from a valid Install result and changes it as checks fail. Unlike the interactive
        /// path, an identical installed patch is an error here, not an uninstall offer. The
        /// baseline is checked only when no related patch exists, so an upgrade over an existing
        /// patch skips the baseline rules.
        /// </summary>
        public InstallConfiguration ValidateSilentInstall(InstallManifest installManifest)
        {
            const string emptyMessage = "";
            var install = new InstallConfiguration
            {
                InstallOperation = InstallOperation.Install,
                IsValid = true,
                Message = emptyMessage
            };

            var existingPatch = GetExistingPatch(installManifest.ProductName);

            // Check PackageCache to prevent reinstall before the patch has been uninstalled.
            if (existingPatch == null && this._fileSystemManager.PackageCacheEntryExists(installManifest.Id))
            {
                // Same cache rule as the interactive path, but without the log line naming the
                // folder.
                return (new InstallConfiguration
                {
                    InstallOperation = InstallOperation.Install,
                    IsValid = false,
                    Message = CommonStrings.INSTALLATION_FAILED_PACKAGE_CACHE_EXISTS_REBOOT
                });
            }
            
            //There is an existing patch           
            if (existingPatch != null)
            {
                //The current product installer is already installed
                var currentPatchIsInstalled = CurrentPatchIsInstalled(existingPatch, installManifest.Id);
                // Returns at once: the silent path never switches the operation to Uninstall.
                if (currentPatchIsInstalled)
                {
                    install.IsValid = false;
                    install.Message = string.Format(CommonStrings.INSTALLATION_FAILED_CURRENT_PATCH_ALREADY_INSTALLED, installManifest.DisplayName);
                    return install;
                }
                
                //Check if the current product ( installer) version is already installed
                var currentPatchVersionIsInstalled =
                    CurrentPatchVersionIsInstalled(existingPatch, installManifest.Version);
                // This branch sets the failure but does not return, so control continues into the
                // version comparison below.
                if (currentPatchVersionIsInstalled)
                {
                    install.IsValid = false;
                    install.Message = CommonStrings.INSTALLATION_FAILED_CURRENT_PATCH_VERSION_ALREADY_INSTALLED;
                }
                
                //Check if a newer existing patch version is already installed
                var existingPatchVersion = new Version(existingPatch.Version);
                var currentPatchVersion = new Version(installManifest.Version);

                if (existingPatchVersion > currentPatchVersion)
                {
                    install.IsValid = false;
                    install.Message = string.Format(CommonStrings.INSTALLATION_FAILED_NEWER_PATCH_ALREADY_INSTALLED, installManifest.DisplayName);
                    return install;
                }
                
                //Valid upgrade or downgrade
                install.UninstallOldPatch = true;
                return install;
            }
            
            //Check if the Baseline is installed
            var baseLineVersion = GetExistingBaselineVersion(installManifest.InstallDirReferenceCode);
            // A missing baseline does not return here; the result falls through to the final
            // return with IsValid false and the baseline message.
            if (baseLineVersion == null)
            {
                install.IsValid = false;
                install.Message = string.Format(
                    CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_BASELINE,
                    installManifest.BaselineDisplayName, installManifest.DisplayName);
            }
            else
            {
                // Same baseline rule as the interactive path: 13.82.3 installed needs a manifest
                // baseline of 13.82.4, and any other installed baseline must match exactly.
                var may2020Release = new Version(13, 82, 3);
                var june2020PreRelease = new Version(13, 82, 4);

                if (baseLineVersion.Equals(may2020Release)) 
                {
                    if (!june2020PreRelease.Equals(new Version(installManifest.BaselineVersion)))
                    {
                        return new InstallConfiguration
                        {
                            InstallOperation = InstallOperation.Install,
                            IsValid = false,
                            Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_INSTALLED_NO_JUNE_2020_PRE_RELEASE_OR_RELEASE_BASELINE,
                                installManifest.BaselineDisplayName, may2020Release, installManifest.DisplayName)
                        };
                    }
                }
                else if (!baseLineVersion.Equals(new Version(installManifest.BaselineVersion)))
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

            // Reached for a valid plain install, or carrying the missing-baseline failure set
            // above.
            return install;
        }
        /// <summary>
        /// Valid only if the registry reports a related patch whose Id equals the manifest Id. No
        /// existing patch and a different patch Id both yield the same cannot-be-uninstalled
        /// message.
        /// </summary>
        public InstallConfiguration ValidateUninstall(InstallManifest installManifest)
        {
            const string emptyMessage = "";
            var uninstall = new InstallConfiguration
            {
                InstallOperation = InstallOperation.Uninstall,
                IsValid = true,
                Message = emptyMessage
            };

            var existingPatch = GetExistingPatch(installManifest.ProductName);

            if (existingPatch != null && installManifest.Id.Equals(existingPatch.Id))
            {
                return uninstall;
            }

            uninstall.IsValid = false;
            uninstall.Message = string.Format(CommonStrings.INSTALLATION_FAILED_CAN_NOT_BE_UNINSTALLED,
                installManifest.DisplayName);
            return uninstall;
        }

        /// <summary>
        /// Looks up the installed product by the manifest's InstallDirReferenceCode through the
        /// Windows Installer wrapper; callers treat null as baseline not installed.
        /// </summary>
        private Version GetExistingBaselineVersion(string installDirReferenceCode)
        {
            return _windowsInstallerWrapper.GetInstalledVersion(installDirReferenceCode);
        }

        /// <summary>
        /// Asks the registry for the installed patch related to the given product name; callers
        /// treat null as none.
        /// </summary>
        private InstallerEntity GetExistingPatch(string patchProductName)
        {
            return _registryManager.GetRelatedInstallation(patchProductName);
        }
        /// <summary>
        /// Callers reach this only after a null check on existingPatch, so the entity itself is
        /// never null here.
        /// </summary>
        private bool CurrentPatchIsInstalled(InstallerEntity existingPatch, string currentPatchId)
        {
            return existingPatch.Id.Equals(currentPatchId);
        }
        /// <summary>
        /// This is a text comparison, unlike the Version ordering used afterwards, so
        /// equal-but-differently-written versions are not caught here.
        /// </summary>
        private bool CurrentPatchVersionIsInstalled(InstallerEntity existingPatch, string currentPatchVersion)
        {
            return existingPatch.Version.Equals(currentPatchVersion);
        }
    }
}
