/*
 * Turns a manifest folder location that starts with an environment variable into a concrete path,
 * and is used to build the label-to-path map for file operations.
 */
using System;
using System.Linq;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;

namespace Garvovex.Installer.Domain.Entity
{
    public class StaticFolderEntity
    {
        public string Label { get; set; }
        public string Location { get; set; }

        public string ResolveLocation(ISystemDependencyManager systemDependencyManager)
        {
            // Takes the text before the first backslash; for example "%ProgramData%\App" gives
            // "%ProgramData%". A leading backslash gives an empty root and throws.
            var rootDir = Location.Split('\\').First();
            if (string.IsNullOrEmpty(rootDir))
            {
                throw new Exception($"Location for {Label} could not be resolved, check manifest");
            }

            var resolvedRootDir = systemDependencyManager.GetEnvironmentVariable(rootDir.Trim('%'));
            if (string.IsNullOrEmpty(resolvedRootDir))
            {
                throw new Exception($"Location for {Label} could not be resolved, check manifest");
            }

            Logger.AppendToLog($"{Label}:{resolvedRootDir}");
            // Replace swaps every occurrence of the root text, not only the leading one.
            return Location.Replace(rootDir, resolvedRootDir);
        }
    }
}
