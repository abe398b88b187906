/*
 * Exposes the launcher's settings: values read from the LauncherSettings section of the
 * executable's configuration file, and local and remote paths built from them. Local paths are
 * fixed folders under the application's base directory, written with Windows separators. Remote
 * paths append a fixed suffix to ServerUrl. Settings and its Configuration are loaded once when
 * the type is first used, and SaveSettings writes changes made through the AutoStartGame and
 * ProxyAuth setters back to that file.
 */
using System;
using System.Configuration;
using System.IO;

namespace TaltaRel
{
    public class LauncherSettings : ConfigurationSection
    {
        public string GameFolder
        {
            // This is the folder the executable was loaded from, not the working directory, so
            // these paths stay the same whatever directory the launcher is started in.
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public string HistoryFolder
        {
            get { return Path.Combine(GameFolder, @"dnw\patcher\history"); }
        }

        public string FilesList
        {
            get { return Path.Combine(GameFolder, @"dnw\patcher\files.list"); }
        }


        public string TestFilesList
        {
            get { return Path.Combine(GameFolder, @"dnw\patcher\tsfiles.list"); }
        }

        public string BuildFilesList
        {
            get { return Path.Combine(GameFolder, @"dnw\patcher\bsfiles.list"); }
        }

        public string ArchivesList
        {
            get { return Path.Combine(GameFolder, @"dnw\patcher\archives.list"); }
        }

        public string ArchivesFolder
        {
            get { return Path.Combine(GameFolder, @"dnw\patcher\archives"); }
        }

        public string LauncherChecksum
        {
            get { return Path.Combine(GameFolder, @"dnw\patcher\launcher.checksum"); }
        }

        public string XDeltaExe
        {
            get { return Path.Combine(GameFolder, @"dnw\lib\xdelta3.exe"); }
        }

        /// <summary>
        /// A plain field, not a ConfigurationProperty, so it is neither read from nor saved to the
        /// configuration file.
        /// </summary>
        public bool NewPatchAlgorithm = true;

        private static Configuration Configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        /// <summary>
        /// The as cast yields null when the section is missing or of another type, and any later
        /// member access through Settings then throws NullReferenceException.
        /// </summary>
        public static LauncherSettings Settings = Configuration.GetSection("LauncherSettings") as LauncherSettings;


        public static void SaveSettings()
        {
            Configuration.Save();
        }

        /// <summary>
        /// IsRequired makes the configuration system reject a section that lacks this attribute.
        /// </summary>
        [ConfigurationProperty("gameExe", IsRequired = true)]
        public string GameExe
        {
            get { return this["gameExe"] as string; }
        }

        [ConfigurationProperty("serverUrl", IsRequired = true)]
        public string ServerUrl
        {
            get { return this["serverUrl"] as string; }
        }

        [ConfigurationProperty("autoStartGame", IsRequired = true)]
        public bool AutoStartGame
        {
            // Convert.ToBoolean accepts a stored bool, or the strings "true" and "false" in any
            // letter case.
            get { return Convert.ToBoolean(this["autoStartGame"]); }
            set { this["autoStartGame"] = value; }
        }

        [ConfigurationProperty("logLevel", IsRequired = true)]
        public string LogLevel
        {
            get { return this["logLevel"] as string; }
        }
        
        [ConfigurationProperty("ProxyAuth", IsRequired = true)]
        public bool ProxyAuth
        {
            get { return Convert.ToBoolean(this["ProxyAuth"]); }
            set { this["ProxyAuth"] = value; } 
        }

        public string RemoteHistoryFolder
        {
            // Built by plain concatenation, so ServerUrl must be given without a trailing slash;
            // otherwise the URL gets a double slash.
            get { return ServerUrl + "/patcher/history"; }
        }

        public string RemoteFilesList
        {
            get { return ServerUrl + "/patcher/files.list"; }
        }


        public string RemoteTestFilesList
        {
            get { return ServerUrl + "/patcher/tsfiles.list"; }
        }

        public string RemoteBuildFilesList
        {
            get { return ServerUrl + "/patcher/bsfiles.list"; }
        }

        public string RemoteFilesListTestServer
        {
            get { return ServerUrl + "/patcher/tsfiles.list"; }
        }

        public string RemoteFilesListBuildServer
        {
            get { return ServerUrl + "/patcher/bsfiles.list"; }
        }

        public string RemoteArchivesList
        {
            get { return ServerUrl + "/patcher/archives.list"; }
        }

        public string RemoteArchivesFolder
        {
            get { return ServerUrl + "/patcher/archives"; }
        }

        public string RemoteLauncherChecksum
        {
            get { return ServerUrl + "/patcher/launcher.checksum"; }
        }

        public string RemoteLauncherArchive
        {
            get { return ServerUrl + "/patcher/launcher.zip"; }
        }
    }
}
