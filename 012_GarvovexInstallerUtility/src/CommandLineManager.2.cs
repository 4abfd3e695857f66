/*
 * Turns the raw argument array into a CommandlineConfiguration by checking cases in a fixed order.
 * No arguments means the UI. The full set of related-patch uninstall flags means an uninstall with
 * services left stopped. Any help token means help. Otherwise the individual keywords are
 * combined. Within that last case later checks overwrite earlier ones, so a valid unpack argument
 * beats install or uninstall, and install plus uninstall together become Incompatible. Keywords
 * and flags are matched case-sensitively as whole arguments, except log and unpack, which match as
 * prefixes.
 */
using System.Linq;
using Garvovex.Installer.Utility.Interfaces;

namespace Garvovex.Installer.Utility
{
    public class CommandLineManager : ICommandLineManager
    {
        /// <summary>
        /// All three of these must appear for the patch-uninstall case; their order among the
        /// arguments does not matter.
        /// </summary>
        private readonly string[] BundleUninstallPatchStrings = { "-uninstall", "-quiet", "-burn.related.patch" };
        /// <summary>
        /// Any one of these tokens selects help, unless the patch-uninstall set matched first.
        /// </summary>
        private readonly string[] Help = {"-?", "-h", "help", "/h", "/?"};
        private const string StartServices = "startservices";
        private const string Install = "install";
        private const string Uninstall = "uninstall";
        private const string LogPath = "log";
        private const string Unpack = "unpack";
        public CommandlineConfiguration HandleCommandLine(string[] commandLineArguments)
        {
            if (commandLineArguments.Length == 0)
            {
                return new CommandlineConfiguration
                {
                    LaunchOperation = CommandLineInstallOperationEnum.Ui
                };
            }
            else if (commandLineArguments.Count(x => BundleUninstallPatchStrings.Contains(x)) == BundleUninstallPatchStrings.Length)
            {
                // Count tallies matching arguments, not distinct flags, so a repeated flag counts
                // each time: "-quiet -quiet -uninstall" also reaches 3.
                return new CommandlineConfiguration
                {
                    LaunchOperation = CommandLineInstallOperationEnum.Uninstall,
                    StartServices = false
                };
            }
            else if (commandLineArguments.Count(x => Help.Contains(x)) > 0)
            {
                return new CommandlineConfiguration
                {
                    LaunchOperation = CommandLineInstallOperationEnum.Help
                };
            }
            else
            {
                // Keywords must equal a whole argument exactly, so "Install" or "/install" are not
                // recognised.
                bool install = commandLineArguments.Any(x => x.Equals(Install));
                bool uninstall = commandLineArguments.Any(x => x.Equals(Uninstall));
                //New bundle runs other patches with these params and will execute our patches unless we can handle that we should not start services in this state
                CommandlineConfiguration customCommandlineConfiguration = new CommandlineConfiguration {LaunchOperation = CommandLineInstallOperationEnum.Ui};
                if (install)
                {
                    customCommandlineConfiguration.LaunchOperation = CommandLineInstallOperationEnum.Install;
                }

                // Uninstall is checked after install, so with both present the operation reads
                // Uninstall until the Incompatible check below replaces it.
                if (uninstall)
                {
                    customCommandlineConfiguration.LaunchOperation = CommandLineInstallOperationEnum.Uninstall;
                }

                // StartServices is only set to true here; without the keyword it keeps the default
                // false.
                if (commandLineArguments.Any(x => x.Equals(StartServices)))
                    customCommandlineConfiguration.StartServices = true;

                // First argument starting with "log" wins. "log=C:\a.log" gives "C:\a.log". "log"
                // without '=' is ignored, and a value is cut at any second
                // '='.
                string logArgument = commandLineArguments.FirstOrDefault(x => x.StartsWith(LogPath));
                if (!string.IsNullOrEmpty(logArgument) && logArgument.IndexOf('=') >= 0)
                {
                    customCommandlineConfiguration.LogPath = logArgument.Split('=')[1];
                }

                // This comes after the log and service handling, so those fields are still filled
                // in for an Incompatible result.
                if (install && uninstall)
                {
                    customCommandlineConfiguration.LaunchOperation = CommandLineInstallOperationEnum.Incompatible;
                }

                // Same prefix rule as log: "unpack=D:\out" gives UnpackPath "D:\out" and switches
                // the operation to Unpack, overriding install, uninstall and Incompatible;
                // "unpack=" gives an empty path but still selects Unpack.
                string unpackArgument = commandLineArguments.FirstOrDefault(x => x.StartsWith(Unpack));
                if (!string.IsNullOrEmpty(unpackArgument) && unpackArgument.IndexOf('=') >= 0)
                {
                    customCommandlineConfiguration.UnpackPath = unpackArgument.Split('=')[1];
                    customCommandlineConfiguration.LaunchOperation = CommandLineInstallOperationEnum.Unpack;
                }

                return customCommandlineConfiguration;

            }

        }

        public CommandLineManager()
        {
        }
    }
}
