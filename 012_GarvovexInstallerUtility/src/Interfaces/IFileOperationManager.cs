/*
 * Contract implemented by FileOperationManger. It covers per-file copy, backup, restore and
 * removal, each keyed by a destination root name plus a relative path and each reporting success
 * as bool. It also covers payload unpacking, InstallationFile creation, lock probing through
 * TryOpen, and removal of the package cache entry.
 */
using Garvovex.Installer.Utility.FileSystem;

using System;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IFileOperationManager
    {
        bool CopyFileToDestination(string destinationRootFolder, string relativePath);
        bool RestoreFileToDestination(string destinationRootFolder, string relativePath);
        bool BackupFile(string destinationRootFolder, string relativePath);
        bool RemoveFile(string destinationRootFolder, string relativePath);
        bool RemoveFileIfPresent(string destinationRootFolder, string relativePath);
        bool UnpackInstallerPayload(string path);
        void RemoveUnpackedInstallerPayload();
        InstallationFile CreateInstallationFile(string path, string bundleUpgradeCode);
        bool CopyInstallerExecutableToBackupFolder(InstallationFile installationFile);
        Tuple<bool,string> TryOpen(string destinationRootFolder, string relativePath);
        void RemovePackageCacheEntry();
        void SchedulePackageCacheEntryRemoval();
    }
}
