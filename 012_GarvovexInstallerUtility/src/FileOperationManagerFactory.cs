/*
 * Builds file operation managers for a package id, pairing an unpack folder with a backup folder
 * derived from that id. The first overload unpacks into a new GUID-named folder under the temp
 * path, the second into a caller-given location.
 */
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;

namespace Garvovex.Installer.Utility
{
    public class FileOperationManagerFactory : IFileOperationManagerFactory
    {
        public IFileOperationManager CreateFileOperationManager(string id, Dictionary<string, string> staticFolders)
        {
            return new FileOperationManger(GetUnpackFolder(), GetBackupFolder(id), staticFolders);
        }

        public IFileOperationManager CreateFileOperationManager(string id, Dictionary<string, string> staticFolders, string unpackLocation)
        {
            return new FileOperationManger(unpackLocation, GetBackupFolder(id), staticFolders);
        }

        private string GetBackupFolder(string id)
        {
            // The backup folder is "Package Cache\<id>" under the common application data folder,
            // so equal ids share a folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Package Cache\" + id;
        }

        private string GetUnpackFolder()
        {
            // A fresh GUID gives every call its own folder name.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        }
    }
}
