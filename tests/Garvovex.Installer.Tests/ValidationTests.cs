/*
 * Checks InstallValidator's decision for UI, silent and uninstall runs against combinations of an
 * installed baseline version and an already registered patch, plus one PrerequisiteValidator
 * service check.
 */
using Garvovex.Installer.Domain;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Utility;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Prerequisite;
using Garvovex.Installer.Utility.Registration;

namespace Garvovex.Installer.Tests
{
    public class ValidationTests : InstallerTestBase
    {
        /// <summary>
        /// Used for a registered patch that the cases expect to be treated as this same patch, with
        /// the manifest's version 13.42.14; "{other}" is used for a different patch.
        /// </summary>
        private const string SameId = "{7A0D3C52-1111-4C7E-9D51-3E2B7C0F0001}";

        /// <summary>
        /// Traced cases: no baseline or baseline 13.42.2 is invalid and 13.42.1 is valid; the same
        /// patch turns a UI run into Uninstall but fails a silent one; another patch newer than
        /// 13.42.14 blocks, while an older one is valid with UninstallOldPatch; uninstall with no
        /// patch registered is invalid.
        /// </summary>
        [Theory]
        [InlineData("ui", null, null, null, false, InstallOperation.Install, false)]
        [InlineData("ui", "13.42.2", null, null, false, InstallOperation.Install, false)]
        [InlineData("ui", "13.42.1", null, null, true, InstallOperation.Install, false)]
        [InlineData("ui", "13.42.1", SameId, "13.42.14", true, InstallOperation.Uninstall, false)]
        [InlineData("ui", "13.42.1", "{other}", "13.42.20", false, InstallOperation.Install, false)]
        [InlineData("ui", "13.42.1", "{other}", "13.42.7", true, InstallOperation.Install, true)]
        [InlineData("silent", "13.42.1", SameId, "13.42.14", false, InstallOperation.Install, false)]
        [InlineData("silent", null, null, null, false, InstallOperation.Install, false)]
        [InlineData("silent", "13.42.1", "{other}", "13.42.7", true, InstallOperation.Install, true)]
        [InlineData("uninstall", "13.42.1", SameId, "13.42.14", true, InstallOperation.Uninstall, false)]
        [InlineData("uninstall", "13.42.1", null, null, false, InstallOperation.Uninstall, false)]
        public void ValidationDecidesOnInstalledVersions(string mode, string baseline, string patchId, string patchVersion,
            bool valid, InstallOperation operation, bool uninstallOldPatch)
        {
            var registry = new FakeRegistry();
            if (patchId != null)
            {
                // Registered under the product name the validator is expected to look up.
                registry.Installations["GarvovexSenseEnterprisePatch"] = new InstallerEntity { Id = patchId, Version = patchVersion };
            }
            var msi = new FakeWindowsInstaller { BaselineVersion = baseline == null ? null : new Version(baseline) };
            var validator = new InstallValidator(msi, registry, new FileSystemManager());
            var manifest = new ManifestExtractor(new XmlHelper(), new EmbeddedFileHelper()).ExtractManifest();

            var result = mode == "ui" ? validator.ValidateUiInstall(manifest)
                : mode == "silent" ? validator.ValidateSilentInstall(manifest) : validator.ValidateUninstall(manifest);

            Assert.Equal(valid, result.IsValid);
            Assert.Equal(operation, result.InstallOperation);
            Assert.Equal(uninstallOldPatch, result.UninstallOldPatch);
            // A result is valid exactly when its message is empty.
            Assert.Equal(valid, string.IsNullOrEmpty(result.Message));
        }

        [Fact]
        public void DisabledServiceIsAPrerequisiteError()
        {
            // Every registry read returns "4"; one error naming the service is expected.
            var validator = new PrerequisiteValidator(new FakeRegistry { ReadValueResult = "4" }, new SystemDependencyManager());

            var message = validator.DoServiceStateValidation(new List<string> { "GarvovexSenseEngineService" }).Single();

            Assert.Equal(MessageTypeEnum.Error, message.MessageType);
            Assert.Contains("GarvovexSenseEngineService", message.Message);
        }
    }
}
