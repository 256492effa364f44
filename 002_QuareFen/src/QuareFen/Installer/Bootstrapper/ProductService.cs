using Microsoft.Win32;
using QuareFen.Logging;
using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuareFen.Installer.Bootstrapper
{
    /// <summary>
    /// Provides services to search for installed QuareFen products as well as other services connected to products
    /// </summary>
    internal class ProductService
    {
        /// <summary>
        /// block containing tuple data pairs of product type and detectable name string
        /// used for matching product name strings to product types in <see cref="GetInstalledProductTypeFromText(string)"/>
        /// value order represents matching priority, first come first matched
        /// </summary>
        static List<(InstalledProductType ProductType, string ProductString)> productTypeInfo = new List<(InstalledProductType, string)>()
        {
            // Matching uses a case-sensitive substring test, so this order decides ties: text
            // containing both "OfficeSuite" and "PdfExtra" maps to OffceSuite because it is listed
            // first.
            new (InstalledProductType.OffceSuite, "OfficeSuite"),
            new (InstalledProductType.PdfExtra, "PdfExtra"),
            new (InstalledProductType.MobiDrive, "MobiDrive")
        };

        /// <summary>
        /// Searches the system for MobiSystem products by key-value pairs in registry
        /// </summary>
        /// <returns>An enumerable list representing the data found</returns>
        public IEnumerable<InstalledProduct> FindInstalledProducts()
        {
            // The caller always gets a list, never an exception; errors leave it partial or empty.
            List<InstalledProduct> installedProducts = new List<InstalledProduct>();
            try
            {
                // Both registry views are read, so a product registered in both appears twice,
                // once per RegistryView. If the 64-bit read throws, the 32-bit view is never read.
                installedProducts.AddRange(GetInstalledProductsFromRegistry(RegistryView.Registry64));
                installedProducts.AddRange(GetInstalledProductsFromRegistry(RegistryView.Registry32));
            }
            catch (Exception ex)
            {
                Log.WriteRelease(nameof(ProductService), $"An error occurred while searching for installed products: {ex.Message}");
            }
            return installedProducts;
        }

        /// <summary>
        /// Checks is the product with given setupExecuteabeName is installed
        /// </summary>
        /// <param name="setupExecutableName">
        /// Full setup executable name
        /// matchable format examples:
        /// "MobiDrive_Setup.exe"
        /// "OfficeSuite_Setup.exe"
        /// "OfficeSuite_Setup_Debug.exe"
        /// </param>
        public bool IsProductInstalled(string setupExecutableName)
        {
            try
            {
                // A null name throws here; the catch below turns that into false.
                var currentProduct = GetInstalledProductTypeFromText(setupExecutableName);
                //find the currently detected installed products and search if any matches
                return FindInstalledProducts().Any(p => p.InstalledProductType != InstalledProductType.None && currentProduct != InstalledProductType.None && p.InstalledProductType == currentProduct);
            }
            catch (Exception ex)
            {
                Log.WriteRelease(nameof(ProductService), $"An error occurred while searching for installed product for setupExecutableName '{setupExecutableName}': {ex.Message}");
            }
            //indicate that product could not be determined
            return false;
        }

        /// <summary>
        /// finds the <see cref="InstalledProductType"/> by given string
        /// </summary>
        /// <param name="productString">string to search within</param>
        /// <returns>Match</returns>
        public InstalledProductType GetInstalledProductTypeFromText(string productString)
        {
            foreach(var info in productTypeInfo)
            {
                // A null productString throws here, and the exception goes to the caller.
                if(productString.Contains(info.ProductString))
                {
                    return info.ProductType;
                }
            }

            //report missing product identification -> this shouldn't really happen
            var message = $"Unable to match InstalledProductType for product string '{productString}'";
            // Every unmatched text is logged and sent as a warning on each call, so one unknown
            // product reports again on every scan.
            Log.WriteRelease(nameof(ProductService), message);
            SentrySdk.CaptureMessage(message, SentryLevel.Warning);

            //indicate product could not be determined
            return InstalledProductType.None;
        }

        /// <summary>
        /// Implementation of getting installed product by key-value pair from registry
        /// </summary>
        /// <returns>An enumerable list representing the data found in registry</returns>
        private IEnumerable<InstalledProduct> GetInstalledProductsFromRegistry(RegistryView registryView)
        {
            List<InstalledProduct> installedProducts = new List<InstalledProduct>();

            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            using (RegistryKey uninstallKey = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // A view without an Uninstall key adds nothing.
                if (uninstallKey != null)
                {
                    foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName))
                        {
                            // "as string" gives null when the value is missing or is not a string,
                            // instead of throwing.
                            string publisher = subKey.GetValue("Publisher") as string;

                            // The whole publisher string must match, ignoring case only; "QuareFen
                            // Inc." is skipped.
                            if (publisher != null && publisher.Equals("QuareFen", StringComparison.OrdinalIgnoreCase))
                            {
                                string name = subKey.GetValue("DisplayName") as string;
                                string version = subKey.GetValue("DisplayVersion") as string;
                                string installDate = subKey.GetValue("InstallDate") as string;

                                // A missing DisplayName is matched as empty text and gives
                                // None.
                                installedProducts.Add(new InstalledProduct
                                {
                                    Name = name,
                                    Version = version,
                                    InstallDate = installDate,
                                    InstalledProductType = GetInstalledProductTypeFromText(name ?? string.Empty),
                                    RegistryView = registryView
                                });
                            }
                        }
                    }
                }
            }
            return installedProducts;
        }
    }
}
