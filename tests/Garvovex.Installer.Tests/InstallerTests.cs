/*
 * Runs the patch installer end to end on temporary folders, with the real file operations and
 * embedded manifest but in-memory registry, service and Windows Installer doubles. Each test gets
 * a fresh instance, so the files the constructor seeds, the manifest it extracts and the doubles
 * all start clean. Tests then change the manifest or services and call Install, Uninstall,
 * UnpackPayload or CheckNetFrameworkVersion through CreateInstaller. Every installer a test
 * creates shares the same registry, service and factory doubles, which lets an uninstall see what
 * the preceding install registered.
 */
using System.Diagnostics;
using Garvovex.Installer.Actions;
using Garvovex.Installer.Actions.FileActions;
using Garvovex.Installer.Domain;
using Garvovex.Installer.Domain.Entity;
using Garvovex.Installer.Localization;
using Garvovex.Installer.Utility;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Messaging;
using Garvovex.Installer.Utility.VersionInfo;
using PatchInstaller = Garvovex.Installer.Domain.Installer;

namespace Garvovex.Installer.Tests
{
    public class InstallerTests : InstallerTestBase
    {
        private const string Service = "GarvovexSenseEngineService";
        private readonly FakeRegistry _registry = new FakeRegistry();
        private readonly FakeServiceManager _services = new FakeServiceManager();
        private readonly MessageManager _messages = new MessageManager();
        private readonly TestFileOperationManagerFactory _factory;
        private readonly InstallManifest _manifest;

        public InstallerTests()
        {
            _factory = new TestFileOperationManagerFactory(Root);
            // Read from the test assembly's embedded resources, which the base constructor made
            // the entry assembly; that constructor has already created bin and the data folder, so
            // the writes below succeed.
            _manifest = new ManifestExtractor(new XmlHelper(), new EmbeddedFileHelper()).ExtractManifest();
            File.WriteAllText(ReplacedFile, "original");
            File.WriteAllText(RemovedFile, "to remove");
        }

        private string NewFile => Path.Combine(InstallDir, "bin", "new.txt");
        private string ReplacedFile => Path.Combine(InstallDir, "bin", "replace.txt");
        private string RemovedFile => Path.Combine(DataDir, "remove.txt");

        /// <summary>
        /// Builds a new installer per call over the shared doubles; connectorsFolder only changes
        /// where NetFrameworkHandler looks, and defaults to Root.
        /// </summary>
        private PatchInstaller CreateInstaller(string connectorsFolder = null) =>
            new PatchInstaller(_services, _factory, _registry, new SystemDependencyManager(), new EmbeddedFileHelper(),
                new FakeWindowsInstaller { InstallDir = InstallDir }, _messages, new PatchUninstaller(_registry),
                new NetFrameworkHandler(_registry, connectorsFolder ?? Root), new PatchInfoHelper(), new FileSystemManager());

        /// <summary>
        /// Overrides only the dry run, which reports success, so the action passes the pre-check;
        /// the test using it expects the real run to fail after the manifest's actions were
        /// applied.
        /// </summary>
        private class FailingFileAction : FileAction
        {
            public override DryRunResult ApplyDryRun(IFileOperationManager fileOperationManager) =>
                new DryRunResult { Successful = true };
        }

        [Fact]
        public void ManifestIsReadFromTheEmbeddedResource()
        {
            Assert.Equal("13.42.14", _manifest.Version);
            Assert.Collection(_manifest.FileActions,
                x => Assert.IsType<NewFileAction>(x), x => Assert.IsType<ReplaceFileAction>(x), x => Assert.IsType<RemoveFileAction>(x));
            Assert.Equal("/remove.txt", _manifest.FileActions[2].RelativePath);
            Assert.Equal(Service, _manifest.Services.Single().Name);
            Assert.Equal("Data", _manifest.StaticFolders.Single().Label);
        }

        [Fact]
        public void InstallAppliesThePatchAndUninstallRestoresTheFiles()
        {
            // The service starts out running, so the install has to stop it and start it again.
            _services.Started.Add(Service);
            var totalSteps = 0;
            _messages.TotalProgressStepsReceived += (s, e) => totalSteps = e.TotalSteps;

            var install = CreateInstaller().Install(_manifest, hasUi: true, serviceTimeoutInSeconds: 0);

            Assert.True(install.Success, install.ErrorMessage);
            // The handler keeps only the last reported total, so this checks the final step count,
            // 6.
            Assert.Equal(1 * 2 + 3 + 1, totalSteps);
            Assert.Equal("new from patch\n", File.ReadAllText(NewFile));
            Assert.Equal("replaced by patch\n", File.ReadAllText(ReplacedFile));
            Assert.False(File.Exists(RemovedFile));
            Assert.Equal("13.42.14", _registry.GetRelatedInstallation(_manifest.ProductName).Version);
            Assert.Equal(new[] { Service }, _services.Stopped);
            Assert.Contains(Service, _services.Started);

            var progressTexts = new List<string>();
            // Subscribed only after the install, so only the uninstall's progress texts are
            // collected.
            _messages.UpdateProgressTextReceived += (s, e) => progressTexts.Add(e.ProgressText);
            var uninstall = CreateInstaller().Uninstall(_manifest, serviceTimeoutInSeconds: 0);

            Assert.True(uninstall.Success, uninstall.ErrorMessage);
            Assert.False(File.Exists(NewFile));
            Assert.Equal("original", File.ReadAllText(ReplacedFile));
            Assert.Equal("to remove", File.ReadAllText(RemovedFile));
            Assert.Null(_registry.GetRelatedInstallation(_manifest.ProductName));
            // Uninstall schedules the package-cache removal instead of deleting the entry; the
            // test factory only records that call.
            Assert.True(_factory.RemovalScheduled);
            Assert.Contains(CommonStrings.PROGRESS_UNINSTALLING_FILES, progressTexts);
        }

        [Fact]
        public void InstallKeepsTheRunningProgramInThePackageCacheAsItsUninstaller()
        {
            Assert.True(CreateInstaller().Install(_manifest, serviceTimeoutInSeconds: 0).Success);

            // The factory puts the backup folder at Root/cache/<manifest id>, so the test host's
            // own executable is expected there byte for byte.
            var cached = Path.Combine(Root, "cache", _manifest.Id, Path.GetFileName(Environment.ProcessPath));
            Assert.Equal(File.ReadAllBytes(Environment.ProcessPath), File.ReadAllBytes(cached));
        }

        [Fact]
        public void FailedFileActionRollsBackTheAppliedOnes()
        {
            // Appended after the three manifest actions; the manifest belongs to this test
            // instance, so the change does not reach other tests.
            _manifest.FileActions.Add(new FailingFileAction { RootFolder = "InstallDir", RelativePath = "/bin/other.txt" });
            _services.Started.Add(Service);

            var result = CreateInstaller().Install(_manifest, startServices: true, serviceTimeoutInSeconds: 0);

            Assert.False(result.Success);
            Assert.Equal(CommonStrings.INSTALLATION_ERROR_COULD_NOT_APPLY_FILE_ACTIONS, result.ErrorMessage);
            Assert.False(File.Exists(NewFile));
            Assert.Equal("original", File.ReadAllText(ReplacedFile));
            Assert.Equal("to remove", File.ReadAllText(RemovedFile));
            Assert.Empty(_registry.Installations);
            // startServices is true, so the service is expected to be running again after the
            // rollback.
            Assert.Contains(Service, _services.Started);
        }

        [Fact]
        public void FileHeldOpenFailsTheDryRunAndNamesTheProcess()
        {
            // FileShare.None keeps the file locked by this process, so the dry run fails and its
            // message is expected to name this process; the checks after the using block show
            // nothing was changed.
            using (File.Open(ReplacedFile, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                var result = CreateInstaller().Install(_manifest, serviceTimeoutInSeconds: 0);

                Assert.False(result.Success);
                Assert.Contains(Process.GetCurrentProcess().ProcessName, result.ErrorMessage);
            }

            Assert.False(File.Exists(NewFile));
            Assert.Equal("original", File.ReadAllText(ReplacedFile));
        }

        [Fact]
        public void UnpackPayloadWritesThePatchFiles()
        {
            var target = Path.Combine(Root, "unpacked");

            var result = CreateInstaller().UnpackPayload(_manifest, target);

            Assert.True(result.Success);
            Assert.Equal("replaced by patch\n", File.ReadAllText(Path.Combine(target, "bin", "replace.txt")));
        }

        [Theory]
        [InlineData("528040", true)]
        [InlineData("533320", false)]
        public void ConnectorConfigIsPointedAtNetFramework48UnlessTheNewerIsInstalled(string release, bool updated)
        {
            var config = Path.Combine(Root, "connectors", "QvOdbcConnectorPackage", "QvOdbcConnectorPackage.exe.config");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            File.WriteAllText(config, "<configuration><startup><supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.6.2\" /></startup></configuration>");
            // Every registry read returns this release string; "528040" is expected to get the
            // config rewritten to v4.8, and "533320" to leave it at v4.6.2.
            _registry.ReadValueResult = release;
            _manifest.FileActions.Add(new NewFileAction { Name = "QvOdbcConnectorPackage.exe", Version = "7.60.0" });

            CreateInstaller(Path.Combine(Root, "connectors")).CheckNetFrameworkVersion(_manifest, new FileSystemManager());

            Assert.Equal(updated, File.ReadAllText(config).Contains("Version=v4.8\""));
        }
    }
}
