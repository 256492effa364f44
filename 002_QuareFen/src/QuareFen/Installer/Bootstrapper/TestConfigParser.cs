/*
 * Applies overrides from a fixed-path XML file to a configuration, before the command-line parser
 * runs on the result. When the file exists, the first InstallerType and AppxDisableUpdates
 * elements anywhere in it are parsed, and a value that fails to parse leaves its setting
 * unchanged. Load or read errors are logged rather than thrown, so a configuration is always
 * returned.
 */
using QuareFen.Logging;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace QuareFen.Installer.Bootstrapper
{
    internal class TestConfigParser
    {
        public Configuration Parse(Configuration currentConfiguration)
        {
            if (File.Exists("c:\\_MS_\\MSOS_test_config.xml"))
            {
                try
                {
                    var testConfigXml = XDocument.Load("c:\\_MS_\\MSOS_test_config.xml");
                    var installerTypeTest = testConfigXml.Descendants("InstallerType").FirstOrDefault();

                    if (installerTypeTest != null)
                    {
                        //override the default installer type value
                        if (Enum.TryParse(installerTypeTest.Value, out InstallerType installerTypeParsed))
                        {
                            // Reached only for a case-exact name such as "Appx"; "appx" fails the
                            // case-sensitive parse and is dropped without a log entry.
                            currentConfiguration.InstallerType = installerTypeParsed;
                            currentConfiguration.ForceInstallerType = true;
                        }
                    }

                    var appxDisableUpdatesTest = testConfigXml.Descendants("AppxDisableUpdates").FirstOrDefault();
                    if (appxDisableUpdatesTest != null)
                    {
                        // bool.TryParse ignores case and surrounding whitespace, so " TRUE " is
                        // accepted.
                        if (bool.TryParse(appxDisableUpdatesTest.Value, out bool appxDisableUpdatesParsed))
                        {
                            currentConfiguration.AppxDisableUpdates = appxDisableUpdatesParsed;
                        }
                        else
                        {
                            Log.WriteRelease(nameof(TestConfigParser), $"Unable to parse the 'AppxDisableUpdates' value '{appxDisableUpdatesTest.Value}'. The value is expected to be 'true' or 'false'. Check the content of the XML element for correctness.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Settings applied before the failure stay in the returned configuration.
                    Log.WriteRelease(nameof(TestConfigParser), $"Exception has occured while reading 'c:\\_MS_\\MSOS_test_config.xml': {ex.RecursiveMessageDump()}.");
                }
            }

            //return the final result
            return currentConfiguration;
        }
    }
}
