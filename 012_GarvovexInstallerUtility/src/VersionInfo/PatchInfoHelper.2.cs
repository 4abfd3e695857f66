/*
 * Supplies patch prerequisite data in two forms: a hard-coded list of PatchInfo entries, and a
 * JSON object read from a file at a relative path. The two sources are independent; nothing here
 * checks that they agree.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility.VersionInfo
{
    public class PatchInfoHelper : IPatchInfoHelper
    {
        public List<PatchInfo> CreatePatchPreRequisiteInfoList()
        {
            // A new list is built on every call, so callers may change it freely. In each entry
            // the baseline shares the version's major and minor parts and has a lower build
            // number, for example 12.44.1 against 12.44.17.
            List<PatchInfo> patchInfos = new List<PatchInfo>
            {
                new PatchInfo {Name = "Garvovex Sense November 2018 Patch 8", Version = new System.Version(12, 44, 17), BaselineVersion = new System.Version(12, 44, 1)},
                new PatchInfo {Name = "Garvovex Sense February 2019 Patch 8", Version = new System.Version(13, 9, 19), BaselineVersion = new System.Version(13, 9, 1)},
                new PatchInfo {Name = "Garvovex Sense April 2019 Patch 8", Version = new System.Version(13, 21, 19), BaselineVersion = new System.Version(13, 21, 1)},
                new PatchInfo {Name = "Garvovex Sense June 2019 Patch 11", Version = new System.Version(13, 32, 16), BaselineVersion = new System.Version(13, 32, 2)},
                new PatchInfo {Name = "Garvovex Sense September 2019 Patch 7", Version = new System.Version(13, 42, 14), BaselineVersion = new System.Version(13, 42, 1)},
                new PatchInfo {Name = "Garvovex Sense November 2019 Patch 6", Version = new System.Version(13, 51, 12), BaselineVersion = new System.Version(13, 51, 4)},
            };
            return patchInfos;
        }

        public JObject ReadPatchPreRequisiteInfo()
        {
            // The reader is created here, not injected, so this method reads through a concrete
            // FileSystemManager.
            IFileSystemManager fileReader = new FileSystemManager();
            // The relative path climbs three directory levels, so which file is read depends on
            // where the path is resolved from.
            var patchInfo = fileReader.GetJsonObjectParsed("..\\..\\..\\Garvovex.Installer.Localization\\PatchInfo.json");
            return patchInfo;
        }
    }
}
