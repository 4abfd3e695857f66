/*
 * A labelled folder location from the manifest whose first path segment is an environment variable
 * reference, turned into a concrete path at run time.
 */
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using System;

namespace Garvovex.Installer.Domain.Entity
{
    public class StaticFolderEntity
    {
        public string Label { get; set; }

        public string Location { get; set; }

        /// <summary>
        /// Takes the text before the first backslash, strips % from its ends, looks it up as an
        /// environment variable and substitutes the value back. For example, "%ProgramData%\App"
        /// gives the segment "%ProgramData%" and the lookup name "ProgramData"; if that resolves to
        /// "C:\ProgramData", the result is "C:\ProgramData\App".
        /// </summary>
        public string ResolveLocation(ISystemDependencyManager systemDependencyManager)
        {
            var environmentVarString = Location.Split('\\')[0];
            // A location that begins with a backslash gives an empty first segment and is
            // rejected.
            if (string.IsNullOrEmpty(environmentVarString))
            {
                throw new Exception("Location for " + Label + " could not be resolved, check manifest");
            }

            var environmentVar = systemDependencyManager.GetEnvironmentVariable(environmentVarString.Trim('%'));
            // An unset or empty variable also throws, so an unresolved folder never yields a
            // partial path.
            if (string.IsNullOrEmpty(environmentVar))
            {
                throw new Exception("Location for " + Label + " could not be resolved, check manifest");
            }
            Logger.AppendToLog(Label + ":" + environmentVar);

            // Replace swaps every occurrence of the segment, not only the leading one.
            return Location.Replace(environmentVarString, environmentVar);
        }
    }
}
