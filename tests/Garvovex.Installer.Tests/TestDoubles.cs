/*
 * Supplies the shared base for installer tests and the in-memory doubles that tests pass to the
 * installer. The base gives each test instance its own temp root with install and data folders. It
 * also sets process-wide state: the entry assembly, the static logger and an environment variable,
 * which is why test parallelization is switched off for the assembly. The registry and service
 * doubles keep plain collections that tests seed and inspect. The file-operation factory wraps the
 * real FileOperationManger, routes its unpack and cache folders under the root, and turns the
 * scheduled cache removal into a flag.
 */
using System.Reflection;
using Garvovex.Installer.Utility;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Registration;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garvovex.Installer.Tests
{
    /// <summary>
    /// A temporary install folder, data folder and package cache, the logger set and this test
    /// assembly made the entry assembly that the embedded manifest and payload are read from.
    /// </summary>
    public abstract class InstallerTestBase : IDisposable
    {
        protected readonly string Root = Directory.CreateTempSubdirectory("installer-test").FullName;
        protected string InstallDir => Path.Combine(Root, "install");
        protected string DataDir => Path.Combine(Root, "data");

        protected InstallerTestBase()
        {
            // Makes Assembly.GetEntryAssembly return this test assembly, where the manifest and
            // payload are embedded.
            Assembly.SetEntryAssembly(typeof(InstallerTestBase).Assembly);
            Utility.Logging.Logger.SetLogger(new HybridLogger(Path.Combine(Root, "log", "install.log")));
            Directory.CreateDirectory(Path.Combine(InstallDir, "bin"));
            Directory.CreateDirectory(DataDir);
            // Set process-wide to this test's data folder; each new test instance overwrites it.
            Environment.SetEnvironmentVariable("GARVOVEX_TEST_DATA", DataDir);
        }

        /// <summary>
        /// Deletes the whole temp root recursively.
        /// </summary>
        public void Dispose() => Directory.Delete(Root, true);
    }

    /// <summary>
    /// A null BaselineVersion means no product is installed; every call returns the same folder and
    /// version whatever code is passed, and no other patch is ever reported.
    /// </summary>
    public class FakeWindowsInstaller : IWindowsInstallerWrapper
    {
        public string InstallDir { get; set; }
        public Version BaselineVersion { get; set; }
        public string GetInstallDir(string upgradeCode) => InstallDir;
        public Version GetInstalledVersion(string upgradeCode) => BaselineVersion;
        public bool IsProductInstalled(string productCode) => BaselineVersion != null;
        public bool OtherPatchInstalled(string patchCode) => false;
    }

    /// <summary>
    /// The uninstall entries and the .NET Framework release value, in memory.
    /// </summary>
    public class FakeRegistry : IRegistryManager
    {
        public Dictionary<string, InstallerEntity> Installations { get; } = new Dictionary<string, InstallerEntity>();
        public string ReadValueResult { get; set; } = "528040";

        public bool RegisterInstallation(InstallationFile installationFile, string productName, string id,
            string bundleUpgradeCode, string bundleVersion, string displayName, string baselineDisplayName)
        {
            // Keyed by product name, so registering the same product again replaces the entry;
            // only the id, display name and bundle version are kept.
            Installations[productName] = new InstallerEntity { Id = id, Name = displayName, Version = bundleVersion };
            return true;
        }

        public bool UnregisterInstallation(string productName) => Installations.Remove(productName);
        /// <summary>
        /// Returns null for an unregistered product, which the uninstall test relies on.
        /// </summary>
        public InstallerEntity GetRelatedInstallation(string productName) => Installations.GetValueOrDefault(productName);
        /// <summary>
        /// Returns ReadValueResult for every key, "528040" by default.
        /// </summary>
        public string ReadValue(RegistryKey baseKey, string subKey, string keyName) => ReadValueResult;
        /// <summary>
        /// Members no test needs throw NotSupportedException, so reaching one fails the test.
        /// </summary>
        public string ReadKey(RegistryKey baseKey, string subKey, string keyName) => throw new NotSupportedException();
        public string[] ReadKeys(RegistryKey baseKey, string subKey, string keyName) => throw new NotSupportedException();
        public string WriteKey(RegistryKey baseKey, string subKey, string keyName, string valueName, object value,
            RegistryValueKind registryValueKind) => throw new NotSupportedException();
        public bool DeleteKey(RegistryKey baseKey, string subKey, string keyName) => throw new NotSupportedException();
        public bool DeleteSubKeyTree(RegistryKey baseKey, string subKey) => throw new NotSupportedException();
        public int SubKeyCount(RegistryKey baseKey, string subKey) => throw new NotSupportedException();
        public int KeyValueCount(RegistryKey baseKey, string subKey) => throw new NotSupportedException();
    }

    /// <summary>
    /// Services as a set of started names; Windows service control is absent here.
    /// </summary>
    public class FakeServiceManager : IServiceManager
    {
        public HashSet<string> Started { get; } = new HashSet<string>();
        /// <summary>
        /// Stopped keeps call order and duplicates, letting tests check exactly which services were
        /// stopped and how often.
        /// </summary>
        public List<string> Stopped { get; } = new List<string>();

        public bool StopServices(List<string> services, Action reportAction, int timeoutInSeconds)
        {
            // Ignores the timeout, reports once per service and always succeeds.
            services.ForEach(x => { Started.Remove(x); Stopped.Add(x); reportAction(); });
            return true;
        }

        public bool StartServices(List<string> services, Action reportAction)
        {
            services.ForEach(x => { Started.Add(x); reportAction(); });
            return true;
        }

        public bool ServiceIsStarted(string serviceName) => Started.Contains(serviceName);
        /// <summary>
        /// True when none of the names is running, including for an empty list.
        /// </summary>
        public bool ServicesAreStopped(List<string> services) => !services.Any(Started.Contains);
    }

    /// <summary>
    /// The real FileOperationManger with its unpack and backup folders under the test root. The
    /// removal after reboot (MoveFileEx, Windows only) is recorded instead.
    /// </summary>
    public class TestFileOperationManagerFactory : IFileOperationManagerFactory
    {
        private readonly string _root;
        public bool RemovalScheduled { get; private set; }

        public TestFileOperationManagerFactory(string root) => _root = root;

        /// <summary>
        /// Each call without a location gets a fresh GUID folder under Root/unpack.
        /// </summary>
        public IFileOperationManager CreateFileOperationManager(string id, Dictionary<string, string> staticFolders) =>
            CreateFileOperationManager(id, staticFolders, Path.Combine(_root, "unpack", Guid.NewGuid().ToString()));

        /// <summary>
        /// The backup folder depends only on the id, so an install and a later uninstall of the
        /// same manifest share Root/cache/&lt;id&gt;, where the install test finds the cached
        /// executable.
        /// </summary>
        public IFileOperationManager CreateFileOperationManager(string id, Dictionary<string, string> staticFolders, string unpackLocation) =>
            new Manager(new FileOperationManger(unpackLocation, Path.Combine(_root, "cache", id), staticFolders), this);

        /// <summary>
        /// Forwards every call to the real manager except SchedulePackageCacheEntryRemoval, which
        /// only sets the factory's RemovalScheduled flag.
        /// </summary>
        private class Manager : IFileOperationManager
        {
            private readonly FileOperationManger _m;
            private readonly TestFileOperationManagerFactory _factory;
            public Manager(FileOperationManger m, TestFileOperationManagerFactory factory) { _m = m; _factory = factory; }
            public bool CopyFileToDestination(string root, string path) => _m.CopyFileToDestination(root, path);
            public bool RestoreFileToDestination(string root, string path) => _m.RestoreFileToDestination(root, path);
            public bool BackupFile(string root, string path) => _m.BackupFile(root, path);
            public bool RemoveFile(string root, string path) => _m.RemoveFile(root, path);
            public bool RemoveFileIfPresent(string root, string path) => _m.RemoveFileIfPresent(root, path);
            public bool UnpackInstallerPayload(string path) => _m.UnpackInstallerPayload(path);
            public void RemoveUnpackedInstallerPayload() => _m.RemoveUnpackedInstallerPayload();
            public InstallationFile CreateInstallationFile(string path, string code) => _m.CreateInstallationFile(path, code);
            public bool CopyInstallerExecutableToBackupFolder(InstallationFile file) => _m.CopyInstallerExecutableToBackupFolder(file);
            public Tuple<bool, string> TryOpen(string root, string path) => _m.TryOpen(root, path);
            public void RemovePackageCacheEntry() => _m.RemovePackageCacheEntry();
            public void SchedulePackageCacheEntryRemoval() => _factory.RemovalScheduled = true;
        }
    }
}
