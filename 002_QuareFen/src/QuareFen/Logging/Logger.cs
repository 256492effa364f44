using System;

namespace QuareFen.Logging
{
    internal delegate void LogFileCreatedDelegate(FileLogger sender, string filePath);

    /// <summary>
    /// Values rise from DebugInfo to Error; keep this order if levels are compared numerically.
    /// </summary>
    internal enum LogLevel
    {
        DebugInfo = 0,
        Info = 1,
        Error = 2
    }

    /// <summary>
    /// Delegate to be implemented for logging.
    ///
    /// ATTENTION: The string values must be localized within the implementation!
    /// </summary>
    internal delegate void Logger(string message);
}
