/*
 * Holds two fixed version tables: patch releases, each with a baseline version, and one version
 * per connector package. The constructor fills both public list properties. Each Create method
 * builds a new list, assigns it to its property and returns it, so calling one again discards
 * changes made to the earlier list. ReadPatchPreRequisiteInfo is separate from the tables and
 * loads a JSON document from disk.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Garvovex.Installer.Utility.FileSystem;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility.VersionInfo
{
    /// <summary>
    /// These are the names ConnectorInfos stores, so a lookup by connector name matches only if it
    /// uses exactly these strings.
    /// </summary>
    public class ConnectorNameConstants
    {
        public const string Essbase = "QvEssbaseConnector";
        public const string Odbc = "QvOdbcConnectorPackage";
        public const string Rest = "QvRestConnector";
        public const string Salesforce = "QvSalesforceConnector";
        public const string SapConnector = "QvSapConnectorPackage";
        public const string WebConnector = "QvWebConnectorPackage";
        public const string WebStorage = "QvWebStorageProviderConnectorPackage";
    }

    public class ConnectorInfo
    {
        public string Name { get; set; }
        public Version NetFrameWorkReleaseVersion { get; set; }
    }

    public class PatchReleaseInfo
    {
        public Version Version { get; set; }
        public string Name { get; set; }
        public  Version BaselineVersion { get; set; }
    }

    public class PatchInfoHelper : IPatchInfoHelper
    {
        public List<PatchReleaseInfo> PatchPreRequisiteInfos { get; set; }
        public List<ConnectorInfo> ConnectorInfos { get; set; }

        /// <summary>
        /// Both tables are ready once construction finishes, so PatchPreRequisiteInfos and
        /// ConnectorInfos can be read without any further call.
        /// </summary>
        public PatchInfoHelper()
        {
            CreatePatchPreRequisiteInfoList();
            CreateConnectorsVersionListForNetFramework();
        }

        /// <summary>
        /// Entries are in ascending Version order only because they are written that way; nothing
        /// sorts them, so new entries must be appended in sequence to keep that order.
        /// </summary>
        public List<PatchReleaseInfo> CreatePatchPreRequisiteInfoList()
        {
            PatchPreRequisiteInfos = new List<PatchReleaseInfo>()
            {
                new PatchReleaseInfo()
                {
                    Name = "Garvovex Sense November 2018 Patch 8",
                    Version = new Version(12, 44, 17),
                    BaselineVersion = new Version(12, 44, 1)
                },
                new PatchReleaseInfo()
                {
                    Name = "Garvovex Sense February 2019 Patch 8",
                    Version = new Version(13, 9, 19),
                    BaselineVersion = new Version(13, 9, 1)
                },
                new PatchReleaseInfo()
                {
                    Name = "Garvovex Sense April 2019 Patch 8",
                    Version = new Version(13, 21, 19),
                    BaselineVersion = new Version(13, 21, 1)
                },
                new PatchReleaseInfo()
                {
                    Name = "Garvovex Sense June 2019 Patch 11",
                    Version = new Version(13, 32, 16),
                    BaselineVersion = new Version(13, 32, 2)
                },
                new PatchReleaseInfo()
                {
                    Name = "Garvovex Sense September 2019 Patch 7",
                    Version = new Version(13, 42, 14),
                    BaselineVersion = new Version(13, 42, 1)
                },
                new PatchReleaseInfo()
                {
                    Name = "Garvovex Sense November 2019 Patch 6",
                    Version = new Version(13, 51, 12),
                    BaselineVersion = new Version(13, 51, 4)
                }
            };

            return PatchPreRequisiteInfos;
        }

        /// <summary>
        /// Each ConnectorNameConstants value appears exactly once. These versions are also
        /// three-part, so the same Revision of -1 applies when comparing them.
        /// </summary>
        public List<ConnectorInfo> CreateConnectorsVersionListForNetFramework()
        {
            ConnectorInfos = new List<ConnectorInfo>
            {
                new ConnectorInfo
                {
                    Name = ConnectorNameConstants.Essbase, NetFrameWorkReleaseVersion = new Version(1, 141, 0)
                },
                new ConnectorInfo
                {
                    Name = ConnectorNameConstants.Odbc, NetFrameWorkReleaseVersion = new Version(7, 59, 0)
                },
                new ConnectorInfo
                {
                    Name = ConnectorNameConstants.Rest, NetFrameWorkReleaseVersion = new Version(2, 243, 0)
                },
                new ConnectorInfo
                {
                    Name = ConnectorNameConstants.Salesforce,
                    NetFrameWorkReleaseVersion = new Version(15, 234, 0)
                },
                new ConnectorInfo
                {
                    Name = ConnectorNameConstants.SapConnector,
                    NetFrameWorkReleaseVersion = new Version(1, 0, 10)
                },
                new ConnectorInfo
                {
                    Name = ConnectorNameConstants.WebConnector,
                    NetFrameWorkReleaseVersion = new Version(4, 50, 0)
                },
                new ConnectorInfo
                {
                    Name = ConnectorNameConstants.WebStorage,
                    NetFrameWorkReleaseVersion = new Version(4, 50, 0)
                }
            };
            return ConnectorInfos;
        }

        public JObject ReadPatchPreRequisiteInfo()
        {
            // Nothing is cached: each call creates a new FileSystemManager, reads and parses the
            // file again, and returns whatever GetJsonObjectParsed produces.
            IFileSystemManager fileSystemManager = new FileSystemManager();
            // The relative path is resolved against the process's current directory, not the
            // assembly's folder. The file is found only when the working directory sits three
            // levels below the folder that contains Garvovex.Installer.Localization.
            return fileSystemManager.GetJsonObjectParsed(@"..\..\..\Garvovex.Installer.Localization\PatchInfo.json");
        }
    }
}
