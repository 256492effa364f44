/*
 * Tests the self-extracting archive assembly, which is referenced under the sfx alias so its types
 * and logging can be used from this test assembly. One test runs the archive end to end, collects
 * its log through a registered logger to find the extraction folder, and then reads the new
 * bootstrapper log file in the user profile. Other tests reach private methods by reflection: the
 * framework check, against values written to the registry, and the zip extraction. Another test
 * starts the archive as a separate mono process. WithRelease changes the machine-wide registry and
 * restores it afterwards, so the tests that use it share that state.
 */
extern alias sfx;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using SfxLog = sfx::QuareFen.Logging;

namespace QuareFen.Tests
{
    public class SelfExtractingArchiveTests
    {
        /// <summary>
        /// Registry path under LocalMachine whose Release value decides the framework check, as the
        /// asserts in the framework test show.
        /// </summary>
        private const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

        [Fact]
        public void RunExtractsAndRunsTheBootstrapperThenCleansUp()
        {
            // A new folder for each run keeps runs apart, and the finally block deletes it.
            var sfxDir = Path.Combine(Path.GetTempPath(), "QuareFen Tests-" + Guid.NewGuid());
            // The part of the name after IID_ is expected to reach the bootstrapper as "/iid
            // CD34", which is checked in the assert on the bootstrapper log.
            var sfxPath = Path.Combine(sfxDir, "Setup_x64_IID_CD34.exe");
            Directory.CreateDirectory(sfxDir);
            File.WriteAllText(sfxPath, "MZ");
            var bootstrapperLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quarefen", "logs", "Installer.Bootstrapper");
            // Records the log files that already exist so that the set difference later finds the
            // one this run adds. If the folder is missing, the list is empty.
            var logsBefore = Directory.Exists(bootstrapperLogs) ? Directory.GetFiles(bootstrapperLogs) : new string[0];
            var log = new List<string>();
            // Each line the archive logs is appended to the list.
            SfxLog.Logger logger = log.Add;
            SfxLog.LoggersRegistry.RegisterLogger(SfxLog.LogLevel.Info, logger);

            try
            {
                // The arguments as Main passes them on.
                new sfx::QuareFen.SelfExtractingArchive.SelfExtractingArchive().Run(new[] { "/quiet", "--sfx-executable", sfxPath });
            }
            finally
            {
                // The logger is unregistered first so later code no longer writes into this list.
                SfxLog.LoggersRegistry.UnregisterLogger(logger);
                Directory.Delete(sfxDir, true);
            }

            // Takes the text between the first two single quotes. For example, "Extract Path:
            // '/tmp/x'." gives "/tmp/x".
            var extractPath = log.First(l => l.Contains("Extract Path:")).Split('\'')[1];
            Assert.Contains(log, l => l.EndsWith($"Extracted File: '{Path.Combine(extractPath, "QuareFen_Setup.exe")}'."));
            // The bootstrapper must be started with the archive's own arguments, with the sfx path
            // in double quotes.
            Assert.Contains(log, l => l.EndsWith($"Process start: '{Path.Combine(extractPath, "QuareFen.Installer.Bootstrapper.exe")} /quiet --sfx-executable \"{sfxPath}\"'"));
            // The extraction folder must be gone after the run.
            Assert.False(Directory.Exists(extractPath));

            // Single throws unless exactly one new log file appeared, so a second bootstrapper run
            // at the same time fails this line.
            var bootstrapperLog = File.ReadAllText(Directory.GetFiles(bootstrapperLogs).Except(logsBefore).Single());
            Assert.Contains("with arguments: /quiet /iid CD34", bootstrapperLog);
            Assert.Contains("has completed. Exit code: 0", bootstrapperLog);
        }

        [Fact]
        public void FrameworkCheckNeedsRelease393295OrAnUnreadableKey()
        {
            // The method is looked up by name. If it is renamed, GetMethod returns null and the
            // call fails.
            var check = typeof(sfx::QuareFen.SelfExtractingArchive.Program).GetMethod("CheckIfRequiredDotNetFrameworkVersionIsInstalled", BindingFlags.NonPublic | BindingFlags.Static);
            bool Check() => (bool)check.Invoke(null, null);

            // The boundary: 393295 passes, 393294 fails, and a missing value fails.
            WithRelease(393295, () => Assert.True(Check()));
            WithRelease(393294, () => Assert.False(Check()));
            WithRelease(null, () => Assert.False(Check()));
            // A value of another type throws while reading, and the check passes.
            WithRelease("528040", () => Assert.True(Check()));
        }

        /// <summary>
        /// Runs the action with the release key set (null removes it), then puts the machine's own
        /// value back.
        /// </summary>
        private static void WithRelease(object release, Action action)
        {
            // Opens the key, or creates it if it is absent. This needs write access to
            // LocalMachine.
            using (var key = Registry.LocalMachine.CreateSubKey(NdpKey))
            {
                // Null when the value does not exist. The finally block uses that to delete rather
                // than restore.
                var previous = key.GetValue("Release");
                try
                {
                    if (release != null)
                    {
                        key.SetValue("Release", release);
                    }
                    else
                    {
                        // Passing false means an already missing value raises no exception.
                        key.DeleteValue("Release", false);
                    }

                    // Mono writes the registry to disk on flush; a process started by the action reads it there.
                    key.Flush();
                    action();
                }
                finally
                {
                    // This runs even when an assert inside the action throws, so the machine's
                    // value is never left changed.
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

        [Fact]
        public void WithoutATempFolderTheCurrentFolderIsKept()
        {
            var workDir = Path.Combine(Path.GetTempPath(), "QuareFen.Tests-" + Guid.NewGuid());
            Directory.CreateDirectory(workDir);
            File.WriteAllText(Path.Combine(workDir, "keep.txt"), "the user's own file");
            // An empty file next to the work folder. It is set as TMPDIR below.
            File.WriteAllText(workDir + ".file", "");
            var sfx = new ProcessStartInfo("mono", "\"" + typeof(sfx::QuareFen.SelfExtractingArchive.Program).Assembly.Location + "\" /quiet") { UseShellExecute = false, WorkingDirectory = workDir };
            // No folder can be made under a file, so the archive extracts into its working folder.
            sfx.EnvironmentVariables["TMPDIR"] = workDir + ".file";

            try
            {
                // 528040 is above 393295, so the child process passes the framework check.
                WithRelease(528040, () =>
                {
                    using (var process = Process.Start(sfx))
                    {
                        process.WaitForExit();
                        // Exit code 0 is required even though the temp folder is unusable.
                        Assert.Equal(0, process.ExitCode);
                    }
                });

                // Only the user's file may remain, so whatever was extracted into the working
                // folder must have been removed.
                Assert.Equal(new[] { Path.Combine(workDir, "keep.txt") }, Directory.GetFileSystemEntries(workDir));
            }
            finally
            {
                File.Delete(workDir + ".file");
                Directory.Delete(workDir, true);
            }
        }

        [Fact]
        public void ExtractionMakesTheArchivesFolders()
        {
            var dir = Path.Combine(Path.GetTempPath(), "QuareFen.Tests-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            var zipPath = Path.Combine(dir, "a.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // An explicit directory entry comes before the file inside it, and extraction must
                // create the de folder for that file.
                zip.CreateEntry("de/");
                using (var writer = new StreamWriter(zip.CreateEntry("de/Setup.resources.dll").Open()))
                {
                    writer.Write("de");
                }
            }

            try
            {
                // A private instance method that takes the zip path and the target folder.
                var extract = typeof(sfx::QuareFen.SelfExtractingArchive.SelfExtractingArchive).GetMethod("ExtractFiles", BindingFlags.NonPublic | BindingFlags.Instance);
                extract.Invoke(new sfx::QuareFen.SelfExtractingArchive.SelfExtractingArchive(), new object[] { zipPath, dir });

                Assert.Equal("de", File.ReadAllText(Path.Combine(dir, "de", "Setup.resources.dll")));
            }
            finally
            {
                // The recursive delete also removes the zip and the extracted folder.
                Directory.Delete(dir, true);
            }
        }
    }
}
