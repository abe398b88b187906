/*
 * Gets the patch archives listed on the server, makes sure each needed archive is present locally
 * with the listed checksum, extracts it to a temporary folder, and applies the delta patches
 * inside it to game files. The constructor downloads and parses the archive list and sets the
 * launcher's current patch level. ApplyPatches then handles requests in the order given. The zip
 * path and the extraction folder are cached on each PatchArchive, so an archive used by several
 * requests is fetched and extracted only once per manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;

namespace TaltaRel
{
    class PatchArchiveManager
    {
        private Dictionary<int, PatchArchive> patchArchives;

        internal PatchArchiveManager()
        {
            var remoteArchiveList = LauncherSettings.Settings.RemoteArchivesList;
            var archiveList = LauncherSettings.Settings.ArchivesList;
            Logger.Info("Downloading patch list: " + remoteArchiveList);
            FileHelper.DownloadFile(remoteArchiveList, archiveList);
            patchArchives = new Dictionary<int, PatchArchive>();

            Logger.Debug("Patches found in patch list:");
            // Each line is "number;checksum;file name"; a repeated archive number makes
            // Dictionary.Add throw.
            foreach(string line in File.ReadAllLines(archiveList))
            {
                string[] split = line.Split(';');
                int archiveNumber = Convert.ToInt32(split[0]);
                string archiveChecksum = split[1];
                string archiveFile = split[2];
                Logger.Debug("- Patch " + archiveNumber + ": " + archiveFile);
                patchArchives.Add(archiveNumber, new PatchArchive(archiveNumber, archiveChecksum, archiveFile));
            }

            // The highest archive number becomes the patch level shown in the window; an empty
            // list makes Max throw.
            MainWindow.currentPatchLevel = patchArchives.Keys.Max();
            Logger.Info("Number of patches found in patch list: " + patchArchives.Count);
        }

        internal void ApplyPatches(List<PatchRequest> patches)
        {
            foreach(PatchRequest patch in patches)
            {
                DownloadAndExtractPatchArchive(patch.ArchiveNumber);
                // Phase 4 switches the status label to the patching text after the download and
                // extraction phases.
                MainWindow.SetDownloadSpeedLabelContent(4, 0);
                ApplyPatch(patch);
            }
        }

        private void ApplyPatch(PatchRequest patch)
        {
            PatchArchive patchArchive = patchArchives[patch.ArchiveNumber];
            // The delta file inside the extracted archive is named after the target file plus
            // ".patch", e.g. "data\a.pak" uses "<folder>\a.pak.patch" and writes
            // "data\a.pak.temp".
            string localPatchPath = patchArchive.LocalFolder + "\\" + Path.GetFileName(patch.FilePath) + ".patch";
            string outputPath = patch.FilePath + ".temp";
            
            Logger.Debug("Applying patch " + patch.ArchiveNumber + " for file " + patch.FilePath + " - patch file:" + localPatchPath);
            // xdelta arguments: -d decodes, -f allows overwriting the output, -s names the current
            // file as the source.
            string reverseDeltaParameters = "-d -f -s " + "\"" + patch.FilePath + "\" " + "\"" + localPatchPath + "\" " + "\"" + outputPath + "\"";
            FileHelper.RunProgram(LauncherSettings.Settings.XDeltaExe, reverseDeltaParameters, true, true, false);
            // The original is replaced only after the patch program has run; the temp file is then
            // moved into its place.
            File.Delete(patch.FilePath);
            Logger.Debug("Rename " + outputPath + " to " + patch.FilePath);
            File.Move(outputPath, patch.FilePath);
        }

        private void DownloadAndExtractPatchArchive(int patchNumber)
        {
            PatchArchive archive = patchArchives[patchNumber];
            string archiveFilename = "Patch" + archive.ArchiveNumber + ".zip";
            string archivesFolder = LauncherSettings.Settings.ArchivesFolder;
            if (!Directory.Exists(archivesFolder)) Directory.CreateDirectory(archivesFolder);

            string localArchivePath = archivesFolder + "\\" + archiveFilename;
            string remoteArchiveUrl = LauncherSettings.Settings.RemoteArchivesFolder + "/" + archiveFilename;

            if (archive.LocalZipFile == null)
            {
                // Downloads when the file is missing or its checksum differs from the list, then
                // checks the new file against the listed checksum.
                if (!File.Exists(localArchivePath) || (FileHelper.GetChecksum(localArchivePath) != archive.Checksum))
                {
                    Logger.Debug("File does not exist or does not have correct checksum: " + localArchivePath);
                    FileHelper.DownloadFile(remoteArchiveUrl, localArchivePath);
                    FileHelper.CompareChecksum(localArchivePath, archive.Checksum);
                }
                else
                {
                    Logger.Debug("File already exists and correct: " + localArchivePath);
                }
                archive.LocalZipFile = localArchivePath;
            }

            if (archive.LocalFolder == null)
            {
                archive.LocalFolder = ExtractZip(localArchivePath, patchNumber);
            }

            Logger.Debug("Local folder for " + archive.LocalZipFile + ": " + archive.LocalFolder);
        }

        private string ExtractZip(string zipFilePath, int patchNumber)
        {
            // One fixed folder per patch number in the system temp path; leftovers from an earlier
            // run are deleted first so no stale files mix with this archive.
            string targetDir = Path.Combine(Path.GetTempPath(), "ixnelio_patch_" + patchNumber + "_tmp");
            if (Directory.Exists(targetDir)) Directory.Delete(targetDir, true);
            Directory.CreateDirectory(targetDir);
            // Registered before extraction so ClearTmpDirs also removes a folder whose extraction
            // failed.
            MainWindow.TmpDirs.Add(targetDir);

            ZipFile localZip = new ZipFile(zipFilePath);
            // The trailing separator keeps a sibling folder such as "ixnelio_patch_1_tmpX" from
            // passing the prefix test.
            string basePath = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (localZip)
            {
                // Every entry is checked before any are extracted, so one entry that resolves
                // outside the folder stops the whole archive.
                foreach (ZipEntry entry in localZip)
                {
                    string entryPath = Path.GetFullPath(Path.Combine(targetDir, entry.FileName));
                    if (!entryPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Zip entry outside of target folder: " + entry.FileName);
                    }
                }
                localZip.ExtractAll(targetDir);
            }
            return targetDir;
        }
    }
}
