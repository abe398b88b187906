/*
 * Captures Logger output with a StringWriter trace listener, which shows that Logger writes
 * through Trace, drops lines below the set level and rejects unknown level names.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TaltaRel.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void InfoLevelDropsDebugAndPassesInfoAndError()
        {
            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            Trace.Listeners.Add(listener);
            try
            {
                Logger.SetLogLevel("Info");
                Logger.Debug("debug line");
                Logger.Info("info line");
                Logger.Error("error line");
                // Flush before reading, since the listener may still hold output in its buffer.
                listener.Flush();
            }
            finally
            {
                // Trace.Listeners is shared by the whole process, so the listener is removed even
                // if logging throws.
                Trace.Listeners.Remove(listener);
            }
            var log = writer.ToString();
            Assert.DoesNotContain("debug line", log);
            // The level name is padded, giving "INFO" two spaces so it lines up with "ERROR".
            Assert.Contains("INFO  info line", log);
            Assert.Contains("ERROR error line", log);
        }

        [Fact]
        public void UnknownLevelThrows()
        {
            Assert.Throws<ArgumentException>(() => Logger.SetLogLevel("Verbose"));
        }
    }
}
