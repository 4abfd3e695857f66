namespace Garvovex.Installer.Utility.Registration
{
    using System;
    using System.IO;
    using System.Security;

    using Microsoft.Win32;

    using Garvovex.Installer.Utility.FileSystem;
    using Garvovex.Installer.Utility.Interfaces;
    using Garvovex.Installer.Utility.Logging;

    /// <summary>
    /// A class responsible for manipulating the with registry instances
    /// </summary>
    public class RegistryManager : IRegistryManager
    {
        /// <summary>
        /// Entries are written under the WOW64 node of the 64-bit view, so every method that uses
        /// this path expects it to resolve there.
        /// </summary>
        private const string UninstallPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Reads value of a registry entry
        /// </summary>
        /// <param name="baseKey">The registry entry root key</param>
        /// <param name="subKey">The registry entry path key</param>
        /// <param name="keyName">The registry entry name</param>
        /// <returns>The value of the registry entry if it exists, null otherwise</returns>
        public string ReadKey(RegistryKey baseKey, string subKey, string keyName)
        {
            // The opened key is never closed in this method, and its handle stays open until
            // finalization.
            var key = baseKey.OpenSubKey(subKey);
            try
            {
                if (key != null)
                {
                    // This matches subkey names, not value names, so it only tells whether a child
                    // key called keyName exists.
                    var names = key.GetSubKeyNames();
                    foreach (var name in names)
                    {
                        if (name.Equals(keyName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The caller's spelling of keyName is returned, not the stored casing,
                            // so "Foo" matches an existing "FOO" and still returns "Foo".
                            return keyName;
                        }
                    }
                }
            }
            catch (SecurityException)
            {
                Logger.AppendToLog("Error! The user does not does not have the permissions required to read from the Registry Key '" + keyName + "'.");
            }
            catch (UnauthorizedAccessException)
            {
                Logger.AppendToLog(
                    "Error! The user does not have the necessary Registry rights to read key '" + keyName + "'.");
            }
            catch (ObjectDisposedException)
            {
                Logger.AppendToLog("Error! The Registry Key '" + keyName + "' that contains the specified value is closed.");
            }
            catch (IOException mex)
            {
                Logger.AppendToLog("Error! The Registry Key '" + keyName + "' that contains the specified value has been marked for deletion. Details '" + mex.Message + "'.");
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Reading Registry Key '" + keyName + "' failed. Details: '" + ex.Message + "'.");
            }

            // Null covers both "not found" and "read failed", and the failure cases are told apart
            // only in the log.
            return null;
        }

        /// <summary>
        /// Reads string values of a multiple keys registry  entry
        /// </summary>
        /// <param name="baseKey">The registry entry root key</param>
        /// <param name="subKey">The registry entry path key</param>
        /// <param name="keyName">The registry entry name</param>
        /// <returns>The value of the registry entry if it exists, null otherwise</returns>
        public string[] ReadKeys(RegistryKey baseKey, string subKey, string keyName)
        {
            var key = baseKey.OpenSubKey(subKey);
            try
            {
                if (key != null)
                {
                    // GetValueKind throws when the value is absent, and the catch below turns that
                    // into null.
                    var exists = key.GetValueKind(keyName).Equals(RegistryValueKind.MultiString);
                    if (exists)
                    {
                        // The value is read by the upper-cased name. Registry names are
                        // case-insensitive, so this finds the same value that was checked above.
                        return (string[])key.GetValue(keyName.ToUpper());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Reading Registry Key '" + keyName + "' failed. Details: '" + ex.Message + "'.");
            }

            return null;
        }

        /// <summary>
        /// Creates a new registry entry and it sets its value
        /// </summary>
        /// <param name="baseKey">The registry base key</param>
        /// <param name="subKey">The registry value path</param>
        /// <param name="keyName">The entry name</param>
        /// <param name="valueName">The entry value name under default</param>
        /// <param name="value">The entry value</param>
        /// <param name="registryValueKind">The entry value of registry value kind</param>
        /// <returns>The registry entry name if the path exists, empty string otherwise</returns>
        public string WriteKey(
            RegistryKey baseKey,
            string subKey,
            string keyName,
            string valueName,
            object value,
            RegistryValueKind registryValueKind)
        {
            try
            {
                var key = baseKey.OpenSubKey(subKey);
                // The full path comes from the key's ToString, which gives its full name, for
                // example "HKEY_LOCAL_MACHINE\SOFTWARE\...\Uninstall\Product", because
                // Registry.SetValue needs a root-qualified name.
                var registryKey = $"{key}\\{keyName}";
                if (key != null)
                {
                    // The result of this lookup is discarded. Registry.SetValue creates the
                    // product key when it is missing.
                    ReadKey(baseKey, subKey, keyName);

                    // An empty valueName writes the key's default value.
                    Registry.SetValue(registryKey, valueName, value, registryValueKind);
                    key.Close();
                    return keyName;
                }
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Writing Registry Key '" + keyName + "' failed. Details: '" + ex.Message + "'.");
            }

            // An empty string means the parent path was missing or the write failed.
            return string.Empty;
        }

        /// <summary>
        /// Deletes a registry entry
        /// </summary>
        /// <param name="baseKey">The registry base key</param>
        /// <param name="subKey">The registry key path</param>
        /// <param name="keyName">The registry entry name</param>
        /// <returns>True if it was removed successfully</returns>
        public bool DeleteKey(RegistryKey baseKey, string subKey, string keyName)
        {
            try
            {
                // The key is opened writable because DeleteSubKey needs write access on the
                // parent.
                var key = baseKey.OpenSubKey(subKey, true);
                if (key != null)
                {
                    var subKeyNames = key.GetSubKeyNames();
                    foreach (var name in subKeyNames)
                    {
                        if (!name.Equals(keyName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            continue;
                        }

                        // DeleteSubKey fails if the target has children, so only leaf keys can be
                        // removed here.
                        key.DeleteSubKey(keyName);
                        Logger.AppendToLog($"The Registry Key '{keyName}' has been deleted in '{baseKey}.");
                    }
                }
                else
                {
                    Logger.AppendToLog($"The Registry Sub Key for '{keyName}' does not exists in '{baseKey}.");
                }

                // True is also returned when the parent key or the named child is missing, so
                // absence counts as success.
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.AppendToLog(
                    "Error! The user does not have the necessary Registry rights to delete key '" + keyName + "'. Details: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Deleting Registry Key '" + keyName + "' failed. Details '" + ex.Message + "'.");
            }

            return false;
        }


        /// <summary>
        /// Reads value of a registry entry
        /// </summary>
        /// <param name="baseKey">The registry entry root key</param>
        /// <param name="subKey">The registry entry path key</param>
        /// <param name="keyName">The registry entry name</param>
        /// <returns>The value of the registry entry if it exists, empty string otherwise</returns>
        public string ReadValue(RegistryKey baseKey, string subKey, string keyName)
        {
            try
            {
                using (var key = baseKey.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        var value = key.GetValue(keyName);
                        if (value == null)
                            return string.Empty;

                        return value.ToString();
                    }
                }
            }
            catch (SecurityException)
            {
                Logger.AppendToLog(
                    "Error! The user does not does not have the permissions required to read from the Registry Key '" + keyName +
                    "'.");
            }
            catch (UnauthorizedAccessException)
            {
                Logger.AppendToLog(
                    "Error! The user does not have the necessary Registry rights to read key '" + keyName + "'.");
            }
            catch (ObjectDisposedException)
            {
                Logger.AppendToLog(
                    "Error! The Registry Key '" + keyName + "' that contains the specified value is closed.");
            }
            catch (IOException ex)
            {
                Logger.AppendToLog("Error! The Registry Key '" + keyName + "' that contains the specified value has been marked for deletion. Details '" + ex.Message + "'.");
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Reading Registry Key '" + keyName + "' failed. Details: '" + ex.Message + "'.");
            }

            // An empty string is also returned when the parent key is missing or the read failed.
            return string.Empty;
        }

        /// <summary>
        /// Deletes a registry entry with its subkeys and value keys
        /// </summary>
        /// <param name="baseKey">The registry base key</param>
        /// <param name="subKey">The registry key path</param>
        /// <returns>True if it was removed successfully</returns>
        public bool DeleteSubKeyTree(RegistryKey baseKey, string subKey)
        {
            try
            {
                // The key is opened only to test that it exists, so a missing tree counts as
                // success with nothing deleted.
                var key = baseKey.OpenSubKey(subKey);

                if (key != null)
                {
                    baseKey.DeleteSubKeyTree(subKey);
                }

                Logger.AppendToLog("Deleted subKey '" + subKey + "'.");

                return true;

            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Deleting Registry subkey tree '" + subKey + "' failed. Details '" + ex.Message + "'.");
            }

            return false;
        }

        /// <summary>
        /// Reads the number of subkeys of a registry entry path
        /// </summary>
        /// <param name="baseKey">The registry entry root key</param>
        /// <param name="subKey">The registry entry path key</param>
        /// <returns>The number of subkeys in the path key entry if it exists, zero otherwise</returns>
        public int SubKeyCount(RegistryKey baseKey, string subKey)
        {
            try
            {
                var key = baseKey.OpenSubKey(subKey);
                if (key != null)
                {
                    return key.SubKeyCount;
                }
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Retriving subkeys of '" + subKey + "' failed. Details '" + ex.Message + "'.");
            }

            // Zero is returned for a missing key, a key with no subkeys, and a failure alike.
            return 0;
        }

        /// <summary>
        /// Reads the number of keys in the path of the registry entry
        /// </summary>
        /// <param name="baseKey">The registry entry root key</param>
        /// <param name="subKey">The registry entry path key</param>
        /// <returns>The number of keys in the path key entry if it exists, zero otherwise</returns>
        public int KeyValueCount(RegistryKey baseKey, string subKey)
        {
            try
            {
                var key = baseKey.OpenSubKey(subKey);
                if (key != null)
                {
                    return key.ValueCount;
                }
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Retriving keys of '" + subKey + "' failed. Details '" + ex.Message + "'.");
            }

            // Zero is returned for a missing key, a key with no values, and a failure alike.
            return 0;
        }

        /// <summary>
        /// Registers an installation in Program and Features
        /// </summary>
        /// <param name="installationFile">Installation file of the product</param>
        /// <param name="productName">The name of the product to register with</param>
        /// <param name="id">The id of the product to register with</param>
        /// <param name="bundleUpgradeCode">The bundle upgrade code</param>
        /// <param name="bundleVersion">Numeric version of the engine</param>
        /// <param name="displayName">The text to display in Program and Features</param>
        /// <param name="baselineDisplayName">The display name of the baseline product (if patch)</param>
        /// <returns>True if registration was successful</returns>
        public bool RegisterInstallation(
            InstallationFile installationFile,
            string productName,
            string id,
            string bundleUpgradeCode,
            string bundleVersion,
            string displayName,
            string baselineDisplayName)
        {
            try
            {
                var key = Registry.LocalMachine;
                const string path = UninstallPath;
                // The package cache location is fixed on drive C, under a folder named by id.
                var cachePath = @"C:\ProgramData\Package Cache\" + id + @"\" + installationFile.Name;
                // The path is quoted so that a space in it does not split the command line in
                // UninstallString.
                var quotedCachePath = "\"" + cachePath + "\"";
                var modifyPath = @"C:\ProgramData\Package Cache\" + id;
                var iconPath = @"C:\ProgramData\Package Cache\" + id + @"\" + installationFile.Name;

                object installed = 1;
                var language = string.Empty;
                var modify = 1;
                var noModify = 1;
                var quietUninstallString = quotedCachePath + " uninstall";
                object resume = 1;
                var uninstallString = quotedCachePath ?? "";

                // Writing the default value first makes Registry.SetValue create the product key
                // before the named values are added.
                if (string.IsNullOrEmpty(WriteKey(key, path, productName, "", "", RegistryValueKind.String)))
                {
                    Logger.AppendToLog("Error! Could not add to Program and Features.");
                    return false;
                }
                WriteKey(key, path, productName, "DisplayIcon", iconPath, RegistryValueKind.String);
                WriteKey(key, path, productName, "DisplayName", displayName, RegistryValueKind.String);
                WriteKey(
                    key,
                    path,
                    productName,
                    "DisplayVersion",
                    installationFile.ProductVersion,
                    RegistryValueKind.String);
                // A DWord write needs a value that converts to a 32-bit integer, otherwise that
                // single write fails and is only logged.
                WriteKey(key, path, productName, "EstimatedSize", installationFile.Size, RegistryValueKind.DWord);
                WriteKey(key, path, productName, "Installed", installed, RegistryValueKind.DWord);
                WriteKey(key, path, productName, "NoModify", noModify, RegistryValueKind.DWord);
                WriteKey(key, path, productName, "ParentDisplayName", baselineDisplayName, RegistryValueKind.String);
                WriteKey(key, path, productName, "ParentKeyName", baselineDisplayName, RegistryValueKind.String);

                WriteKey(
                    key,
                    path,
                    productName,
                    "Publisher",
                    installationFile.CompanyName,
                    RegistryValueKind.String);

                WriteKey(key, path, productName, "QuietUninstallString", quietUninstallString, RegistryValueKind.String);
                WriteKey(key, path, productName, "Resume", resume, RegistryValueKind.DWord);
                WriteKey(key, path, productName, "UninstallString", uninstallString, RegistryValueKind.String);
                // DateTime.Now is stored through its culture-dependent ToString, not in a fixed
                // format.
                WriteKey(key, path, productName, "InstallDate", DateTime.Now, RegistryValueKind.String);
                WriteKey(key, path, productName, "ReleaseType", "Update", RegistryValueKind.String);
                WriteKey(key, path, productName, "NoRepair", 1, RegistryValueKind.DWord);
                // Each WriteKey swallows and logs its own errors, so one failed value does not
                // stop the rest and the method still returns true.
                WriteKey(key, path, productName, "BundleUpgradeCode", new string[] { id }, RegistryValueKind.MultiString);
                WriteKey(key, path, productName, "BundleVersion", bundleVersion, RegistryValueKind.String);
                WriteKey(key, path, productName, "BundleCachePath", cachePath, RegistryValueKind.String);
                WriteKey(key, path, productName, "BundleProviderKey", id, RegistryValueKind.String);
                WriteKey(key, path, productName, "BundlePatchCode", new string[] { bundleUpgradeCode }, RegistryValueKind.MultiString);
                WriteKey(key, path, productName, "GarvovexInstallerId", id, RegistryValueKind.String);

                Logger.AppendToLog("Entry added to Programs and Features with path '" + modifyPath + "', DisplayName '" + displayName + "' and DisplayVersion '" + installationFile.ProductVersion + "'.");
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Could not add to Program and Features. Details '" + ex.Message + "'.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes all entries of a product in Program and Features
        /// </summary>
        /// <param name="productName">The name of the product to unregister</param>
        /// <returns>True if the unregistration was successful</returns>
        public bool UnregisterInstallation(string productName)
        {
            var key = Registry.LocalMachine;
            // The key is built from the same UninstallPath that RegisterInstallation writes to, so
            // it removes the whole entry it created.
            var path = string.Format(@"{0}\{1}", UninstallPath, productName);

            Logger.AppendToLog("Will unregister product '" + productName + "' from '" + key.Name + "'.");

            return DeleteSubKeyTree(key, path);
        }

        /// <summary>
        /// Returns related product that is already installed on path
        /// </summary>
        /// <returns>Installed baseline</returns>
        public InstallerEntity GetRelatedInstallation(string productName)
        {
            var key = Registry.LocalMachine;
            var path = UninstallPath;
            var productSubKey = ReadKey(key, path, productName);

            // A null result from ReadKey means the product key is not present or the lookup
            // failed.
            if (string.IsNullOrEmpty(productSubKey)) return null;
            path = path + @"\" + productSubKey;
            // Each ReadValue returns an empty string for a missing value, so the entity may have
            // blank fields.
            var id = ReadValue(key, path, "GarvovexInstallerId");
            var version = ReadValue(key, path, "BundleVersion");
            var uninstallString = ReadValue(key, path, "UninstallString");
            var name = ReadValue(key, path, "DisplayName");

            return new InstallerEntity
            {
                Id = id,
                Name = name,
                Version = version,
                UninstallString = uninstallString
            };
        }
    }
}
