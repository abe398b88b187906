/*
 * Writes timestamped messages to Trace when their level is at or below the configured one.
 */
using System;
using System.Diagnostics;

namespace TaltaRel
{
    public class Logger
    {
        /// <summary>
        /// The order matters: a message is written when logLevel &gt;= its level, so NONE writes
        /// nothing and DEBUG writes everything. With INFO, Error and Info are written but Debug is
        /// not.
        /// </summary>
        internal enum LogLevel { NONE, ERROR, INFO, DEBUG }
        internal static LogLevel logLevel = LogLevel.DEBUG;

        public static void SetLogLevel(string level)
        {
            // Upper-casing first makes the name case-insensitive; an unknown name makes Enum.Parse
            // throw ArgumentException and leaves the level unchanged.
            logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), level.ToUpper());
        }

        public static void Error(string msg)
        {
            if (logLevel >= LogLevel.ERROR)
            {
                Log(msg, LogLevel.ERROR);
            }
        }

        public static void Info(string msg)
        {
            if (logLevel >= LogLevel.INFO)
            {
                Log(msg, LogLevel.INFO);
            }
        }

        public static void Debug(string msg)
        {
            if (logLevel >= LogLevel.DEBUG)
            {
                Log(msg, LogLevel.DEBUG);
            }
        }

        private static void Log(string msg, LogLevel logLevel)
        {
            // The level name is left-aligned in five characters, for example "INFO ", so messages
            // line up.
            Trace.WriteLine(String.Format("{0} {1,-5} {2}",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                logLevel,
                msg));
        }
    }
}
