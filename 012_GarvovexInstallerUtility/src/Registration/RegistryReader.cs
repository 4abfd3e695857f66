/*
 * Holds the Uninstall registry paths for the current user and both machine views. It also has a
 * private helper that uses the Windows Installer API to print each product matching the given
 * code, with its patches, to the console.
 */
namespace Garvovex.Installer.Utility.Registration
{
    using Microsoft.Win32;

    using Microsoft.Deployment.WindowsInstaller;

    /// <summary>
    /// Registry reader class
    /// </summary>
    public class RegistryReader
    {
        /// <summary>
        /// Same path as LocalMachine32BitKeyName; the two differ only in the hive they are meant to
        /// be opened under.
        /// </summary>
        public const string CurrentUserKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"; //HKCU

        //HKEY_LOCAL_MACHINE
        public const string LocalMachine32BitKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"; //HKLM
        public const string LocalMachine64BitKeyName = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"; //HKLM_64

        private static void GetAllInstalledProducts(string bundleUpgradeCode)
        {
            // "s-1-1-0" is passed as the user SID together with UserContexts.All, so installations
            // are looked up across all user contexts.
            var products = ProductInstallation.GetProducts(bundleUpgradeCode, "s-1-1-0", UserContexts.All);
            var i = 0;
            foreach (var product in products)
            {
                // The prefix increment numbers products from 1; j does the same for the patches of
                // each product.
                System.Console.WriteLine("Id: " + ++i);
                System.Console.WriteLine("Name: " + product.ProductName);
                System.Console.WriteLine("ProductVersion: " + product.ProductVersion);
                System.Console.WriteLine("Install Source: " + product.InstallSource);
                System.Console.WriteLine("Patches: ");

                // A null patch code with PatchStates.All asks for every patch, whatever its state,
                // registered for this product's code.
                var patches = PatchInstallation.GetPatches(null, product.ProductCode, "s-1-1-0", UserContexts.All, PatchStates.All);

                var j = 0;
                foreach (var patch in patches)
                {
                    System.Console.WriteLine("  " + ++j + ": " + patch.DisplayName);
                    System.Console.WriteLine("  Cache: " + patch.LocalPackage);
                }
                System.Console.WriteLine();
            }
        }
    }
}
