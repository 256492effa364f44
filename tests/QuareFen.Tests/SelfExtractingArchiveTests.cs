extern alias sfx;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using SfxLog = sfx::QuareFen.Logging;

namespace QuareFen.Tests
{
    public class SelfExtractingArchiveTests
    {
        private const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

        [Fact]
        public void RunExtractsAndRunsTheBootstrapperThenCleansUp()
        {
            var sfxDir = Path.Combine(Path.GetTempPath(), "QuareFen.Tests-" + Guid.NewGuid());
            var sfxPath = Path.Combine(sfxDir, "Setup_x64_IID_CD34.exe");
            Directory.CreateDirectory(sfxDir);
            File.WriteAllText(sfxPath, "MZ");
            var bootstrapperLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quarefen", "logs", "Installer.Bootstrapper");
            var logsBefore = Directory.Exists(bootstrapperLogs) ? Directory.GetFiles(bootstrapperLogs) : new string[0];
            var log = new List<string>();
            SfxLog.Logger logger = log.Add;
            SfxLog.LoggersRegistry.RegisterLogger(SfxLog.LogLevel.Info, logger);

            try
            {
                // The arguments as Main passes them on.
                new sfx::QuareFen.SelfExtractingArchive.SelfExtractingArchive().Run(new[] { "/quiet", "--sfx-executable", "\"" + sfxPath + "\"" });
            }
            finally
            {
                SfxLog.LoggersRegistry.UnregisterLogger(logger);
                Directory.Delete(sfxDir, true);
            }

            var extractPath = log.First(l => l.Contains("Extract Path:")).Split('\'')[1];
            Assert.Contains(log, l => l.EndsWith($"Extracted File: '{Path.Combine(extractPath, "QuareFen_Setup.exe")}'."));
            Assert.Contains(log, l => l.EndsWith($"Process start: '{Path.Combine(extractPath, "QuareFen.Installer.Bootstrapper.exe")} /quiet --sfx-executable \"{sfxPath}\"'"));
            Assert.False(Directory.Exists(extractPath));

            var bootstrapperLog = File.ReadAllText(Directory.GetFiles(bootstrapperLogs).Except(logsBefore).Single());
            Assert.Contains("with arguments: /quiet /iid CD34", bootstrapperLog);
            Assert.Contains("has completed. Exit code: 0", bootstrapperLog);
        }

        [Fact]
        public void FrameworkCheckNeedsRelease393295OrAnUnreadableKey()
        {
            var check = typeof(sfx::QuareFen.SelfExtractingArchive.Program).GetMethod("CheckIfRequiredDotNetFrameworkVersionIsInstalled", BindingFlags.NonPublic | BindingFlags.Static);
            bool Check() => (bool)check.Invoke(null, null);

            using (var key = Registry.LocalMachine.CreateSubKey(NdpKey))
            {
                var previous = key.GetValue("Release");
                try
                {
                    key.SetValue("Release", 393295);
                    Assert.True(Check());
                    key.SetValue("Release", 393294);
                    Assert.False(Check());
                    key.DeleteValue("Release");
                    Assert.False(Check());
                    // A value of another type throws while reading, and the check passes.
                    key.SetValue("Release", "528040");
                    Assert.True(Check());
                }
                finally
                {
                    if (previous != null)
                    {
                        key.SetValue("Release", previous);
                    }
                    else
                    {
                        key.DeleteValue("Release", false);
                    }
                }
            }
        }
    }
}
