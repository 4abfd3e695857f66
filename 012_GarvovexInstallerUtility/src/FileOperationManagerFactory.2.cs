/*
 * Builds file operation managers with one layout. The backup folder sits under the common
 * application data Package Cache and is named by the id. The unpack folder is either a fresh
 * temporary folder or one the caller chooses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility
{
    public class FileOperationManagerFactory : IFileOperationManagerFactory
    {
        public IFileOperationManager CreateFileOperationManager(string id, Dictionary<string, string> staticFolders)
        {
            // Each call makes a new GUID-named folder path under the temp folder, so separate
            // managers get separate unpack locations.
            return new FileOperationManger(GetUnpackFolder(), GetBackupFolder(id), staticFolders);
        }

        public IFileOperationManager CreateFileOperationManager(string id, Dictionary<string, string> staticFolders, string unpackLocation)
        {
            return new FileOperationManger(unpackLocation, GetBackupFolder(id), staticFolders);
        }

        private string GetBackupFolder(string id)
        {
            // Plain string concatenation: for id "abc" the result is the common application data
            // folder followed by \Package Cache\abc; nothing is created on disk here.
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Package Cache\" + id;
        }

        private string GetUnpackFolder()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        }
    }
}
