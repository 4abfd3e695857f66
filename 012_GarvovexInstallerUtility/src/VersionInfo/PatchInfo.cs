/*
 * Holds a patch's display name together with its version and its baseline version.
 */
using System;

namespace Garvovex.Installer.Utility.VersionInfo
{
    public class PatchInfo
    {
        public Version Version { get; set; }
        public string Name { get; set; }
        public Version BaselineVersion { get; set; }
    }
}
