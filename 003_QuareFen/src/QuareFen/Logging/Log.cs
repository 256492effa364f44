/*
 * Static logging front end: InitLog creates a timestamped log file under the user profile and
 * registers a rolling FileLogger with LoggersRegistry, and the Write methods then format messages
 * and hand them to whatever loggers the registry holds for the level. Each message becomes "[tag]
 * text" with a local-time prefix, and the prefix is left off for lines dumped from an XML file.
 * InitLog must run before Close, since Close uses the stored file logger directly. Nothing is
 * formatted when no logger is registered for the level.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace QuareFen.Logging
{
    /// <summary>
    /// The main logging class.
    /// </summary>
    internal static class Log
    {
        #region Private Members

        /// <summary>
        /// Set by InitLog and cleared by Close; the registry keeps its own delegate to this
        /// logger's WriteLine.
        /// </summary>
        private static FileLogger fileLogger = null;

        #endregion Private Members

        #region Public Methods

        public static string InitLog(string logDirName)
        {
            // The result has the form <user profile>/.quarefen/logs/<logDirName>, and it is
            // created on first use.
            string logsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".quarefen",
                "logs",
                logDirName);

            if (!Directory.Exists(logsDir))
            {
                Directory.CreateDirectory(logsDir);
            }

            // The file name comes from the UTC start time, e.g. 2024-03-05_14-07-09.log, so each
            // run gets a new file unless two runs start in the same second.
            string filePath = Path.Combine(logsDir, DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) + ".log");

            if (!string.IsNullOrEmpty(filePath))
            {
                // The file logger rolls over to a numbered sibling file after 10000 lines.
                fileLogger = new FileLogger(10000);
                fileLogger.Open(filePath);

                // Registering at DebugInfo puts the file on the lists for all three levels, so
                // every message reaches it.
                LoggersRegistry.RegisterLogger(LogLevel.DebugInfo, new Logger(fileLogger.WriteLine));
            }

            WriteRelease(nameof(Log), "Log started.");

            return filePath;
        }

        public static void Close()
        {
            fileLogger.Close();
            fileLogger = null;
        }

        public static void WriteXmlFileContent(string filePath)
        {
            try
            {
                // Load the XML file
                XDocument xDocument = XDocument.Load(filePath);

                // This header line carries a timestamp; the XML lines below do not.
                WriteRelease(nameof(WriteXmlFileContent), "XML file '{0}' content", filePath);

                // Output the XML content
                using (StringWriter sw = new StringWriter())
                {
                    // Optional: Format the XML with indentation
                    XmlWriterSettings settings = new XmlWriterSettings { Indent = true, NewLineOnAttributes = false, OmitXmlDeclaration = true };
                    // The document is rewritten indented and without an XML declaration, so each
                    // element can be logged on its own line.
                    using (XmlWriter xmlWriter = XmlWriter.Create(sw, settings))
                    {
                        xDocument.WriteTo(xmlWriter);
                    }

                    sw.Flush();

                    StringReader reader = new StringReader(sw.GetStringBuilder().ToString());
                    string textLine = string.Empty;
                    while ((textLine = reader.ReadLine()) != null)
                    {
                        // Written at DebugInfo, so these lines reach only loggers registered at
                        // that level.
                        WriteLine(textLine, LogLevel.DebugInfo, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Load and parse errors are logged rather than thrown, so a bad or missing file
                // never stops the caller.
                WriteRelease(nameof(WriteXmlFileContent), "Error reading or processing the XML file: {0}", ex.Message);
            }
        }

        public static void WriteDebug(string tag, string format, params object[] args)
        {
            WriteLine(LogLevel.DebugInfo, tag, format, args);
        }

        public static void WriteRelease(string tag, string format, params object[] args)
        {
            WriteLine(LogLevel.Info, tag, format, args);
        }

        public static void WriteError(string tag, string format, params object[] args)
        {
            WriteLine(LogLevel.Error, tag, format, args);
        }

        /// <summary>
        /// The compiler fills tag with the calling member's name when the caller passes no
        /// argument.
        /// </summary>
        public static void WriteStackTrace([CallerMemberName]string tag = null)
        {
            WriteDebug(tag, "{0}", Environment.StackTrace);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Prints a log message to specified loggers.
        /// </summary>
        /// <param name="logLevel">Log level of the message.</param>
        /// <param name="tag">Log tag.</param>
        /// <param name="format">Log message string.</param>
        /// <param name="args">Message format string arguments.</param>
        private static void WriteLine(LogLevel logLevel, string tag, string format, params object[] args)
        {
            // Skipping formatting when no logger listens avoids building a string that would be
            // thrown away.
            if (LoggersRegistry.HasLoggerFor(logLevel))
            {
                WriteLine(CreateLogMessage(tag, format, args), logLevel);
            }
        }

        private static void WriteLine(string message, LogLevel logLevel, bool useTimestamp = true)
        {
            // With the timestamp the line looks like "[03.05 14:07:09.123] [Log] Log started.";
            // this prefix uses local time, while the file name uses UTC.
            string messageToPrint = useTimestamp ? AddTimestamp(message) : message;

            LoggersRegistry.PrintMessage(logLevel, messageToPrint);
        }

        private static string CreateLogMessage(string tag, string format, params object[] args)
        {
            StringBuilder logMessage = new StringBuilder();

            // An empty or null format still yields "[tag] " so every line keeps its tag.
            logMessage.Append("[").Append(tag).Append("] ");

            if (!string.IsNullOrEmpty(format))
            {
                // With no arguments the format is appended as is, so braces in a plain message are
                // not parsed as placeholders.
                if (args.Length > 0)
                {
                    logMessage.AppendFormat(format, args);
                }
                else
                {
                    logMessage.Append(format);
                }
            }

            return logMessage.ToString();
        }

        private static string AddTimestamp(string message)
        {
            return string.Format("[{0:MM.dd HH:mm:ss.fff}] {1}", DateTime.Now, message);
        }

        #endregion Private Methods
    }
}
