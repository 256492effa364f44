using Mono.Options;

namespace QuareFen.Installer.Bootstrapper
{
    /// <summary>
    /// Reads the bootstrapper's own options; an invalid option throws OptionException.
    /// </summary>
    internal class CommandLineParser
    {
        public Configuration Parse(Configuration currentConfiguration, string[] args)
        {
            var options = new OptionSet
            {
                { "sfx-executable=", "Path of the self-extracting executable.", value => currentConfiguration.SfxExecutablePath = value },
            };

            // Everything else is passed on to the setup executable in its original order.
            currentConfiguration.MsiCommandLineParameters = options.Parse(args);

            return currentConfiguration;
        }
    }
}
