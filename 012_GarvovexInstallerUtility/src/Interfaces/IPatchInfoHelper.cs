using System.Collections.Generic;

using Garvovex.Installer.Utility.VersionInfo;

namespace Garvovex.Installer.Utility.Interfaces
{
    public interface IPatchInfoHelper
    {
        /// <summary>
        /// Builds the patch prerequisite list as PatchReleaseInfo entries.
        /// </summary>
        List<PatchReleaseInfo> CreatePatchPreRequisiteInfoList();
        List<ConnectorInfo> ConnectorInfos { get; }
    }
}
