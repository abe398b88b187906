/*
 * Brings the game's files to the checksums listed in a downloaded file list.
 * DownloadAndReadFileList must run first, because it fills the static patcherFileEntries map of
 * relative path to expected checksum. UpdateGame then walks that map, reporting progress for each
 * file and passing each path through EnsureInsideGameFolder and UpdateFile. UpdateFile keeps a
 * file that is already up to date and restores one whose checksum the patch history does not know.
 * It then applies the patches the history lists through a shared PatchArchiveManager, and throws
 * when the final checksum still differs.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;

namespace TaltaRel
{
    class GameUpdater : BackgroundWorker
    {
        internal const string LAUNCHER_VERSION = "1.4";

        /// <summary>
        /// Created on first use in ApplyPatches and then shared by every file patched afterwards.
        /// </summary>
        static PatchArchiveManager patchArchiveManager;
        /// <summary>
        /// Maps relative file path to expected checksum; because it is static, its entries survive
        /// across GameUpdater instances.
        /// </summary>
        static Dictionary<string, string> patcherFileEntries = new Dictionary<string, string>();
        /// <summary>
        /// Read after UpdateGame; it is false when any file's update returned false.
        /// </summary>
        internal bool allFilesOkay;

        public GameUpdater()
        {
            Logger.Info("================================================");
            Logger.Info("Launcher Version: " + LAUNCHER_VERSION);
            Logger.Info("================================================");
        }

        internal void DownloadAndReadFileList()
        {
            // The list is saved to disk first and then read back from the saved copy.
            FileHelper.DownloadFile(LauncherSettings.Settings.RemoteFilesList, LauncherSettings.Settings.FilesList);

            var fileList = File.ReadAllLines(LauncherSettings.Settings.FilesList);

            foreach (var row in fileList)
            {
                ReadFileListRow(row);
            }
        }

        /// <summary>
        /// Each row is "path;checksum", and extra columns are ignored. A row whose path is
        /// "version" carries the list version in its second column and is only logged. A row
        /// without ';', including an empty line, throws IndexOutOfRangeException at cols[1], and a
        /// path seen twice makes Dictionary.Add throw.
        /// </summary>
        static void ReadFileListRow(string row)
        {
            var cols = row.Split(';');
            var filePath = cols[0];
            var expectedChecksum = cols[1];

            if (filePath == "version")
            {
                Logger.Info("Filelist version: " + expectedChecksum);
            }
            else
            {
                patcherFileEntries.Add(filePath, expectedChecksum);
            }
        }

        internal void UpdateGame()
        {
            allFilesOkay = true;

            // i is the zero-based index reported before each file: with 3 files the reports are 0,
            // 1 and 2, each paired with the total and the relative path.
            var i = 0;
            var numberOfFiles = GetNumberOfFiles();
            foreach (var entry in patcherFileEntries)
            {
                var relativeFilePath = entry.Key;
                var expectedChecksum = entry.Value;
                var fullFilePath = Path.Combine(LauncherSettings.Settings.GameFolder, relativeFilePath);
                // Checked before anything is read or written, so a listed path such as ..\x cannot
                // reach files outside the game folder.
                EnsureInsideGameFolder(fullFilePath);
                var fileInfo = new Tuple<int, string>(numberOfFiles, relativeFilePath);
                // ReportProgress requires WorkerReportsProgress to be set on this worker;
                // otherwise it throws.
                this.ReportProgress(i++, fileInfo);
                if (!UpdateFile(fullFilePath, expectedChecksum))
                {
                    allFilesOkay = false;
                }
            }
        }

        /// <summary>
        /// Compares resolved full paths case-insensitively. The trailing separator matters: with
        /// the base C:\Game\ a path in C:\GameData\ does not match, which a bare C:\Game prefix
        /// would.
        /// </summary>
        private static void EnsureInsideGameFolder(string fullFilePath)
        {
            var baseFolder = Path.GetFullPath(LauncherSettings.Settings.GameFolder);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }
            var resolvedPath = Path.GetFullPath(fullFilePath);
            if (!resolvedPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(String.Format("File path {0} is outside of the game folder {1}", fullFilePath, baseFolder));
            }
        }

        /// <summary>
        /// Returns true once the file matches expectedChecksum and throws otherwise. The history is
        /// downloaded at most once per call: in the exists branch when the checksum differs,
        /// otherwise after the restore.
        /// </summary>
        private static bool UpdateFile(string fullFilePath, string expectedChecksum)
        {
            Logger.Info("Checking file: " + fullFilePath);

            // reset Speed Label to 0 Bytes/sec if no download is running
            MainWindow.SetDownloadSpeedLabelContent(1, 0);

            string checksum = null;
            PatchRequestHistory history = null;
            bool restoreRequired = false;

            if (File.Exists(fullFilePath))
            {
                Logger.Debug("File exists");

                checksum = FileHelper.GetChecksum(fullFilePath);
                if (checksum == expectedChecksum)
                {
                    //file is up to date
                    Logger.Info("File already up to date");
                    return true;
                }

                history = PatchRequestHistory.DownloadFor(fullFilePath);
                if (!history.ContainsChecksum(checksum))
                {
                    // Local file's (probably primary dll files like dgame.dll etc.) checksum is not part of our patch history; we cannot determine what patches to apply
                    Logger.Debug("Restore required, check sum is not part of history");
                    restoreRequired = true;
                }
            }
            else
            {
                // Local file's (probably primary dll files like dgame.dll etc.) may have been corrupted or removed; we cannot determine what patches to apply
                Logger.Debug("Restore required, file does not exist");
                restoreRequired = true;
            }

            if (restoreRequired)
            {
                // reset Speed Label to 0 Bytes/sec because restore is starting; Otherwise, it will try to update the label with a speed < 0 while writing the file
                MainWindow.SetDownloadSpeedLabelContent(2, 0);
               
                //restore from the game folder
                RestoreOriginalFile(fullFilePath);
                // Recomputed because the restored copy, or the new empty file, is what the patches
                // must start from.
                checksum = FileHelper.GetChecksum(fullFilePath);
            }

            if (history == null)
            {
                //get the changelog for this patch
                history = PatchRequestHistory.DownloadFor(fullFilePath);
            }

            // A null result means no patches are required for this checksum; the final check below
            // still has to pass.
            var requests = history.GetAllPatchesRequiredFor(checksum);
            if (requests != null)
            {
                Logger.Info(string.Format("Patches required for {0}: {1}", fullFilePath, string.Join(", ", requests)));
                // file needs to be changed
                ApplyPatches(fullFilePath, requests);
            }

            // Also verified when no patches were applied, so in that case the restore alone must
            // already yield the expected checksum.
            checksum = FileHelper.GetChecksum(fullFilePath);
            if (checksum != expectedChecksum)
            {
                throw new Exception(String.Format("Checksum not correct after update for {0}. Expected checksum: {1}, actual: {2}", fullFilePath, expectedChecksum, checksum));
            }
            return true;
        }

        /// <summary>
        /// Looks for a file of the same name directly in the game folder, whatever subfolder the
        /// target is in: for GameFolder\dnw\x.dll the source is GameFolder\x.dll. The target's
        /// folder is created first so that the copy or the empty file can be written.
        /// </summary>
        private static bool RestoreOriginalFile(string fullFilePath)
        {
            Logger.Debug("Restoring original file: " + fullFilePath);

            string fileName = Path.GetFileName(fullFilePath);
            string source = Path.Combine(LauncherSettings.Settings.GameFolder, fileName);
            string targetDir = Path.GetDirectoryName(fullFilePath);

            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            if (File.Exists(source))
            {
                // A file directly in the game folder is its own original and is kept as it is.
                if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(fullFilePath), StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Debug(string.Format("Copy from {0} to {1}", source, fullFilePath));
                    File.Delete(fullFilePath);
                    File.Copy(source, fullFilePath);
                }
                // Normal clears attributes such as read-only, so the file can be patched
                // afterwards.
                File.SetAttributes(fullFilePath, FileAttributes.Normal);
            }
            else
            {
                //x.dll needs to be created via overlay
                Logger.Debug("Create empty file " + fullFilePath);
                // Creates a zero-byte file; Close releases the handle that File.Create returns.
                File.Create(fullFilePath).Close();
            }
            return true;
        }

        /// <summary>
        /// Hands all of this file's requests to the shared manager in one call.
        /// </summary>
        private static bool ApplyPatches(string fullFilePath, List<PatchRequest> patches)
        {
            if (patchArchiveManager == null)
            {
                patchArchiveManager = new PatchArchiveManager();
            }
            Logger.Info(string.Format("Applying {0} patches for: {1}", patches.Count, fullFilePath));
            patchArchiveManager.ApplyPatches(patches);
            return true;
        }

        /// <summary>
        /// Counts list entries only; the version row is never stored, so it is not counted.
        /// </summary>
        internal int GetNumberOfFiles()
        {
            return patcherFileEntries.Count;
        }
    }
}
