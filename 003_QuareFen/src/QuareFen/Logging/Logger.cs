/*
 * Keeps one multicast delegate per log level and routes each message to the delegates of its
 * level. Registration falls through to higher levels, so a logger added at DebugInfo gets every
 * message, one added at Info gets Info and Error, and one added at Error gets only errors.
 * Registering the same delegate twice adds it twice and it then receives each message twice.
 */
namespace QuareFen.Logging
{
    /// <summary>
    /// Delegate to be implemented for logging.
    ///
    /// ATTENTION: The string values must be localized within the implementation!
    /// </summary>
    internal delegate void Logger(string message);

    internal enum LogLevel
    {
        DebugInfo = 0,
        Info = 1,
        Error = 2
    }

    internal static class LoggersRegistry
    {
        private static event Logger DebugInfoLoggers;
        private static event Logger InfoLoggers;
        private static event Logger ErrorLoggers;

        public static void RegisterLogger(LogLevel forLevel, Logger logger)
        {
            switch (forLevel)
            {
                // Each case falls through with goto case to add the logger to every level above it
                // as well.
                case LogLevel.DebugInfo:
                    DebugInfoLoggers += logger;
                    goto case LogLevel.Info;

                case LogLevel.Info:
                    InfoLoggers += logger;
                    goto case LogLevel.Error;

                case LogLevel.Error:
                    ErrorLoggers += logger;
                    break;
            }
        }

        /// <summary>
        /// Removes the logger from all three lists, whatever level it was registered at; lists that
        /// lack it stay unchanged.
        /// </summary>
        public static void UnregisterLogger(Logger logger)
        {
            DebugInfoLoggers -= logger;
            InfoLoggers -= logger;
            ErrorLoggers -= logger;
        }

        internal static void PrintMessage(LogLevel level, string message)
        {
            // Only the list of the given level is invoked, so the fall-through in RegisterLogger
            // alone decides which loggers see a level.
            switch (level)
            {
                case LogLevel.DebugInfo:
                    DebugInfoLoggers?.Invoke(message);
                    break;

                case LogLevel.Info:
                    InfoLoggers?.Invoke(message);
                    break;

                case LogLevel.Error:
                    ErrorLoggers?.Invoke(message);
                    break;
            }
        }

        internal static bool HasLoggerFor(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.DebugInfo:
                    return DebugInfoLoggers != null;

                case LogLevel.Info:
                    return InfoLoggers != null;

                case LogLevel.Error:
                    return ErrorLoggers != null;

            }

            // Reached only for values outside the three named levels, which therefore count as
            // having no logger.
            return false;
        }
    }
}
