/*
 * Tests the bootstrapper through real side effects. A fake self-extracting executable is written
 * into a fresh temp folder, the two parsers and InstallerBootstrapper are chained as one run would
 * chain them, and the outcome is read back from log lines captured through LoggersRegistry, from
 * the parameters XML in the user profile, or from the registry. xUnit builds a new instance for
 * each test: the constructor creates the folder and registers the capturing logger, and Dispose
 * unregisters it and deletes both the test config file and the folder. As a result, no test sees
 * another test's config overrides or files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Mono.Options;
using QuareFen.Installer.Bootstrapper;
using QuareFen.Logging;
using Xunit;

// The jobs share the log registry, the working folder, the user profile and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuareFen.Tests
{
    public class BootstrapperTests : IDisposable
    {
        /// <summary>
        /// TestConfigParser reads its overrides from this fixed path; the tests write it and then
        /// parse, and Dispose deletes it so the next test gets the defaults.
        /// </summary>
        private const string TestConfigFile = "c:\\_MS_\\MSOS_test_config.xml";
        /// <summary>
        /// A new GUID per instance keeps each test's executables and side files apart, so the
        /// setup-beside-the-executable test sees only the files it created.
        /// </summary>
        private readonly string sfxDir = Path.Combine(Path.GetTempPath(), "QuareFen.Tests-" + Guid.NewGuid());
        /// <summary>
        /// The parameters file persists across runs, so tests that inspect it delete it first.
        /// </summary>
        private readonly string parametersFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quarefen", "QuareFen.Desktop-InstallerParameters.xml");
        private readonly List<string> log = new List<string>();
        private readonly Logger logger;

        public BootstrapperTests()
        {
            Directory.CreateDirectory(sfxDir);
            // The method-group conversion makes the Logger delegate append each message to log,
            // which the assertions then search.
            logger = log.Add;
            LoggersRegistry.RegisterLogger(LogLevel.DebugInfo, logger);
        }

        public void Dispose()
        {
            LoggersRegistry.UnregisterLogger(logger);
            File.Delete(TestConfigFile);
            Directory.Delete(sfxDir, true);
        }

        private string Sfx(string name, string payload = null)
        {
            var path = Path.Combine(sfxDir, name);
            // "MZ" is the executable signature, and the optional payload becomes the file's tail;
            // in some tests the file name alone carries the installer id.
            File.WriteAllText(path, "MZ" + payload);
            return path;
        }

        // Joins the parsers and the bootstrapper as Program.Main does.
        private void RunBootstrapper(params string[] args)
        {
            // The order matters because CommandLineParser writes SfxExecutablePath and
            // MsiCommandLineParameters onto the same object the test XML has already filled.
            var config = new TestConfigParser().Parse(new Configuration());
            config = new CommandLineParser().Parse(config, args);
            new InstallerBootstrapper().Run(config);
        }

        [Fact]
        public void MsiJobRunsTheBundledSetupWithTheInstallerIdFromTheFileName()
        {
            // The id comes from the name alone: "Setup_x64_IID_AB12 (1).exe" yields AB12 despite
            // the " (1)" suffix. The log shows the id appended as "/iid AB12" after the user's
            // arguments, with "My Logs/setup.log" quoted because it contains a space.
            RunBootstrapper("--sfx-executable", Sfx("Setup_x64_IID_AB12 (1).exe"), "/quiet", "/log", "My Logs/setup.log");

            // With no MSI beside the fake executable, the setup next to the test binaries is the
            // one launched, and it is expected to exit with 0.
            var bundledSetup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuareFen_Setup.exe");
            Assert.Contains(log, l => l.EndsWith($"Starting installation process for '{bundledSetup}' with arguments: /quiet /log \"My Logs/setup.log\" /iid AB12"));
            Assert.Contains(log, l => l.EndsWith("has completed. Exit code: 0"));
        }

        [Fact]
        public void MsiJobUsesTheSetupBesideTheSfxOnlyWithItsMsi()
        {
            // On the first run, a setup beside the executable without the MSI is ignored. Once the
            // MSI sits beside it, that local setup runs with an empty argument list, since nothing
            // follows --sfx-executable.
            var localSetup = Path.Combine(sfxDir, "QuareFen_Setup.exe");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuareFen_Setup.exe"), localSetup);
            RunBootstrapper("--sfx-executable", Sfx("Setup.exe"));
            Assert.DoesNotContain(log, l => l.Contains($"process for '{localSetup}'"));

            File.WriteAllText(Path.Combine(sfxDir, "QuareFen.msi"), "msi");
            RunBootstrapper("--sfx-executable", Sfx("Setup.exe"));
            Assert.Contains(log, l => l.EndsWith($"Starting installation process for '{localSetup}' with arguments: "));
        }

        [Fact]
        public void NoSfxExecutableEndsInAnError()
        {
            // Without --sfx-executable, SfxExecutablePath stays null and the run throws instead of
            // logging a failure.
            Assert.Throws<ArgumentNullException>(() => RunBootstrapper("/quiet"));
        }

        [Fact]
        public void AppxJobStoresParametersAndPointsTheAppInstallerCopyAtLocalFiles()
        {
            File.Delete(parametersFile);
            // The XML forces the Appx type, which skips installer selection; the payload's PAY9
            // must win over EF56 from the file name.
            File.WriteAllText(TestConfigFile, "<Test><InstallerType>Appx</InstallerType><AppxDisableUpdates>true</AppxDisableUpdates></Test>");
            var package = Path.Combine(sfxDir, "QuareFen.msix");
            File.WriteAllText(package, "msix");

            RunBootstrapper("--sfx-executable", Sfx("Setup_IID_EF56.exe", "\n#QUAREFEN-PAYLOAD#\niid=PAY9\n"));

            var parameters = XDocument.Load(parametersFile).Root.Elements("Parameter").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
            Assert.Equal("PAY9", parameters["InstallerId"]);
            // Only the shape of InstallDateUtc is checked: it must parse as a long that is above
            // zero.
            Assert.True(long.Parse(parameters["InstallDateUtc"]) > 0);

            // Single() fails if an earlier run left another folder matching this pattern in the
            // temp path, so this test needs a temp folder without such leftovers.
            var tempDir = Directory.GetDirectories(Path.GetTempPath(), "QuareFen.Installer.Bootstrapper-*").Single();
            var copy = Path.Combine(tempDir, "QuareFen.appinstaller");
            var root = XDocument.Load(copy).Root;
            // The local .appinstaller copy must name itself as its own Uri and point MainPackage
            // at the .msix beside the executable, both as file URIs. MainPackage is matched by
            // local name so that its XML namespace does not matter.
            Assert.Equal(new Uri(copy).AbsoluteUri, (string)root.Attribute("Uri"));
            Assert.Equal(new Uri(package).AbsoluteUri, (string)root.Elements().Single(e => e.Name.LocalName == "MainPackage").Attribute("Uri"));
        }

        /// <summary>
        /// In the first case, with no payload, the id falls back to the file name. A payload with
        /// the marker wins, and its key matches case-insensitively across \r\n line ends. Key=value
        /// lines without the marker are ignored, so the name's AB12 is used. An empty iid= counts
        /// as not found, and that name has no IID. A bare Setup.exe finds nothing.
        /// </summary>
        [Theory]
        [InlineData("Setup_x64_IID_AB12 (1).exe", null, "AB12")]
        [InlineData("Setup_x64_IID_AB12.exe", "\n#QUAREFEN-PAYLOAD#\nsource=web\r\nIID=PAY9\n", "PAY9")]
        [InlineData("Setup_x64_IID_AB12.exe", "\niid=PAY9\n", "AB12")]
        [InlineData("Setup_x64_Lang_en.exe", "\n#QUAREFEN-PAYLOAD#\niid=\n", null)]
        [InlineData("Setup.exe", null, null)]
        public void InstallerIdComesFromThePayloadThenTheFileName(string fileName, string payload, string expected)
        {
            var found = new InstallerParametersService("QuareFen.Desktop").TryReadInstallerId(Sfx(fileName, payload), out var installerId);

            // The return value and installerId must agree: true exactly when an id is expected.
            Assert.Equal(expected != null, found);
            Assert.Equal(expected, installerId);
        }

        [Fact]
        public void StoredParametersAreMergedIntoTheExistingFile()
        {
            File.Delete(parametersFile);
            var service = new InstallerParametersService("QuareFen.Desktop");

            service.StoreParametersToInstallerParametersXmlFile(new Dictionary<string, string> { { "InstallerId", "AB12" }, { "InstallDateUtc", "1" } });
            // The second store overwrites InstallDateUtc in place and appends Channel, so existing
            // entries keep their order and none is duplicated.
            service.StoreParametersToInstallerParametersXmlFile(new Dictionary<string, string> { { "InstallDateUtc", "2" }, { "Channel", "web" } });

            var parameters = XDocument.Load(parametersFile).Root.Elements("Parameter").Select(p => (string)p.Attribute("name") + "=" + (string)p.Attribute("value"));
            Assert.Equal(new[] { "InstallerId=AB12", "InstallDateUtc=2", "Channel=web" }, parameters);
        }

        /// <summary>
        /// A value counts only when it is valid. " TRUE " is trimmed and read case-insensitively,
        /// but lower-case "appx" leaves MSI and no forcing, and "maybe" leaves false. The unclosed
        /// root in the third case leaves every default and must not throw.
        /// </summary>
        [Theory]
        [InlineData("<T><InstallerType>Appx</InstallerType><AppxDisableUpdates> TRUE </AppxDisableUpdates></T>", "Appx", true, true)]
        [InlineData("<T><InstallerType>appx</InstallerType><AppxDisableUpdates>maybe</AppxDisableUpdates></T>", "MSI", false, false)]
        [InlineData("<T><InstallerType>Appx</InstallerType>", "MSI", false, false)]
        public void TestConfigOverridesOnlyValidValues(string xml, string type, bool forced, bool disableUpdates)
        {
            File.WriteAllText(TestConfigFile, xml);

            var config = new TestConfigParser().Parse(new Configuration());

            Assert.Equal(type, config.InstallerType.ToString());
            Assert.Equal(forced, config.ForceInstallerType);
            Assert.Equal(disableUpdates, config.AppxDisableUpdates);
        }

        [Fact]
        public void CommandLineTakesTheSfxPathAndPassesTheRestOnInOrder()
        {
            // Mono.Options returns unmatched arguments in order, so "/quiet" before the option and
            // "-log x.txt" after it survive, and the path containing a space is taken whole. The
            // "=" in the prototype makes the value required, so a trailing --sfx-executable
            // throws.
            var config = new CommandLineParser().Parse(new Configuration(), new[] { "/quiet", "--sfx-executable", "/d/Setup (1).exe", "-log", "x.txt" });

            Assert.Equal("/d/Setup (1).exe", config.SfxExecutablePath);
            Assert.Equal(new[] { "/quiet", "-log", "x.txt" }, config.MsiCommandLineParameters);
            Assert.Throws<OptionException>(() => new CommandLineParser().Parse(new Configuration(), new[] { "--sfx-executable" }));
        }

        [Fact]
        public void InstalledProductsAreThoseOfTheQuareFenPublisher()
        {
            // Writing under HKLM needs administrator rights; the finally block removes both keys
            // even when an assertion fails.
            const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
            using (var key = Registry.LocalMachine.CreateSubKey(uninstall + @"\QuareFen.Tests.Product"))
            {
                key.SetValue("Publisher", "quarefen");
                key.SetValue("DisplayName", "QuareFen Tests");
                key.SetValue("DisplayVersion", "1.2.3");
            }
            using (var key = Registry.LocalMachine.CreateSubKey(uninstall + @"\QuareFen.Tests.Other"))
            {
                key.SetValue("Publisher", "QuareFen Inc.");
                key.SetValue("DisplayName", "Other");
            }

            try
            {
                // The filter admits both entries, so only the publisher check can keep "Other"
                // out. The lower-case publisher is expected to match, while the one with " Inc."
                // is not. A missing InstallDate is expected to render as empty and the product
                // type as None.
                var products = new ProductService().FindInstalledProducts().Where(p => p.Name != null && p.Name.StartsWith("QuareFen Tests") || p.Name == "Other").ToList();

                Assert.NotEmpty(products);
                Assert.All(products, p => Assert.StartsWith("Name=QuareFen Tests, Version=1.2.3, InstallDate=, InstalledProductType=None", p.ToString()));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(uninstall + @"\QuareFen.Tests.Product");
                Registry.LocalMachine.DeleteSubKeyTree(uninstall + @"\QuareFen.Tests.Other");
            }
        }
    }
}
