/*
 * Holds the server's checksum history for one game file and tells which patch requests move that
 * file from a given checksum to the newest state. The history is downloaded as the file's name
 * plus ".prh". Each line becomes a PatchRequest for that file, keeping file order, which is the
 * order patches must be applied in.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TaltaRel
{
    class PatchRequestHistory
    {
        private const string EXTENSION = ".prh";
        private readonly string filePath;
        private List<PatchRequest> patchRequests = new List<PatchRequest>();

        private PatchRequestHistory(string fullFilePath, string localHistoryFilePath)
        {
            filePath = fullFilePath;
            // Each line is "archive number;checksum"; every request carries the full path of the
            // file being patched.
            foreach(string line in File.ReadAllLines(localHistoryFilePath))
            {
                string[] split = line.Split(';');
                int archiveNumber = Convert.ToInt32(split[0]);
                string checksum = split[1];
                patchRequests.Add(new PatchRequest(filePath, archiveNumber, checksum));
            }
        }

        internal static PatchRequestHistory DownloadFor(string fullFilePath)
        {
            string localFilePath = DownloadHistoryFile(fullFilePath);
            return new PatchRequestHistory(fullFilePath, localFilePath);
        }

        internal bool ContainsChecksum(string checksum)
        {
            foreach(PatchRequest patchRequest in patchRequests)
            {
                if (patchRequest.Checksum == checksum)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the requests after the last line whose checksum matches. With checksums A, B, C
        /// in order, A yields the requests on the B and C lines, and C yields null.
        /// </summary>
        internal List<PatchRequest> GetAllPatchesRequiredFor(string checksum)
        {
            List<PatchRequest> requiredPatches = null;
            for(int i = 0; i < patchRequests.Count; i++)
            {
                if (patchRequests[i].Checksum == checksum)
                {
                    requiredPatches = patchRequests.GetRange(i + 1, patchRequests.Count - i - 1);
                }
            }

            // Null covers both an unknown checksum and a file already at the newest entry.
            if (requiredPatches == null || requiredPatches.Count == 0)
            {
                return null;
            }
            else return requiredPatches;
        }

        private static string DownloadHistoryFile(string fullFilePath)
        {
            string localFileName = Path.GetFileName(fullFilePath);
            string remoteFileName = localFileName + EXTENSION;
            string remoteHistoryFile = LauncherSettings.Settings.RemoteHistoryFolder + "/" + remoteFileName;

            string localFolder = LauncherSettings.Settings.HistoryFolder;
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(localFolder);
            string localHistoryFile = localFolder + "\\" + remoteFileName;

            try
            {
                FileHelper.DownloadFile(remoteHistoryFile, localHistoryFile);
            }
            catch (System.Net.WebException ex)
            {
                // The wrapped message names the file and the remote address so the error dialog
                // shows which history failed.
                throw new Exception("Error downloading history file for: " + fullFilePath + " from " + remoteHistoryFile + "\n\nSee details:\n\n" + ex);
            }

            return localHistoryFile;
        }
    }
}
