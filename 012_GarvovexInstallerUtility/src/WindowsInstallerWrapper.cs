/*
 * Queries Windows Installer for products sharing an upgrade code. FindRelatedProducts calls
 * MsiEnumRelatedProducts with a rising index and lazily yields a ProductInstallation per product
 * code until the list runs out. GetInstallDir and GetInstalledVersion enumerate it inside a try,
 * logging failures and returning an empty string or null. Two further checks ask whether a product
 * is installed or a patch applied.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Garvovex.Installer.Utility.Interfaces;
using Garvovex.Installer.Utility.Logging;
using System.Text;

namespace Garvovex.Installer.Utility
{
    public class WindowsInstallerWrapper : IWindowsInstallerWrapper
    {
        /// <summary>
        /// 0 means a product was found at the index, 259 that the index is past the last related
        /// product.
        /// </summary>
        public static class Error
        {
            public const uint SUCCESS = 0;
            public const uint NO_MORE_ITEMS = 259;
        }

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static public extern uint MsiEnumRelatedProducts(
            string lpUpgradeCode,
            uint dwReserved,
            uint iProductIndex,
            StringBuilder lpProductBuf);

        public static IEnumerable<ProductInstallation> FindRelatedProducts(string upgradeCode)
        {
            // A braced GUID product code is 38 characters, so 40 leaves room for the terminator;
            // one buffer serves every call.
            StringBuilder productBuffer = new StringBuilder(40);
            uint productIndex = 0;

            while (true)
            {
                // Runs only while the caller iterates, so a Win32Exception surfaces during
                // enumeration, not when this method is called.
                uint error = MsiEnumRelatedProducts(upgradeCode, 0, productIndex, productBuffer);
                if (error == Error.NO_MORE_ITEMS)
                {
                    yield break;
                }
                else if (error != Error.SUCCESS)
                {
                    throw new Win32Exception((int)error);
                }

                yield return new ProductInstallation(productBuffer.ToString());

                productIndex++;
            }
        }

        public string GetInstallDir(string upgradeCode)
        {
            try
            {
                var relatedProducts = FindRelatedProducts(upgradeCode);

                foreach (var product in relatedProducts)
                {
                    var location = product.InstallLocation;
                    if(!string.IsNullOrEmpty(location))
                    {
                        // The first related product with a location wins, and "C:\App" becomes
                        // "C:\App\".
                        if (location[location.Length - 1] != '\\')
                            location += "\\";
                        return location;
                    }
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Could not get install dir: " + ex.Message);
                return string.Empty;
            }
        }

        public Version GetInstalledVersion(string upgradeCode)
        {
            try
            {
                Version highestVersion = new Version(0, 0, 0);

                // ToList runs the whole enumeration inside the try; otherwise the largest
                // ProductVersion wins, compared from 0.0.0.
                var relatedProducts = FindRelatedProducts(upgradeCode).ToList();
                if (relatedProducts.Count == 0)
                    return null;

                foreach (ProductInstallation product in relatedProducts)
                {
                    if (product.ProductVersion > highestVersion)
                        highestVersion = product.ProductVersion;
                }

                return highestVersion;
            }
            catch (Exception ex)
            {
                Logger.AppendToLog("Error! Could not get installed version: " + ex.Message);
                return null;
            }
        }

        public bool IsProductInstalled(string productCode)
        {
            return new ProductInstallation(productCode).IsInstalled;
        }

        public bool OtherPatchInstalled(string patchCode)
        {
            // Applied patches with this code, in all user contexts, without product or user
            // filter.
            return PatchInstallation.GetPatches(patchCode, null, null, UserContexts.All, PatchStates.Applied).Any();
        }
    }
}
