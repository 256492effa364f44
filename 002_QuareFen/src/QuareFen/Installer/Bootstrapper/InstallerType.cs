namespace QuareFen.Installer.Bootstrapper
{
    /// <summary>
    /// The type of the package that shall be installed.
    /// </summary>
    internal enum InstallerType
    {
        /// <summary>
        /// Member names are the exact strings accepted for InstallerType in the local test XML, so
        /// renaming one changes what that file must contain.
        /// </summary>
        MSI, Appx
    }
}
