// Replacement for the maker's ServerUtility library, which can't be had: the server log, handed on to NLog.
using System;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace ServerUtility
{
    /// <summary>
    /// The server's log: a file and the console, through NLog
    /// </summary>
    public static class SvLogger
    {
        private static Logger _logger = LogManager.GetLogger("Server");

        /// <summary>
        /// Logs to logFile from fileLevel up and to the console from consoleLevel up (NLog level names)
        /// </summary>
        public static void Init(string logFile, string fileLevel, string consoleLevel)
        {
            LoggingConfiguration config = new LoggingConfiguration();
            config.AddRule(LogLevel.FromString(fileLevel), LogLevel.Fatal, new FileTarget("file") { FileName = logFile });
            config.AddRule(LogLevel.FromString(consoleLevel), LogLevel.Fatal, new ConsoleTarget("console"));
            LogManager.Configuration = config;
        }

        public static Logger GetLogger()
        {
            return _logger;
        }

        public static void Debug(string format, params object[] args)
        {
            _logger.Debug(format, args);
        }

        public static void Info(string format, params object[] args)
        {
            _logger.Info(format, args);
        }

        public static void Warn(string format, params object[] args)
        {
            _logger.Warn(format, args);
        }

        public static void Error(string format, params object[] args)
        {
            _logger.Error(format, args);
        }

        public static void Fatal(Exception ex, string format, params object[] args)
        {
            _logger.Fatal(ex, format, args);
        }
    }
}
