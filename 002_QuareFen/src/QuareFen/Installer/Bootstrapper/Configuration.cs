using System.Collections.Generic;

namespace QuareFen.Installer.Bootstrapper
{
    /// <summary>
    /// Settings of one run, filled by the defaults, then TestConfigParser, then CommandLineParser.
    /// </summary>
    internal class Configuration
    {
        public InstallerType InstallerType { get; set; } = InstallerType.MSI;

        /// <summary>
        /// Set when the test XML names the installer type, which then skips the selection logic.
        /// </summary>
        public bool ForceInstallerType { get; set; }

        public bool AppxDisableUpdates { get; set; }

        /// <summary>
        /// Path of the self-extracting executable the user started, passed with --sfx-executable.
        /// </summary>
        public string SfxExecutablePath { get; set; }

        /// <summary>
        /// Arguments not taken by the parser, in order; the setup executable receives them.
        /// </summary>
        public List<string> MsiCommandLineParameters { get; set; } = new List<string>();
    }
}
