/*
 * Replaces the launcher when its MD5 checksum differs from the one published on the server.
 * UpdateLauncher downloads that checksum. On a mismatch it downloads the launcher archive and
 * extracts it into a temporary folder, then checks the extracted executable against the same
 * checksum. It then copies the archive's files into the game folder and throws so that the caller
 * restarts. Each step throws on failure, so the running executable is moved aside only after the
 * new one has been verified.
 */
using Ionic.Zip;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;


namespace TaltaRel
{
    class LauncherUpdater : BackgroundWorker
    {
        /// <summary>
        /// A relative name, resolved against the current working directory both for hashing and for
        /// the rename.
        /// </summary>
        internal const string LAUNCHER_EXE = "TaltaRel.exe";
        const string LAUNCHER_EXE_BAK = "TaltaRel.exe.bak";

        internal void UpdateLauncher()
        {
            // No update runs under a debugger, or when a file named dontupdate exists in the
            // working directory.
            if (Debugger.IsAttached || File.Exists("./dontupdate"))
            {
                return;
            }

            // Removes the backup left by a previous update; File.Delete does not throw when that
            // file is absent.
            File.Delete(LAUNCHER_EXE_BAK);
            var localChecksumFile = LauncherSettings.Settings.LauncherChecksum;
            Directory.CreateDirectory(Path.GetDirectoryName(localChecksumFile));
            FileHelper.DownloadFile(LauncherSettings.Settings.RemoteLauncherChecksum, localChecksumFile);
            // The whole file is read, so it must contain exactly the lowercase hex checksum, with
            // no trailing newline, to match.
            var expectedLauncherExeChecksum = File.ReadAllText(localChecksumFile);
            var actualChecksum = FileHelper.GetChecksum(LAUNCHER_EXE);
            if (expectedLauncherExeChecksum != actualChecksum)
            {
                var localPatcherArchiveDirectory = DownloadNewLauncher();
                CheckDownloadedLauncherChecksum(expectedLauncherExeChecksum, localPatcherArchiveDirectory);
                UpdateFiles(localPatcherArchiveDirectory);
                RestartLauncher();
            }
        }

        private static string DownloadNewLauncher()
        {
            Logger.Info("Patcher checksum does not match. Downloading new patcher");
            // GetRandomFileName gives each run its own folder, which is recorded in
            // MainWindow.TmpDirs.
            var tmpDir = Path.Combine(Path.GetTempPath(), "dnw_patcher_" + Path.GetRandomFileName());
            Directory.CreateDirectory(tmpDir);
            MainWindow.TmpDirs.Add(tmpDir);
            var localPatcherArchiveFile = Path.Combine(tmpDir, "launcher.zip");
            var localPatcherArchiveDirectory = Path.Combine(tmpDir, "patcher");
            Directory.CreateDirectory(localPatcherArchiveDirectory);
            FileHelper.DownloadFile(LauncherSettings.Settings.RemoteLauncherArchive, localPatcherArchiveFile);
            Logger.Info("Launcher downloaded to " + localPatcherArchiveFile);
            using (var launcherZip = new ZipFile(localPatcherArchiveFile))
            {
                launcherZip.ExtractAll(localPatcherArchiveDirectory);
            }
            return localPatcherArchiveDirectory;
        }

        private static void CheckDownloadedLauncherChecksum(string expectedChecksum, string localPatcherArchiveDirectory)
        {
            var downloadedLauncherFullPath = Path.Combine(localPatcherArchiveDirectory, LAUNCHER_EXE);
            var actualChecksum = FileHelper.GetChecksum(downloadedLauncherFullPath);
            if (actualChecksum != expectedChecksum)
            {
                throw new Exception(String.Format("Checksum of downloaded {0} does not match.\nExpected: {1}\nActual: {2}", LAUNCHER_EXE, expectedChecksum, actualChecksum));
            }
        }

        private static void UpdateFiles(string localPatcherArchiveDirectory)
        {
            File.Delete(LAUNCHER_EXE_BAK);
            // The current executable is renamed first so the new one can be copied under its name.
            File.Move(LAUNCHER_EXE, LAUNCHER_EXE_BAK);
            // Only files at the top of the extracted folder are copied; subfolders of the archive
            // are not.
            IEnumerable<string> localFiles = Directory.EnumerateFiles(localPatcherArchiveDirectory);
            foreach (var localFile in localFiles)
            {
                var fileName = Path.GetFileName(localFile);
                var expectedFile = Path.Combine(LauncherSettings.Settings.GameFolder, fileName);
                Logger.Debug(String.Format("Copy {0} to {1}", localFile, expectedFile));
                File.Delete(expectedFile);
                File.Copy(localFile, expectedFile);
            }
        }

        private static void RestartLauncher()
        {
            // The update was successful. To run the new updated launcher and close this one, 
            // we simply throw an exception here.
            // This exception is handled by caller.
            throw new Exception("Neustart");
        }
    }
}
