using Microsoft.Win32;

namespace QuareFen.Installer.Bootstrapper
{
    //declaration of enum values as labels for installed product findings
    //note: "None" needs to be set as "0" as it represents an unset/invalid state/value
    internal enum InstalledProductType
    {
        /// <summary>
        /// Because None is 0, a new InstalledProduct with no type set reads as None, and
        /// IsProductInstalled never matches it.
        /// </summary>
        None = 0,
        OffceSuite = 1,
        PdfExtra= 2,
        MobiDrive = 3
    }

    /// <summary>
    /// Data wrapper representing a QuareFen product that found installed on a given system
    /// </summary>
    internal class InstalledProduct
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string InstallDate { get; set; }
        public InstalledProductType InstalledProductType { get; set; }
        public RegistryView RegistryView { get; set; }

        public override string ToString()
        {
            // Null Name, Version or InstallDate appear as nothing after "=".
            return $"Name={Name}, Version={Version}, InstallDate={InstallDate}, InstalledProductType={InstalledProductType}, RegistryView={RegistryView}";
        }
    }
}
