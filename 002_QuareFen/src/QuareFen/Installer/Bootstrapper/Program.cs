using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using QuareFen.Logging;
using Mono.Options;
using Sentry;


namespace QuareFen.Installer.Bootstrapper
{
    internal class Program
    {
        private static void Main(string[] args)
        {

            // The log is started before Sentry so Sentry start-up failures can be written to it. A
            // null path here later means errors are sent without a log attachment.
            var logFilePath = InitLog();
            using (var sentry = InitSentry())
            {
                try
                {
                    // Each parser receives the result of the previous one: defaults, then the
                    // local test file, then the command line, which sees the test values and may
                    // override them.
                    Configuration config = new Configuration();
                    config = new TestConfigParser().Parse(config);
                    config = new CommandLineParser().Parse(config, args);

                    new InstallerBootstrapper().Run(config);
                }
                catch (OptionException ex)
                {
                    // Option errors are only logged, not sent to Sentry.
                    Log.WriteError(nameof(Program), "Error parsing options: " + ex.Message);
                }
                catch (Exception ex)
                {
                    Log.WriteError(nameof(Program), ex.RecursiveMessageDump());
                    // Closing flushes the buffered log and releases the file before it is read.
                    // Nothing more reaches the log file after this.
                    Log.Close();

                    if (!string.IsNullOrWhiteSpace(logFilePath) && File.Exists(logFilePath))
                    {
                        try
                        {
                            // The bytes are copied into memory so the attachment does not keep the
                            // file open.
                            var logBytes = ReadFileBytesWithRetries(logFilePath);
                            var contentStream = new StreamAttachmentContent(new MemoryStream(logBytes));
                            var attachment = new SentryAttachment(AttachmentType.Default, contentStream, "log.txt", "text/plain");

                            SentrySdk.CaptureException(ex, scope =>
                            {
                                scope.AddAttachment(attachment);
                            });
                        }
                        catch
                        {
                            // Any failure while reading or attaching still sends the exception,
                            // only without the log.
                            SentrySdk.CaptureException(ex);
                        }
                    }
                    else
                    {
                        SentrySdk.CaptureException(ex);
                    }
                }
            }
        }


        /// <summary>
        /// The Log() that is on InstallationPage is buffered, we need to flush it and close it manually.
        /// Because we use File.ReadAllBytes we need to handle the file being locked 
        /// each retry waits 10ms first. If it fails 500 times we abort to avoid forever-looping
        /// </summary>
        private static byte[] ReadFileBytesWithRetries(string logFilePath, int maxRetries = 500, int delayMilliseconds = 10)
        {
            if (maxRetries < 1)
            {
                throw new ArgumentException("Maximum retries must be at least 1.", nameof(maxRetries));
            }

            int remainingRetries = maxRetries;

            // With the defaults this makes up to 501 attempts and about 5 s of sleeping. Then the
            // IOException propagates. Other exception types propagate at once.
            while (true)
            {
                try
                {
                    return File.ReadAllBytes(logFilePath);
                }
                catch (IOException) when (remainingRetries > 0)
                {
                    Thread.Sleep(delayMilliseconds);
                    remainingRetries--;
                }
            }
        }

        /// <summary>
        /// This method will disable the Automatic Session Management. 
        /// By calling <see cref="SentrySdk.Init(SentryOptions)"/>, you switch off the Automatic Session Management.
        /// This means that you need to inform the SDK when a session is started (<see cref="SentrySdk.StartSession"/>) and when it has ended (<see cref="SentrySdk.EndSession"/>).
        /// https://docs.sentry.io/clients/dotnet/configuration/
        /// https://github.com/getsentry/sentry-dotnet#usage
        /// </summary>
        private static IDisposable InitSentry()
        {
            // Stays null if init fails. A using over null skips Dispose, so Main runs on without
            // Sentry.
            IDisposable sentry = null;
            var environment = AssemblyAttributes.ReadValue<BuildTypeAttribute>();

            try
            {
                sentry = SentrySdk.Init(o =>
                {
                    o.Dsn = "https://SENTRY_PUBLIC_KEY@sentry.example/0";

                    // Sample rate for sampling traces in the range [0.0, 1.0].

                    o.TracesSampleRate = 1.0;

                    // One scope is shared by all threads, which suits a single-user console
                    // process.
                    o.IsGlobalModeEnabled = true;

                    o.Environment = environment;
                });

                Log.WriteRelease(nameof(Program), $"Sentry initialized.");
            }
            catch (Exception ex)
            {
                Log.WriteError(nameof(Program), $"Sentry initialization failed.");
                Log.WriteError(nameof(Program), ex.RecursiveMessageDump());
            }

            return sentry;
        }

        private static string InitLog()
        {
            try
            {
                return Log.InitLog("Installer.Bootstrapper");
            }
            catch (Exception ex)
            {
                try
                {
                    // If the file log cannot start, the error goes to the Windows Application
                    // event log instead. Failures there are swallowed so start-up never stops over
                    // logging.
                    using (var eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = "Application";
                        eventLog.WriteEntry(Assembly.GetExecutingAssembly().GetName().Name + ": " + ex.RecursiveMessageDump(), EventLogEntryType.Error, 9991);
                    }
                }
                catch { }
            }

            return null;
        }
    }
}
