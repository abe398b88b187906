/*
 * Downloads files over one shared WebClient while blocking the caller, computes MD5 checksums of
 * local files, and starts external programs. initialize must run once before the first download,
 * because it attaches the progress and completion handlers and, when MainWindow.ProxyAuth is set,
 * the default proxy with the default credentials. DownloadFile starts an asynchronous download and
 * waits on manualReset. DownloadFileCompleted stores any error in lastError and releases that
 * wait, and DownloadFile then rethrows the error on the calling thread. The static fields serve
 * one download at a time.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.IO;
using System.Diagnostics;

namespace TaltaRel
{
    public class FileHelper
    {
        #region Downloading
        /// <summary>
        /// Reused for every download, so the handlers attached in initialize fire for each one.
        /// </summary>
        public static WebClient webClient = new WebClient();
        /// <summary>
        /// Starts unsignalled, is Reset before each download and is Set by DownloadFileCompleted;
        /// this is what makes DownloadFile blocking.
        /// </summary>
        public static ManualResetEvent manualReset = new ManualResetEvent(false);
        /// <summary>
        /// Holds default(DateTime) as a marker meaning no progress has been seen yet; the first
        /// progress event replaces it with the current time.
        /// </summary>
        private static DateTime startedAt;
        /// <summary>
        /// Carries the download error from the completion handler to the thread waiting in
        /// DownloadFile.
        /// </summary>
        private static Exception lastError = null;
        /// <summary>
        /// File name without extension, shown with the progress; for example, "files" for a path
        /// ending in files.list.
        /// </summary>
        private static string currentFile;

        public static void initialize()
        {
            if (MainWindow.ProxyAuth)
            {
                IWebProxy proxy = WebRequest.DefaultWebProxy;
                proxy.Credentials = CredentialCache.DefaultCredentials;
                webClient.Proxy = proxy;
            }
            webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressChanged);
            webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadFileCompleted);
        }

        /// <summary>
        /// Returns the MD5 hash as lowercase hex without dashes. BitConverter gives "0A-FF" for the
        /// bytes 0x0A and 0xFF, which becomes "0aff", the form compared against the checksums in
        /// the lists. A missing file throws from File.OpenRead.
        /// </summary>
        public static string GetChecksum(string fullFilePath)
        {
            using (var hashProvider = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(fullFilePath))
                {
                    byte[] hashBytes = hashProvider.ComputeHash(stream);
                    return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, so expectedChecksum must already be
        /// lowercase hex; a mismatch throws with both values.
        /// </summary>
        public static void CompareChecksum(string localPath, string expectedChecksum)
        {
            var actualChecksum = GetChecksum(localPath);
            if (actualChecksum != expectedChecksum)
            {
                throw new Exception("Checksum of downloaded " + localPath + "  does not match. Expected: " + expectedChecksum + ", actual: " + actualChecksum);
            }
        }

        public static void DownloadFile(string remoteUrl, string localPath)
        {
            MainWindow.SetDownloadSpeedLabelContent(3, 0);

            // Resets the start time to the marker so speed is measured from this download's first
            // progress event, not from when the call began.
            startedAt = new DateTime();
            currentFile = Path.GetFileNameWithoutExtension(localPath);

            MainWindow.SetDownloadSpeedLabelVisibility();

            // Cleared before starting so an error from an earlier download cannot be rethrown for
            // this one.
            lastError = null;
            // Must be reset before the download starts; otherwise a Set left from the previous
            // completion would let WaitOne return at once.
            manualReset.Reset();
            webClient.DownloadFileAsync(new Uri(remoteUrl), localPath);
            manualReset.WaitOne();

            //
            // exception could not be thrown in DownloadFileCompleted, because
            // that would result in an unhandled exception and the application
            // would end. We want to give the user a chance to click "retry"
            // in case the download did not work for all random reasons
            //
            if (lastError != null)
            {
                throw lastError;
            }
        }

        private static void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double bytesReceivedPerSecond = 0;

            if (startedAt == new DateTime())
            {
                startedAt = DateTime.Now;
            }

            TimeSpan downloadDuration = DateTime.Now - startedAt;

            // Average speed since the first progress event: 5,000,000 bytes after 10 seconds gives
            // 500,000 bytes per second. On the first event the duration is zero, so the speed
            // stays 0 instead of dividing by zero.
            if (downloadDuration.TotalSeconds > 0)
            {
                bytesReceivedPerSecond = e.BytesReceived / downloadDuration.TotalSeconds;
            }

            MainWindow.SetCurrentFileProgress(currentFile, e.BytesReceived, e.TotalBytesToReceive);
            MainWindow.SetDownloadSpeedLabelContent(0, bytesReceivedPerSecond);
        }

        private static void DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                lastError = e.Error;
            }
            // The wait is released whether or not the download failed.
            manualReset.Set();
        }

        public static void RunProgram(string exePath, bool GameDir)
        {
            // Starts the program with no arguments and a visible window, and returns without
            // waiting.
            RunProgram(exePath, "", false, false, GameDir);
        }

        /// <summary>
        /// Starts exePath directly, without the shell. With waitForExit it blocks until the program
        /// ends and throws on a nonzero exit code, including both outputs in the message; without
        /// it the running Process is returned at once.
        /// </summary>
        public static Process RunProgram(string exePath, string args, bool noWindow, bool waitForExit, bool GameDir)
        {
            Logger.Debug("Run program: " + exePath + " " + args);

            Process process = new Process();
            process.StartInfo.FileName = exePath;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = noWindow;
            // Only a program that is waited for has its output read, so only its output is redirected.
            process.StartInfo.RedirectStandardOutput = waitForExit;
            process.StartInfo.RedirectStandardError = waitForExit;
            // Start launcher in folder dnw (with dnw.exe)
            if (GameDir)
                process.StartInfo.WorkingDirectory = "./dnw/";
            process.Start();

            if (waitForExit)
            {
                // Standard output is read asynchronously while standard error is read on this
                // thread, so neither pipe can fill up and stall the child while the other is being
                // drained.
                var stdOutTask = process.StandardOutput.ReadToEndAsync();
                string stdErr = process.StandardError.ReadToEnd();
                string stdOut = stdOutTask.Result;
                process.WaitForExit();
                // Only a nonzero exit code counts as failure; output written to standard error
                // alone does not throw.
                if (process.ExitCode != 0)
                {
                    throw new Exception(String.Format("{0} aborted with error code {1}\n\nOutput\n: {2}\nError output:\n{3}", exePath, process.ExitCode, stdOut, stdErr));
                }
            }
            return process;
        }
            #endregion Downloading
    }
}
