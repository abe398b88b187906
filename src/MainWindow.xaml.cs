/*
 * Drives the launcher window. It brings the launcher itself up to date, then patches the game
 * files, and enables the play button only when patching succeeds. Two background workers run side
 * by side. The game updater blocks on a shared reset event until the launcher-update completion
 * handler signals it. The game updater then takes one of two paths: a native patch routine that
 * reports through callbacks, or the managed GameUpdater, which reports through ProgressChanged.
 * Static label references and status strings let static helpers called from other classes write to
 * the UI through the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using Ionic.Zip;

namespace TaltaRel
{
    public partial class MainWindow : Window
    {
        public static int currentPatchLevel;
        GameUpdater updater;
        LauncherUpdater launcherUpdater;
        public static FileHelper fileHelper;
        public static string DownloadSpeedString;
        /// <summary>
        /// Extraction folders registered by PatchArchiveManager.ExtractZip, deleted by ClearTmpDirs
        /// when patching completes or the window is exited.
        /// </summary>
        public static List<string> TmpDirs = new List<string>();
        /// <summary>
        /// Read once when the type initializes, so changing LauncherSettings.Settings.ProxyAuth
        /// later only takes effect on the next start.
        /// </summary>
        public static bool ProxyAuth = LauncherSettings.Settings.ProxyAuth;
        /// <summary>
        /// Starts unsignalled; Updater_DoWork waits on it until LauncherUpdater_RunWorkerCompleted
        /// sets it, so game patching never starts before the launcher update has finished.
        /// </summary>
        public static ManualResetEvent manualReset = new ManualResetEvent(false);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CalculateProgressCallback(string filename, double percentage);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void DownloadProgressCallback(string filename, double percentage, double bytespersecond);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void ExceptionCallback(string text);
        /// <summary>
        /// Native patch entry point. The StdCall delegates marshal as function pointers for
        /// progress and error reporting; proxy address and "user:password" credentials are
        /// optional.
        /// </summary>
        [DllImport("IXNELIOLauncher.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void patch(bool verifyCRC, [MarshalAs(UnmanagedType.FunctionPtr)] CalculateProgressCallback calculatecallback, DownloadProgressCallback downloadcallback, ExceptionCallback exceptioncallbackpointer, string proxyurl = null, string proxyauth = null);

        /// <summary>
        /// Static copies of the window's labels so the static progress helpers can reach them; they
        /// are assigned at the end of the constructor.
        /// </summary>
        private static Label UpdateInfoLabel;
        private static Label DownloadSpeedLabel;
        private bool settingsWereOpened = false;
        private static string DetailInfo = "";
        private static string CurrentSpeed = "";
        /// <summary>
        /// Last non-zero phase passed to SetDownloadSpeedLabelContent; only phase 3 appends file
        /// progress and speed to the label.
        /// </summary>
        private static byte CurrentType = 0;
        private static string CurrentFile = "";
        private static string[] downloadSpeedUnits = { "b/s", "kb/s", "mb/s", "gb/s" };
        private static string[] fileSizeUnits = { "Byte", "KB", "MB", "GB" };
        /// <summary>
        /// Total file count of the managed update path, taken from GameUpdater.GetNumberOfFiles.
        /// </summary>
        private static int maximum;

        public MainWindow()
        {
            InitializeComponent();
            // Stays disabled until Updater_RunWorkerCompleted sees every file okay;
            // Content_Rendered also uses this flag to start the update only while nothing has
            // enabled it.
            playButton.IsEnabled = false;
            launcherVersionLabel.Content = " Version " + GameUpdater.LAUNCHER_VERSION;
            // If the patcher folder cannot be created or the old log deleted, the launcher starts
            // itself again with the "runas" verb, which requests elevation, and shuts this
            // instance down.
            try
            {
                if (!Directory.Exists("ixnelio\\patcher\\")) Directory.CreateDirectory("ixnelio\\patcher\\");
                if (File.Exists("ixnelio\\patcher\\patcher.log")) File.Delete("ixnelio\\patcher\\patcher.log");
            }
            catch
            {
                string sExeName = Process.GetCurrentProcess().MainModule.FileName;
                ProcessStartInfo procInfo = new ProcessStartInfo(sExeName);
                procInfo.Verb = "runas";
                Process.Start(procInfo);
                Application.Current.Shutdown();
                return;
            }
            Logger.SetLogLevel(LauncherSettings.Settings.LogLevel);
            UpdateInfoLabel = updateInfoLabel;
            DownloadSpeedLabel = downloadSpeedLabel;
            FileHelper.initialize();
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            LaunchGame();
        }

        private static void LaunchGame()
        {
            FileHelper.RunProgram(LauncherSettings.Settings.GameExe, true);
            // The launcher process ends as soon as the game has been started.
            Environment.Exit(0);
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            // Deletes the extraction folders before the process ends, since exiting skips any
            // later cleanup.
            ClearTmpDirs();
            Environment.Exit(0);
        }

        private void OptionsButton_Click(object sender, RoutedEventArgs e)
        {
            // Opening settings also marks settingsWereOpened, which suppresses the automatic game
            // start for this session.
            LoadSettings();
            MainCanvas.Visibility = Visibility.Hidden;
            SettingsCanvas.Visibility = Visibility.Visible;
        }

        private void BackButton_Blick(object sender, RoutedEventArgs e)
        {
            SaveSettings();
            MainCanvas.Visibility = Visibility.Visible;
            SettingsCanvas.Visibility = Visibility.Hidden;
        }

        private void Content_Rendered(object sender, EventArgs e)
        {
            if (!playButton.IsEnabled)
            {
                try
                {
                    updateInfoLabel.Content = "Aktualisiere Launcher.";
                    launcherUpdater = new LauncherUpdater();
                    launcherUpdater.DoWork += LauncherUpdater_DoWork;
                    launcherUpdater.RunWorkerCompleted += LauncherUpdater_RunWorkerCompleted;
                    launcherUpdater.RunWorkerAsync();

                    // Reset before the game updater is created, so a signal from an earlier run
                    // cannot let it skip waiting for the launcher update.
                    manualReset.Reset();
                    updater = new GameUpdater { WorkerReportsProgress = true };
                    updater.ProgressChanged += Updater_ProgressChanged;
                    updater.DoWork += Updater_DoWork;
                    updater.RunWorkerCompleted += Updater_RunWorkerCompleted;
                    updater.RunWorkerAsync();
                }
                catch (WebException ex)
                {
                    Logger.Error(ex.ToString());
                    var response = ex.Response as HttpWebResponse;
                    var statuscode = response?.StatusCode;
                    // A 407 response from the proxy turns on ProxyAuth and saves it; the static
                    // ProxyAuth copy keeps its old value, hence the restart message.
                    if (statuscode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        updateInfoLabel.Content = "Proxy Authentifikation entdeckt, Neustart benötigt.";
                        LauncherSettings.Settings.ProxyAuth = true;
                        SaveSettings();
                    }
                    else
                    {
                        MessageBox.Show("IXNELIO Server nicht erreichbar!\nMöglicherweise ist der Server im Wartungsmodus, wird gerade Aktualisiert oder du hast keine Internetverbindung.\n\nProbiere es später erneut oder sollte das Problem weiter bestehen, melde das Problem im Forum: www.game-community.example/forum");
                        updateInfoLabel.Content = "Fehler: IXNELIO Server nicht erreichbar.";
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                    MessageBox.Show("Cannot update your files due to some unexpected error.\n\nDetailed message: \n\n" + ex);
                }
            }
        }

        private void LauncherUpdater_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A WebException from the launcher update ends the process through the error dialog.
            if (e.Error != null && e.Error is System.Net.WebException)
            {
                ReportPatchErrorToUserAndTerminate(e);
            }

            // Any other error is treated as the sign that the launcher replaced itself; the new
            // launcher executable is started and this process exits.
            if (e.Error != null)
            {
                MessageBox.Show("Der TaltaRel wurde aktualisiert und muss neu gestartet werden.");
                FileHelper.RunProgram(LauncherUpdater.LAUNCHER_EXE, false);
                Environment.Exit(0);
            }

            // Only reached without an error; this releases Updater_DoWork.
            manualReset.Set();
        }

        public void Updater_DoWork(object sender, DoWorkEventArgs e)
        {
            // Native errors arrive as text and are rethrown as an exception carrying that text.
            ExceptionCallback exceptioncallback = (string text) => { throw new Exception(text); };
            CalculateProgressCallback calculatecallback = (string filename, double percentage) => {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Both callbacks run on the native worker thread and marshal to the UI thread;
                    // the filled bar width is the full width scaled by the percentage, e.g. 25 %
                    // of a 400 wide bar gives 100.
                    progessBarFilled.Width = progressBar.Width * (percentage / 100.0);
                    string label = string.Format("Berechne Änderungen für {0} ({1:0.00} %)", filename, percentage);
                    DownloadSpeedLabel.Content = label;
                });
            };

            DownloadProgressCallback downloadcallback = (string filename, double percentage, double bytespersecond) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    progessBarFilled.Width = progressBar.Width * (percentage / 100.0);
                    // Above 1 MiB/s the speed is shown in MiB/s, otherwise in KiB/s: 2,097,152 B/s
                    // gives "2.00 MiB/s" and 512,000 B/s gives "500.00 KiB/s".
                    string label = bytespersecond > 1048576
                                    ? string.Format("{0}: {1:0.00} MiB/s ({2:0.00} %)", filename, (bytespersecond) / 1024 / 1024, percentage)
                                    : string.Format("{0}: {1:0.00} KiB/s ({2:0.00} %)", filename, (bytespersecond) / 1024, percentage);
                    DownloadSpeedLabel.Content = label;
                });
            };
            // Blocks this background thread until the launcher update has completed without error.
            manualReset.WaitOne();
            SetDownloadSpeedLabelVisibility();
            Application.Current.Dispatcher.Invoke(
                () =>
                {
                    UpdateInfoLabel.Content = "Clientupdate";
                });
            if (LauncherSettings.Settings.NewPatchAlgorithm)
            {
                string proxyurl = null, proxyauth = null;
                if (ProxyAuth)
                {
                    // Asks the system proxy which address it would use for the game site; the site
                    // itself comes back when no proxy is used. With ProxyAuth set, the default
                    // credentials are passed on as "user:password" when either part is non-empty.
                    Uri site = new Uri("http://www.game-community.example");
                    // GetProxy returns the site address itself when no proxy applies, so a
                    // different address means a proxy is in use.
                    string proxyAddress = WebRequest.DefaultWebProxy.GetProxy(site).AbsoluteUri;
                    if(proxyAddress != site.AbsoluteUri)
                    {
                        proxyurl = proxyAddress;
                        NetworkCredential credentials = CredentialCache.DefaultNetworkCredentials;
                        if (credentials.UserName != "" || credentials.Password != "") proxyauth = credentials.UserName+":"+credentials.Password;
                    }
                }
                patch(false, calculatecallback, downloadcallback, exceptioncallback, proxyurl, proxyauth);
                // On this path the result is always true; errors surface through the exception
                // callback.
                e.Result = true;
            }
            else
            {
                // The file list is read first; it provides the file count and, through
                // UpdatePatchLevelLabel, the patch level shown before the files are updated.
                updater.DownloadAndReadFileList();
                maximum = updater.GetNumberOfFiles();
                UpdatePatchLevelLabel();
                updater.UpdateGame();
                e.Result = updater.allFilesOkay;
            }
        }

        public void LauncherUpdater_DoWork(object sender, DoWorkEventArgs e)
        {
            launcherUpdater.UpdateLauncher();
        }

        public void Updater_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The worker's UserState must be a Tuple of total file count and file name;
            // ProgressPercentage carries the current file index, not a percentage.
            Tuple<int, string> tuple = (Tuple<int, string>)e.UserState;
            int numberOfFiles = tuple.Item1;
            string file = tuple.Item2;
            UpdateProgress(file, e.ProgressPercentage, numberOfFiles);
        }

        private void ReportPatchErrorToUserAndTerminate(RunWorkerCompletedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("Es ist ein Fehler während des Patchvorgangs aufgetreten. Das kann, muss aber nicht damit zusammenhängen " +
                                                      "dass der Computer keine Verbindung zum IXNELIO Server aufbauen kann.\n\n" +
                                                      "Soll eine detailliertere Fehlermeldung angezeigt werden, die dem IXNELIO Staff als Screenshot dabei helfen könnte das Problem " +
                                                      "zu beheben?",
                                                      "Fehler während des Patchvorgangs",
                                                      MessageBoxButton.YesNo,
                                                      MessageBoxImage.Error,
                                                      MessageBoxResult.No);
            if (result == MessageBoxResult.Yes)
            {
                MessageBox.Show(e.Error.ToString(),
                                          "Fehlerdetails",
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Information);
            }
            // Exits with code 1 whichever button was chosen, so callers never continue after this.
            Environment.Exit(1);
        }

        public void Updater_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An error ends the process here, so the cast of e.Result below is only reached after
            // a successful run.
            if (e.Error != null)
            {
                ReportPatchErrorToUserAndTerminate(e);
            }

            bool allFilesOkay = (bool)e.Result;
            if (allFilesOkay)
            {
                playButton.IsEnabled = true;
            }
            ClearTmpDirs();
            DownloadSpeedLabel.Visibility = Visibility.Hidden;
            updateInfoLabel.Content = "Aktualisierung abgeschlossen. Spiel kann gestartet werden. ";
            Logger.Info("Patching complete. Ready to launch game.");

            // Auto-start is skipped if the settings page was opened during this session.
            if (LauncherSettings.Settings.AutoStartGame && !settingsWereOpened)
            {
                LaunchGame();
            }
        }

        public void UpdateProgress(string file, int index, int maximum)
        {
            // The index is zero-based: index 4 of 10 fills the bar to half its width and shows
            // "5/10".
            progessBarFilled.Width = progressBar.Width * (index+1) / maximum;
            updateInfoLabel.Content = string.Format("Datei {0} - Fortschritt: {1}/{2}", file, index+1, maximum);
        }

        internal void ClearTmpDirs()
        {
            // Only a missing folder is caught and logged; any other deletion error leaves the
            // loop.
            if (TmpDirs.Count > 0)
            {
                foreach (string tmpDir in TmpDirs)
                {
                    try
                    {
                        Directory.Delete(tmpDir, true);
                    }
                    catch (DirectoryNotFoundException e)
                    {
                        Logger.Error(e.ToString());
                    }
                }
            }
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                DragMove();
            }
        }

        private void LoadSettings()
        {
            settingsWereOpened = true;
            autoStartGameCheckBox.IsChecked = LauncherSettings.Settings.AutoStartGame;
        }

        private void SaveSettings()
        {
            LauncherSettings.Settings.AutoStartGame = (bool) autoStartGameCheckBox.IsChecked;
            LauncherSettings.SaveSettings();
        }

        private void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.game-community.example");
        }

        private void TestServerCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Unchecks itself at once, so this option can never stay selected; the build-server
            // box below does the same.
            testServerCheckBox.IsChecked = false;
        }

        private void BuildServerCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            buildServerCheckBox.IsChecked = false;
        }

        private void UpdatePatchLevelLabel()
        {
            // Zero means PatchArchiveManager has not set the level; in that case it is read from
            // the second semicolon field of the file list's first line, and it stays 0 if that
            // field does not parse.
            if (currentPatchLevel == 0)
            {
                using (StreamReader reader = new StreamReader(LauncherSettings.Settings.FilesList))
                {
                    string[] lineParts = reader.ReadLine().Split(';');
                    int.TryParse(lineParts[1], out currentPatchLevel);
                }
            }

            // Called from the background worker, so the label is set through the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                patchLevelLabel.Content = string.Format("IXNELIO Patch Version {0}", currentPatchLevel);
            });
        }

        public static void SetDownloadSpeedLabelContent(byte type, double bytesPerSecond)
        {
            // Phase 0 updates only the speed text and leaves the current phase unchanged; phases 1
            // to 4 pick the status text.
            if (type != 0) CurrentType = type;
            switch (type)
            {
                case 0:
                    int order = 0;
                    // Divides by 1024 while the value is strictly above 1024: 1,572,864 b/s
                    // becomes 1536 (order 1), then 1.5 (order 2), giving "(1.50 mb/s)"; exactly
                    // 1024 stays "(1024 b/s)".
                    while (bytesPerSecond > 1024)
                    {
                        order++;
                        bytesPerSecond = bytesPerSecond / 1024;
                    }
                    // Values shown in kb/s or b/s have no decimals; mb/s and above get two
                    // decimals.
                    string format = order >= 2 ? "{0:0.00}" : "{0:0}";
                    CurrentSpeed = string.Format("(" + format + " {1})", bytesPerSecond, downloadSpeedUnits[order]);
                    break;
                case 1:
                    DetailInfo = "Prüfe ...";
                    break;
                case 2:
                    DetailInfo = "Kopiere Basis ...";
                    break;
                case 3:
                    DetailInfo = "Download: ";
                    break;
                case 4:
                    DetailInfo = "Patche ...";
                    break;
                default:
                    // Unknown phase values return without refreshing the label.
                    return;
            }
            string Msg = DetailInfo;
            if (CurrentType == 3) Msg += CurrentFile + " " + CurrentSpeed;
            Application.Current.Dispatcher.Invoke(()=> {
                DownloadSpeedLabel.Content = Msg;
            });
        }

        /// <summary>
        /// Stores the file progress text that the download phase appends in
        /// SetDownloadSpeedLabelContent.
        /// </summary>
        public static void SetCurrentFileProgress(string file, double bytesReceived, double totalBytesToReceive)
        {
            // Received and total bytes are scaled separately, so they can end up in different
            // units: 500 of 3,145,728 bytes gives "500Byte/3.00MB".
            int receivedOrder = 0;
            int totalOrder = 0;
            while (bytesReceived > 1024)
            {
                receivedOrder++;
                bytesReceived = bytesReceived / 1024;
            }
            while (totalBytesToReceive > 1024)
            {
                totalOrder++;
                totalBytesToReceive = totalBytesToReceive / 1024;
            }
            string receivedFormat = receivedOrder >= 2 ? "{0:0.00}" : "{0:0}";
            string totalFormat = totalOrder >= 2 ? "{0:0.00}" : "{0:0}";
            string received = string.Format(receivedFormat + "{1}", bytesReceived, fileSizeUnits[receivedOrder]);
            string total = string.Format(totalFormat + "{1}", totalBytesToReceive, fileSizeUnits[totalOrder]);
            CurrentFile = string.Format("{0} - " + received + "/" + total, file);
        }

        public static void SetDownloadSpeedLabelVisibility()
        {
            Application.Current.Dispatcher.Invoke(() => {
                DownloadSpeedLabel.Visibility = Visibility.Visible;
            });
        }
    }
}
