/*
 * Checks FileHelper's checksum and process helpers from outside. GetChecksum must give a file's
 * MD5 as lowercase hex, CompareChecksum must return quietly on a match and throw on a mismatch,
 * and RunProgram must throw on a non-zero exit code.
 */
using System;
using System.IO;
using Xunit;

namespace TaltaRel.Tests
{
    public class FileHelperTests
    {
        [Fact]
        public void ChecksumIsLowercaseMd5AndMismatchNamesBoth()
        {
            var path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "abc");
                Assert.Equal("900150983cd24fb0d6963f7d28e17f72", FileHelper.GetChecksum(path));
                FileHelper.CompareChecksum(path, "900150983cd24fb0d6963f7d28e17f72");
                // On a mismatch the message must give the expected hash first and the computed one
                // second.
                var ex = Assert.Throws<Exception>(() => FileHelper.CompareChecksum(path, "0123"));
                Assert.Contains("Expected: 0123, actual: 900150983cd24fb0d6963f7d28e17f72", ex.Message);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RunProgramThrowsOnNonZeroExitAndReturnsOnZero()
        {
            // The shell writes "broken" to stderr and then exits with 3, so the exception must
            // carry both the code and the stderr text.
            var ex = Assert.Throws<Exception>(() => FileHelper.RunProgram("/bin/sh", "-c \"echo broken >&2; exit 3\"", true, true, false));
            Assert.Contains("error code 3", ex.Message);
            Assert.Contains("broken", ex.Message);
            var process = FileHelper.RunProgram("/bin/sh", "-c \"exit 0\"", true, true, false);
            Assert.Equal(0, process.ExitCode);
        }
    }
}
