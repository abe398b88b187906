/*
 * Calls the non-public static GameUpdater.RestoreOriginalFile through reflection and checks that
 * it leaves a file lying directly in the configured game folder unchanged.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace TaltaRel.Tests
{
    public class GameUpdaterTests
    {
        [Fact]
        public void RestoreKeepsAFileThatLiesDirectlyInTheGameFolder()
        {
            var path = Path.Combine(LauncherSettings.Settings.GameFolder, "restore_test.dll");
            File.WriteAllText(path, "original");
            try
            {
                var restore = typeof(LauncherSettings).Assembly.GetType("TaltaRel.GameUpdater").GetMethod("RestoreOriginalFile", BindingFlags.NonPublic | BindingFlags.Static);
                restore.Invoke(null, new object[] { path });
                Assert.Equal("original", File.ReadAllText(path));
            }
            finally
            {
                // The file sits in the real game folder named by the loaded settings, so it is
                // deleted even when the assertion fails.
                File.Delete(path);
            }
        }
    }
}
