/*
 * Registry access on a caller-supplied base key: reading, writing and deleting values and subkey
 * trees, and counting subkeys and values. It also records or removes an installation entry for a
 * product, built from an InstallationFile plus bundle and display metadata, and looks up a related
 * installation by product name.
 */
using Microsoft.Win32;

using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Registration;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IRegistryManager
    {
        string ReadKey(RegistryKey baseKey, string subKey, string keyName);

        string[] ReadKeys(RegistryKey baseKey, string subKey, string keyName);

        string WriteKey(RegistryKey baseKey, string subKey, string keyName, string valueName, object value, RegistryValueKind registryValueKind);

        bool DeleteKey(RegistryKey baseKey, string subKey, string keyName);

        string ReadValue(RegistryKey baseKey, string subKey, string keyName);

        bool DeleteSubKeyTree(RegistryKey baseKey, string subKey);

        int SubKeyCount(RegistryKey baseKey, string subKey);

        int KeyValueCount(RegistryKey baseKey, string subKey);

        bool RegisterInstallation(InstallationFile installationFile, string productName, string id,
            string bundleUpgradeCode, string bundleVersion, string displayName, string baselineDisplayName);

        bool UnregisterInstallation(string productName);

        InstallerEntity GetRelatedInstallation(string productName);
    }
}
