/*
 * Wraps Microsoft.Win32 registry access and uses it to add, remove and look up the product's
 * Programs and Features entry under the Wow6432Node Uninstall key of HKEY_LOCAL_MACHINE. The
 * helpers catch exceptions raised inside their try blocks, log them and return a fallback: null,
 * an empty string, false or 0. Because of this, callers often cannot tell a failure from an absent
 * key or value. RegisterInstallation writes every value through WriteKey, UnregisterInstallation
 * deletes the product's subtree through DeleteSubKeyTree, and GetRelatedInstallation finds the
 * entry with ReadKey and then reads it with ReadValue.
 */
using System;
using Microsoft.Win32;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Utility.Registration
{
    /// <summary>
    /// Filled by GetRelatedInstallation: Id from GarvovexInstallerId, Version from BundleVersion,
    /// and Name and UninstallString from DisplayName and UninstallString. Any of these is an empty
    /// string when the value is missing.
    /// </summary>
    public class InstallerEntity
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public string UninstallString { get; set; }
    }

    public class RegistryManager : IRegistryManager
    {
        /// <summary>
        /// Checks whether subKey has a direct child whose name equals keyName ignoring case, and
        /// returns keyName as passed in, not the stored spelling; for example, a stored child
        /// 'ProductA' with keyName 'producta' returns 'producta'. Returns null when subKey is
        /// missing, no child matches, or reading fails.
        /// </summary>
        public string ReadKey(RegistryKey baseKey, string subKey, string keyName)
        {
            // Opening happens before the try, so an exception from opening subKey itself reaches
            // the caller instead of being logged.
            RegistryKey localRegistry = baseKey.OpenSubKey(subKey);

            try
            {
                if (localRegistry != null)
                {
                    string[] subKeys = localRegistry.GetSubKeyNames();
                    foreach (string key in subKeys)
                    {
                        if (key.Equals(keyName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return keyName;
                        }
                    }
                }
            }
            catch (System.Security.SecurityException ex)
            {
                Logger.AppendToLog("Error! The user does not does not have the permissions required to read from the Registry Key '" + keyName + "': " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.AppendToLog("Error! The user does not have the necessary Registry rights to read key '" + keyName + "': " + ex.Message);
            }
            catch (ObjectDisposedException ex)
            {
                Logger.AppendToLog("Error! The Registry Key '" + keyName + "' that contains the specified value is closed: " + ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                Logger.AppendToLog("Error! The Registry Key '" + keyName + "' that contains the specified value has been marked for deletion: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Reading Registry Key '" + keyName + "' failed: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns the value only when it is stored as REG_MULTI_SZ, and null for any other kind. A
        /// missing value makes GetValueKind throw, which is logged and also gives null.
        /// </summary>
        public string[] ReadKeys(RegistryKey baseKey, string subKey, string keyName)
        {
            RegistryKey localRegistry = baseKey.OpenSubKey(subKey);

            try
            {
                if (localRegistry != null)
                {
                    if (localRegistry.GetValueKind(keyName).Equals(RegistryValueKind.MultiString))
                    {
                        return (string[]) localRegistry.GetValue(keyName.ToUpper());
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Reading Registry Key '" + keyName + "' failed: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Sets valueName under subKey\keyName and returns keyName, or an empty string when subKey
        /// does not exist or the write fails. Because the key is addressed by a full path,
        /// Registry.SetValue creates keyName if it is not there yet.
        /// </summary>
        public string WriteKey(RegistryKey baseKey, string subKey, string keyName, string valueName, Object value, RegistryValueKind registryValueKind)
        {
            try
            {
                RegistryKey localRegistry = baseKey.OpenSubKey(subKey);
                // RegistryKey.ToString gives the full name including the root, so a subKey of
                // SOFTWARE\Example with keyName Prod yields
                // HKEY_LOCAL_MACHINE\SOFTWARE\Example\Prod, the form Registry.SetValue expects.
                string qualifiedKeyName = $"{localRegistry}\\{keyName}";
                if (localRegistry != null)
                {
                    string exists = ReadKey(baseKey, subKey, keyName);

                    // For kind String, SetValue stores value.ToString(). For DWord, a value that
                    // cannot be converted to a 32-bit integer throws, and the catch below only
                    // logs it.
                    Registry.SetValue(qualifiedKeyName, valueName, value, registryValueKind);
                    localRegistry.Close();
                    return keyName;
                }
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Writing Registry Key '" + keyName + "' failed: " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true when subKey is missing, when no child matches, or after deleting the match,
        /// and returns false only when an exception is caught. DeleteSubKey throws when the child
        /// has subkeys of its own, so such a key stays and the result is false.
        /// </summary>
        public bool DeleteKey(RegistryKey baseKey, string subKey, string keyName)
        {
            try
            {
                RegistryKey localRegistry = baseKey.OpenSubKey(subKey, true);
                if (localRegistry != null)
                {
                    string[] subKeys = localRegistry.GetSubKeyNames();
                    foreach (string key in subKeys)
                    {
                        if (key.Equals(keyName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            localRegistry.DeleteSubKey(keyName);
                            Logger.AppendToLog($"The Registry Key '{keyName}' has been deleted in '{baseKey}.");
                        }
                    }
                }
                else
                {
                    Logger.AppendToLog($"The Registry Sub Key for '{keyName}' does not exists in '{baseKey}.");
                }

                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.AppendToLog("Error! The user does not have the necessary Registry rights to delete key '" + keyName + "': " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Deleting Registry Key '" + keyName + "' failed: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns the value's text, or an empty string when subKey or the value is missing or an
        /// exception is caught, so an empty string, a missing value and a failure all look alike.
        /// Non-string values go through ToString, so a DWORD 4 comes back as "4", which
        /// DoServiceStateValidation then parses.
        /// </summary>
        public string ReadValue(RegistryKey baseKey, string subKey, string keyName)
        {
            try
            {
                using (RegistryKey localRegistry = baseKey.OpenSubKey(subKey))
                {
                    if (localRegistry != null)
                    {
                        object regKey = localRegistry.GetValue(keyName);
                        return regKey == null ? string.Empty : regKey.ToString();
                    }
                }
            }
            catch (System.Security.SecurityException ex)
            {
                Logger.AppendToLog("Error! The user does not does not have the permissions required to read from the Registry Key '" + keyName + "': " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.AppendToLog("Error! The user does not have the necessary Registry rights to read key '" + keyName + "': " + ex.Message);
            }
            catch (ObjectDisposedException ex)
            {
                Logger.AppendToLog("Error! The Registry Key '" + keyName + "' that contains the specified value is closed: " + ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                Logger.AppendToLog("Error! The Registry Key '" + keyName + "' that contains the specified value has been marked for deletion: " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Reading Registry Key '" + keyName + "' failed: " + ex.Message);
            }

            return string.Empty;
        }
        /// <summary>
        /// Removes subKey and everything below it. It logs the deletion and returns true even when
        /// subKey did not exist, so true only means no exception occurred.
        /// </summary>
        public bool DeleteSubKeyTree(RegistryKey baseKey, string subKey)
        {
            try
            {
                RegistryKey localRegistry = baseKey.OpenSubKey(subKey);
                if (localRegistry != null)
                {
                    baseKey.DeleteSubKeyTree(subKey);
                }
                Logger.AppendToLog("Deleted subKey '" + subKey + "'");
                return true;
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Deleting Registry sub key tree '" + subKey + "' failed: '" + ex.Message + "'.");
            }

            return false;
        }

        /// <summary>
        /// Returns 0 for a missing key, for a failure and for a key without children alike.
        /// </summary>
        public int SubKeyCount(RegistryKey baseKey, string subKey)
        {
            try
            {
                RegistryKey localRegistry = baseKey.OpenSubKey(subKey);
                if (localRegistry != null)
                {
                    return localRegistry.SubKeyCount;
                }
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Retrieving sub keys of '" + subKey + "' failed: " + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Counts values, not subkeys, and returns 0 for a missing key or a failure as well as for
        /// a key with no values.
        /// </summary>
        public int KeyValueCount(RegistryKey baseKey, string subKey)
        {
            try
            {
                RegistryKey localRegistry = baseKey.OpenSubKey(subKey);
                if (localRegistry != null)
                {
                    return localRegistry.ValueCount;
                }
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Retrieving keys of '" + subKey + "' failed: " + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Writes the entry as values of Uninstall\productName. WriteKey catches its own failures,
        /// so one failing value does not stop the later writes, and the method still returns true.
        /// False comes only from an exception outside those calls, such as a null installationFile
        /// while the paths are built.
        /// </summary>
        public bool RegisterInstallation(InstallationFile installationFile, string productName, string id, string bundleUpgradeCode, string bundleVersion, string displayName, string baselineDisplayName)
        {
            try
            {
                RegistryKey localMachine = Registry.LocalMachine;
                string uninstallKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                // With id 'abc' and a file named setup.exe, newPath is C:\ProgramData\Package
                // Cache\abc\setup.exe. QuietUninstallString becomes that path in quotes followed
                // by ' uninstall'.
                string newPath = @"C:\ProgramData\Package Cache\" + id + "\\" + installationFile.Name;
                string filePath = "\"" + newPath + "\"";
                string registryKeyDisplayFolder = @"C:\ProgramData\Package Cache\" + id;
                string itemPath = @"C:\ProgramData\Package Cache\" + id + @"\" + installationFile.Name;
                object noModify = 1;
                object silentModify = 1;
                object installed = 1;
                string quietUninstallString = filePath + " uninstall";
                object resume = 1;

                string _uninstallString = filePath ?? "";

                // This first write stores an empty default value, and because WriteKey uses a full
                // path, it is also the write that creates the productName subkey if it is absent.
                WriteKey(localMachine, uninstallKeyPath, productName, "", "", RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "DisplayIcon", itemPath, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "DisplayName", displayName, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "DisplayVersion", installationFile.ProductVersion, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "EstimatedSize", installationFile.Size, RegistryValueKind.DWord);
                WriteKey(localMachine, uninstallKeyPath, productName, "Installed", installed, RegistryValueKind.DWord);
                WriteKey(localMachine, uninstallKeyPath, productName, "NoModify", silentModify, RegistryValueKind.DWord);
                WriteKey(localMachine, uninstallKeyPath, productName, "ParentDisplayName", baselineDisplayName, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "ParentKeyName", baselineDisplayName, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "Publisher", installationFile.CompanyName, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "QuietUninstallString", quietUninstallString, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "Resume", resume, RegistryValueKind.DWord);
                WriteKey(localMachine, uninstallKeyPath, productName, "UninstallString", _uninstallString, RegistryValueKind.String);
                // DateTime.Now written with kind String is stored through ToString, so the text
                // follows the current culture's date format.
                WriteKey(localMachine, uninstallKeyPath, productName, "InstallDate", DateTime.Now, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "ReleaseType", "Update", RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "NoRepair", 1, RegistryValueKind.DWord);
                // BundleUpgradeCode receives id, and BundlePatchCode below receives
                // bundleUpgradeCode, each as a one-element REG_MULTI_SZ array.
                WriteKey(localMachine, uninstallKeyPath, productName, "BundleUpgradeCode", new[] {id}, RegistryValueKind.MultiString);
                WriteKey(localMachine, uninstallKeyPath, productName, "BundleVersion", bundleVersion, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "BundleCachePath", newPath, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "BundleProviderKey", id, RegistryValueKind.String);
                WriteKey(localMachine, uninstallKeyPath, productName, "BundlePatchCode", new[] {bundleUpgradeCode}, RegistryValueKind.MultiString);
                WriteKey(localMachine, uninstallKeyPath, productName, "GarvovexInstallerId", id, RegistryValueKind.String);
                Logger.AppendToLog(
                    "Entry added to Programs and Features with path '" + registryKeyDisplayFolder + "', DisplayName '" + displayName + "' and DisplayVersion '" + installationFile.ProductVersion + "'.");
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Could not add to Program and Features: " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The result is DeleteSubKeyTree's, so true is also returned when no such entry existed.
        /// </summary>
        public bool UnregisterInstallation(string productName)
        {
            RegistryKey localMachine = Registry.LocalMachine;
            string subKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + productName;
            Logger.AppendToLog("Will unregister product '" + productName + "' from '" + localMachine.Name + "'");
            return DeleteSubKeyTree(localMachine, subKey);
        }

        /// <summary>
        /// Returns null when no Uninstall subkey matches productName ignoring case. Registry names
        /// are case-insensitive, so the caller's spelling returned by ReadKey still opens the
        /// stored key for the four reads.
        /// </summary>
        public InstallerEntity GetRelatedInstallation(string productName)
        {
            RegistryKey registry = Registry.LocalMachine;
            var uninstallKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            var validRegistryKey = ReadKey(registry, uninstallKeyPath, productName);

            if (string.IsNullOrEmpty(validRegistryKey))
            {
                return null;
            }
            uninstallKeyPath = uninstallKeyPath + @"\" + validRegistryKey;

            var installerId = ReadValue(registry, uninstallKeyPath, "GarvovexInstallerId");
            var version = ReadValue(registry, uninstallKeyPath, "BundleVersion");
            var uninstallString = ReadValue(registry, uninstallKeyPath, "UninstallString");
            var name = ReadValue(registry, uninstallKeyPath, "DisplayName");


            return new InstallerEntity { Id = installerId, Name = name, Version = version, UninstallString = uninstallString };
        }
    }
}
