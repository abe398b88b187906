/*
 * Loads the LauncherSettings section from the test run's exe configuration and checks that a
 * changed value is saved and read back from disk.
 */
using System.Configuration;
using Xunit;

namespace TaltaRel.Tests
{
    public class LauncherSettingsTests
    {
        [Fact]
        public void ShippedConfigLoadsAndItsLogLevelIsAccepted()
        {
            var settings = LauncherSettings.Settings;
            Assert.NotNull(settings);
            Assert.Equal(@"dnw\dnw.exe", settings.GameExe);
            // There is no assertion here: the test passes as long as SetLogLevel accepts the
            // shipped level without throwing.
            Logger.SetLogLevel(settings.LogLevel);
        }

        [Fact]
        public void SavedAutoStartGameIsReadBackFromDisk()
        {
            var before = LauncherSettings.Settings.AutoStartGame;
            try
            {
                LauncherSettings.Settings.AutoStartGame = !before;
                LauncherSettings.SaveSettings();
                // Opens a fresh Configuration from the file instead of the Settings instance, so
                // the check sees what SaveSettings wrote.
                var reread = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).GetSection("LauncherSettings") as LauncherSettings;
                Assert.Equal(!before, reread.AutoStartGame);
            }
            finally
            {
                // The original value is saved back so the shared config file is left as it was for
                // other tests.
                LauncherSettings.Settings.AutoStartGame = before;
                LauncherSettings.SaveSettings();
            }
        }
    }
}
