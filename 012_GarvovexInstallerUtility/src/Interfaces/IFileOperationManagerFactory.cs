/*
 * Builds an IFileOperationManager from an id and a set of named folders, optionally with an
 * explicit unpack location.
 */
using System.Collections.Generic;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IFileOperationManagerFactory
    {
        IFileOperationManager CreateFileOperationManager(string id, Dictionary<string, string> staticFolders);
        IFileOperationManager CreateFileOperationManager(string id, Dictionary<string, string> staticFolders, string unpackLocation);
    }
}
