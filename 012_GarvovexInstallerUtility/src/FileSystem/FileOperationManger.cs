/*
 * Moves installer files between three places: an unpack folder that UnpackInstallerPayload fills
 * from a zip, a backup folder, and destination roots looked up by key in the destinations
 * dictionary. The per-file methods build each path by plain string concatenation of a root and a
 * relative path. They copy or delete one file and return false instead of throwing, so
 * RetryHelper.RetryWhileFalse gets a result for every attempt. BackupFile and
 * RestoreFileToDestination copy in opposite directions between a destination file and the same
 * relative path under the backup folder, while CopyFileToDestination overwrites that destination
 * from the unpack folder. Removing a folder walks its tree bottom-up, so each directory is handled
 * only after its contents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Utility.FileSystem
{
    public class FileOperationManger : IFileOperationManager
    {
        /// <summary>
        /// Root that relative paths are appended to as the copy source;
        /// RemoveUnpackedInstallerPayload empties and removes it.
        /// </summary>
        private readonly string unpackFolder;
        /// <summary>
        /// Holds backups under the same relative paths as the destinations, and is also the folder
        /// removed, or scheduled for removal, as the package cache entry.
        /// </summary>
        private readonly string backupFolder;
        /// <summary>
        /// Maps a root key to a folder path; looking up a key that is not present throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> destinations;

        public FileOperationManger(string unpackFolder, string backupFolder,
            System.Collections.Generic.Dictionary<string, string> destinations)
        {
            this.unpackFolder = unpackFolder;
            this.backupFolder = backupFolder;
            this.destinations = destinations;
            Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Backup folder: " + backupFolder);
            Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Unpack folder: " + unpackFolder);
        }

        public bool CopyFileToDestination(string destinationRootFolder, string relativePath)
        {
            return RetryHelper.RetryWhileFalse(TimeSpan.FromSeconds(1), 30, () =>
            {
                try
                {
                    var sourcePath = this.unpackFolder + relativePath;
                    var destinationPath = this.destinations[destinationRootFolder] + relativePath;
                    var destinationDirectory = Path.GetDirectoryName(destinationPath);
                    // Creates every missing parent folder and leaves an existing one as it is, so
                    // a repeated attempt does not fail at this step.
                    Directory.CreateDirectory(destinationDirectory);
                    // Overwrite is true, so a file already at the destination is replaced instead
                    // of causing an exception.
                    File.Copy(sourcePath, destinationPath, true);
                    return true;
                }
                catch (Exception ex)
                {
                    // Any failure, including an unknown root key, is logged and turned into false
                    // for this attempt; the {0} slot logs the runtime type of this manager, not
                    // the operation.
                    Garvovex.Installer.Utility.Logging.Logger.AppendToLog(string.Format("File action {0} failed with exception: {1}",
                        this.GetType(), ex.Message));
                    Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Inner exception: " +
                                                                      ex.InnerException?.Message);
                }

                return false;
            });
        }

        public bool RestoreFileToDestination(string destinationRootFolder, string relativePath)
        {
            return RetryHelper.RetryWhileFalse(TimeSpan.FromSeconds(1), 30, () =>
            {
                try
                {                    
                    // This is the same destination path that BackupFile copies from, so a file
                    // backed up earlier goes back where it came from.
                    var destinationPath = this.destinations[destinationRootFolder] + relativePath;
                    var backupPath = this.backupFolder + relativePath;

                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                    // Throws when no backup exists at this relative path, which ends the attempt
                    // as false.
                    File.Copy(backupPath, destinationPath, true);
                    return true;
                }
                catch (Exception ex)
                {
                    Garvovex.Installer.Utility.Logging.Logger.AppendToLog(string.Format("File action {0} failed with exception: {1}",
                        this.GetType(), ex.Message));
                    Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Inner exception: " +
                                                                      ex.InnerException?.Message);
                }

                return false;
            });
        }

        public bool BackupFile(string destinationRootFolder, string relativePath)
        {
            return RetryHelper.RetryWhileFalse(TimeSpan.FromSeconds(1), 30, () =>
            {
                try
                {
                    var destinationPath = this.destinations[destinationRootFolder] + relativePath;
                    var backupPath = this.backupFolder + relativePath;

                    // The backup tree is built one file at a time, so the backup folder does not
                    // need to exist beforehand.
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath));

                    // Overwrites any older backup of the same relative path.
                    File.Copy(destinationPath, backupPath, true);
                    return true;
                }
                catch (Exception ex)
                {
                    Garvovex.Installer.Utility.Logging.Logger.AppendToLog(string.Format("File action {0} failed with exception: {1}",
                        this.GetType(), ex.Message));
                    Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Inner exception: " +
                                                                      ex.InnerException?.Message);
                }

                return false;
            });
        }

        public bool RemoveFile(string destinationRootFolder, string relativePath)
        {
            return RetryHelper.RetryWhileFalse(TimeSpan.FromSeconds(1), 30, () =>
            {
                try
                {
                    var filePath = this.destinations[destinationRootFolder] + relativePath;
                    // File.Delete does not throw for a missing file whose folder exists, so that
                    // case returns true.
                    File.Delete(filePath);
                    return true;
                }
                catch (Exception ex)
                {
                    Garvovex.Installer.Utility.Logging.Logger.AppendToLog("File action failed with exception: " +
                                                                      ex.Message);
                    Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Inner exception: " +
                                                                      ex.InnerException?.Message);
                }

                return false;
            });
        }

        public bool RemoveFileIfPresent(string destinationRootFolder, string relativePath)
        {
            return RetryHelper.RetryWhileFalse(TimeSpan.FromSeconds(1), 30, () =>
            {
                // Built outside any try, so an unknown root key is not caught in this method.
                var filePath = this.destinations[destinationRootFolder] + relativePath;

                if (File.Exists(filePath))
                {
                    // RemoveFile runs its own retry loop inside this attempt, and its result
                    // becomes this attempt's result.
                    return this.RemoveFile(destinationRootFolder, relativePath);
                }

                // A file that is already absent counts as success.
                return true;
            });
        }

        public bool UnpackInstallerPayload(string path)
        {
            try
            {
                // Runs once, with no retry; any unzip failure is logged and reported as false.
                ZipHelper.UnzipFile(path, this.unpackFolder);
                return true;
            }
            catch (Exception ex)
            {
                Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Installer payload could not be unpacked");
                Garvovex.Installer.Utility.Logging.Logger.AppendToLog(ex.Message);
                return false;
            }
        }

        public void RemoveUnpackedInstallerPayload()
        {
            try
            {
                // Failures are swallowed after logging. Files are deleted before their folders, so
                // a failure midway can leave the folder partly emptied.
                DeleteFolderStructure(this.unpackFolder);
            }
            catch (Exception)
            {
                Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Unpacked installation folder could not be removed");
            }
        }

        public InstallationFile CreateInstallationFile(string path, string bundleUpgradeCode)
        {
            try
            {
                var fileInfo = new FileInfo(path);
                // A missing path throws here or at fileInfo.Length, and the catch turns that into
                // a null result.
                var fileVersionInfo = this.GetFileVersionInfo(path);

                if (fileVersionInfo == null)
                    return null;

                // Reads the whole file a second time to hash it; ComputeHashForFile describes the
                // format.
                var checksum = this.ComputeHashForFile(path);

                // Publisher and CompanyName both take the version resource's CompanyName; Name is
                // the file name taken from path, and BundleUpgradeCode is passed through
                // unchanged.
                return new InstallationFile
                {
                    Path = path,
                    Size = fileInfo.Length,
                    FileVersion = fileVersionInfo.FileVersion,
                    Checksum = checksum,
                    ProductName = fileVersionInfo.ProductName,
                    ProductVersion = fileVersionInfo.ProductVersion,
                    Name = Path.GetFileName(path),
                    Comments = fileVersionInfo.Comments,
                    CompanyName = fileVersionInfo.CompanyName,
                    Copyright = fileVersionInfo.LegalCopyright,
                    Publisher = fileVersionInfo.CompanyName,
                    Language = fileVersionInfo.Language,
                    FileDescription = fileVersionInfo.FileDescription,
                    BundleUpgradeCode = bundleUpgradeCode
                };
            }
            catch (Exception ex)
            {
                Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Error! Could not create Installation file. Details '" +
                          ex.Message + "'.");
            }

            return null;
        }

        public bool CopyInstallerExecutableToBackupFolder(InstallationFile installationFile)
        {
            // Uses Path.Combine, unlike the per-file methods, so backupFolder needs no trailing
            // separator; the folder is not created here, so every attempt fails if it is missing.
            return RetryHelper.RetryWhileFalse(TimeSpan.FromSeconds(1), 30, () =>
            {
                try
                {
                    // The cached copy keeps the running program's file name (a .NET exe's
                    // OriginalFilename resource names its .dll).
                    File.Copy(installationFile.Path, Path.Combine(this.backupFolder, installationFile.Name), true);
                    return true;
                }
                catch (Exception)
                {
                    Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Could not copy installation file to package cache");
                    return false;
                }
            });
        }

        public Tuple<bool, string> TryOpen(string destinationRootFolder, string relativePath)
        {
            // Looked up outside the try, so an unknown root key throws to the caller.
            var path = this.destinations[destinationRootFolder] + relativePath;

            FileStream fs = null;

            try
            {
                // File.Open with only a mode asks for read-write access with no sharing, so it
                // fails while another process holds the file open; that failure is how a locked
                // file is detected.
                fs = File.Open(path, FileMode.Open);
                return Tuple.Create(true, string.Empty);
            }
            catch (Exception ex)
            {
                Garvovex.Installer.Utility.Logging.Logger.AppendToLog("Validation of " + relativePath + " failed: " + ex.Message);
                // Stays empty if WhoIsLocking throws. FirstOrDefault gives null when no process is
                // listed, so on failure Item2 is either empty or null.
                var locker = string.Empty;
                try
                {
                    locker = FileUtil.WhoIsLocking(path).FirstOrDefault();
                }
                catch { }

                return Tuple.Create(false, locker);
            }
            finally
            {
                // Closes the probe handle in both outcomes, so the check itself does not leave the
                // file locked.
                fs?.Close();
            }
        }

        public void RemovePackageCacheEntry()
        {
            // Not wrapped in try, so a missing or locked backup folder throws to the caller.
            DeleteFolderStructure(this.backupFolder);
        }

        public void SchedulePackageCacheEntryRemoval()
        {
            DeleteFolderStructureAfterReboot(this.backupFolder);
        }

        private FileVersionInfo GetFileVersionInfo(string path)
        {
            return FileVersionInfo.GetVersionInfo(path);
        }

        private string ComputeHashForFile(string filePath)
        {
            using (var md5 = MD5.Create())
            {
                using (var fileStream = File.OpenRead(filePath))
                {
                    // MD5 yields 16 bytes, which BitConverter writes as "AB-CD-..."; removing the
                    // dashes leaves 32 uppercase hex characters.
                    return BitConverter.ToString(md5.ComputeHash(fileStream)).Replace("-", string.Empty);
                }
            }
        }

        private static void DeleteFolderStructure(string directoryPath)
        {
            TraverseFolderStructureWithAction(directoryPath,
                fi => fi.Delete(),
                di => di.Delete());
        }

        private static void DeleteFolderStructureAfterReboot(string directoryPath)
        {
            TraverseFolderStructureWithAction(directoryPath,
                fi => DelayedDeleter.DelayDelete(fi.FullName),
                di => DelayedDeleter.DelayDelete(di.FullName));
        }

        private static void TraverseFolderStructureWithAction(string directoryPath,
            Action<FileInfo> handleFile,
            Action<DirectoryInfo> handleDirectory)
        {
            // The GetFiles call below throws DirectoryNotFoundException if the path does not
            // exist.
            DirectoryInfo dir = new DirectoryInfo(directoryPath);

            // Files at this level are handled first, then each subfolder recursively, then this
            // folder last. When deleting, that order empties each folder before the non-recursive
            // DirectoryInfo.Delete runs on it, which requires an empty folder.
            var fileInfoList = dir.GetFiles();
            foreach (FileInfo fi in fileInfoList)
            {
                handleFile(fi);
            }

            var dirInfoList = dir.GetDirectories();
            foreach (DirectoryInfo di in dirInfoList)
            {
                TraverseFolderStructureWithAction(di.FullName, handleFile, handleDirectory);
            }

            handleDirectory(dir);
        }
    }
}
