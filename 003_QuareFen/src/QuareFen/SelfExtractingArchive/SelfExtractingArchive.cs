/*
 * Runs a self-extracting installer: Main starts logging, checks the .NET Framework release key in
 * the registry and then hands control to SelfExtractingArchive.Run. Run copies a zip embedded as a
 * manifest resource into a fresh temp folder, extracts it there, starts the extracted bootstrapper
 * with the forwarded arguments and waits for it to exit, then deletes the files and the folder
 * with retries. The zip and bootstrapper names come from assembly attributes derived from
 * FileNameAttribute. Errors reach the user through a message box and are written to the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

using QuareFen.Logging;

namespace QuareFen.SelfExtractingArchive
{
    /// <summary>
    /// Derived attributes set FileName; Run reads it from the zip-name and bootstrapper-name
    /// attributes on the executing assembly.
    /// </summary>
    abstract class FileNameAttribute : Attribute
    {
        public string FileName { get; protected set; }
    }


    class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The exit code stays -1 unless Run returns normally, so both a failed framework check
            // and any exception end with -1.
            int result = -1;

            // Logging starts first so that the framework check and all later steps can be logged.
            InitLog();

            // Error level reaches every registered logger, since registration at any level also
            // adds the logger to the Error list.
            Log.WriteError(nameof(Program), "SelfExtractingArchive started.");

            if (CheckIfRequiredDotNetFrameworkVersionIsInstalled())
            {
                try
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();

                    List<string> argsList = new List<String>(args);
                    // The bootstrapper gets the original arguments plus this flag and the path of
                    // this executable; RunInstallerBootstrapper quotes each argument that needs it
                    // when it joins them into one command line.
                    argsList.Add("--sfx-executable");
                    argsList.Add(assembly.Location);

                    new SelfExtractingArchive().Run(argsList.ToArray());

                    result = 0;
                }
                catch (Exception ex)
                {
                    HandleGenericError(ex);
                }
            }
            else
            {
                string errorMessage = "This application requires at least .NET Framework 4.6 to be installed on your computer. Please install the required .NET Framework version and restart the application.";

                MessageBox.Show(errorMessage, "Framework Version Incompatible", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Log.WriteError(nameof(Program), errorMessage);
            }

            Log.WriteError(nameof(Program), "SelfExtractingArchive completed with result {0}.", result);

            return result;
        }

        private static void HandleGenericError(Exception ex)
        {
            string errorMessage = ex.RecursiveMessageDump();

            Log.WriteError(nameof(Program), errorMessage);

            MessageBox.Show(errorMessage, "An Error Has Occurred", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static bool CheckIfRequiredDotNetFrameworkVersionIsInstalled()
        {
            try
            {
                int? releaseKey = null;

                // A missing key, a missing Release value or a value below 393295 counts as not
                // installed.
                using (Microsoft.Win32.RegistryKey ndpKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
                {
                    if (ndpKey != null && ndpKey.GetValue("Release") != null)
                    {
                        releaseKey = (int)ndpKey.GetValue("Release");
                    }

                    if ((releaseKey == null) || (releaseKey.Value < 393295))
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while reading the registry is logged and the check then passes, so
                // setup goes on.
                Log.WriteError(nameof(Program), ex.RecursiveMessageDump());
            }

            return true;
        }

        private static void InitLog()
        {
            try
            {
                Log.InitLog("SelfExtractingArchive");
            }
            catch (Exception ex)
            {
                try
                {
                    // The event log is the fallback when the log file cannot be created; event ID
                    // 9991 is written with the full exception dump.
                    using (EventLog eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = "Application";
                        eventLog.WriteEntry(Assembly.GetExecutingAssembly().GetName().Name + ": " + ex.RecursiveMessageDump(), EventLogEntryType.Error, 9991);
                    }
                }
                catch
                {
                    // There is no secondary way of logging event if event logging fail
                }
            }
        }
    }


    class SelfExtractingArchive
    {
        public void Run(string[] args)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            var extractPath = CreateExtractDirectory();

            Log.WriteRelease(nameof(SelfExtractingArchive), "Extract Path: '{0}'.", extractPath);

            // GetCustomAttribute returns null when the attribute is absent, so FileName then
            // throws and Main's catch reports it.
            var zipFileName = assembly.GetCustomAttribute<ZipFileNameAttribute>().FileName;
            string zipExtractPath = Path.Combine(extractPath, zipFileName);
            var bootstrapperFileName = assembly.GetCustomAttribute<BootstrapperFileNameAttribute>().FileName;
            string bootStrapper = Path.Combine(extractPath, bootstrapperFileName);

            Log.WriteRelease(nameof(SelfExtractingArchive), "Bootstrapper Path: '{0}'.", bootStrapper);

            // The zip is placed inside the extract folder so that cleanup can delete it with the
            // extracted files.
            CopyZipResourceFileToTempDir(assembly, zipFileName, zipExtractPath);
            var extractedFiles = ExtractFiles(zipExtractPath, extractPath);

            Log.WriteRelease(nameof(SelfExtractingArchive), "The following file were extracted.");

            foreach (string file in extractedFiles)
            {
                Log.WriteRelease(nameof(SelfExtractingArchive), "Extracted File: '{0}'.", file);
            }

            try
            {
                RunInstallerBootstrapper(bootStrapper, args);
            }
            finally
            {
                // Cleanup runs also when the bootstrapper cannot be started.
                DeleteTempFilesAndTempDir(extractPath, zipExtractPath, extractedFiles);
            }
        }

        private string CreateExtractDirectory()
        {
            // A new GUID-named folder under the temp path keeps separate runs from sharing files.
            var extractPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            try
            {
                Directory.CreateDirectory(extractPath);
            }
            catch
            {
                var oldExtractPath = extractPath;
                // Extraction then writes into the current directory, which cleanup later leaves in
                // place.
                extractPath = Directory.GetCurrentDirectory();

                Log.WriteRelease(nameof(SelfExtractingArchive), $"Failed to create temp directory: '{oldExtractPath}'. Fallback to current directory: '{extractPath}'");
            }

            return extractPath;
        }

        private void DeleteTempFilesAndTempDir(string extractPath, string zipExtractPath, IEnumerable<string> filesToDelete)
        {
            Log.WriteRelease(nameof(SelfExtractingArchive), "Cleanup temp files has started.");

            // The zip copy is added to the list of files to delete; directory entries are also on
            // the list and are logged as missing, not deleted.
            var remainingFilesToCleanUp = filesToDelete.Concat(new string[] { zipExtractPath }).ToList();
            bool failToDelete;
            var attempt = 0;
            const int attemptLimit = 10;

            do
            {
                failToDelete = false;

                // Walking backwards lets RemoveAt drop a deleted entry without shifting entries
                // not yet visited.
                for (int i = remainingFilesToCleanUp.Count - 1; i >= 0; i--)
                {
                    var file = remainingFilesToCleanUp[i];

                    try
                    {
                        Log.WriteRelease(nameof(SelfExtractingArchive), $"Deleting file: '{file}'");

                        if (File.Exists(file))
                        {
                            File.Delete(file);
                        }
                        else
                        {
                            Log.WriteRelease(nameof(SelfExtractingArchive), $"File does not exists: '{file}'");
                        }

                        remainingFilesToCleanUp.RemoveAt(i);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError(nameof(SelfExtractingArchive), $"Failed to delete file: '{file}'. Exception: {ex.Message}");
                        failToDelete = true;
                    }
                }

                // The directory is removed recursively, and only once every listed file is gone; a
                // failure here is logged but does not trigger a retry. The current directory, the
                // fallback extract target, holds other files and is kept.
                if (!remainingFilesToCleanUp.Any() && extractPath != Directory.GetCurrentDirectory())
                {
                    try
                    {
                        Log.WriteRelease(nameof(SelfExtractingArchive), $"Deleting directory: '{extractPath}'");
                        Directory.Delete(extractPath, true);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError(nameof(SelfExtractingArchive), $"Failed to delete directory: '{extractPath}'. Exception: {ex.Message}");
                    }
                }

                // Failed files are retried after a 1000 ms pause: attempt goes 1 to 10, so there
                // are at most 11 passes and about 10 seconds of waiting before the remaining files
                // are left.
                if (failToDelete && attempt < attemptLimit)
                {
                    ++attempt;

                    const int delay = 1000;
                    Log.WriteRelease(nameof(SelfExtractingArchive), $"Waiting {delay}ms before retrying. Attempt {attempt} of {attemptLimit}.");
                    Task.Delay(delay).Wait();
                }
            } while (failToDelete && attempt < attemptLimit);

            Log.WriteRelease(nameof(SelfExtractingArchive), "Cleanup temp files completed.");
        }

        private void CopyZipResourceFileToTempDir(Assembly assembly, string embeddedZip, string zipPath)
        {
            var resources = assembly.GetManifestResourceNames();

            if (resources.Length < 1)
            {
                throw new InvalidOperationException("No embedded resources found in assembly.");
            }

            // The first resource whose name contains the zip file name is used; First throws if
            // none matches.
            var embeddedResource = resources.First(name => name.Contains(embeddedZip));

            using (Stream archive = assembly.GetManifestResourceStream(embeddedResource))
            using (FileStream destination = new FileStream(zipPath, FileMode.Create))
            {
                archive.CopyTo(destination);
            }
        }

        private IEnumerable<string> ExtractFiles(string srcZip, string destDir)
        {
            using (ZipArchive zip = ZipFile.OpenRead(srcZip))
            {
                // ToList runs every extraction while the archive is still open; a lazy Select
                // would read entries after the using block disposed it.
                return zip.Entries.Select(e => Extract(e, destDir)).ToList();
            }
        }

        private string Extract(ZipArchiveEntry entry, string destDir)
        {
            // The returned path is produced for every entry, folders included, and becomes part of
            // the cleanup list.
            string outputFile = Path.Combine(destDir, entry.FullName);
            // The entry's folders are created first; an entry that is a folder has no file.
            Directory.CreateDirectory(Path.GetDirectoryName(outputFile));
            if (entry.Name.Length > 0)
            {
                // Existing files are overwritten, which matters when the fallback target is the
                // current directory.
                entry.ExtractToFile(outputFile, true);
            }
            return outputFile;
        }

        private void RunInstallerBootstrapper(string bootStrapper, string[] args)
        {
            // A missing bootstrapper is only logged; Process.Start then throws, and Run's finally
            // still runs cleanup.
            if (!File.Exists(bootStrapper))
            {
                Log.WriteError(nameof(SelfExtractingArchive), $"Bootstrapper file '{bootStrapper}' not found.");
            }

            var argsString = args.ToCommandLine();
            Log.WriteRelease(nameof(SelfExtractingArchive), $"Process start: '{bootStrapper} {argsString}'");

            // Waiting for exit keeps cleanup from deleting files that the bootstrapper is still
            // using.
            using (Process process = Process.Start(bootStrapper, argsString))
            {
                process.WaitForExit();
            }
        }
    }
}
