/*
 * Shows an upgrade prompt that starts downloading the installer once the window first renders,
 * then lets the user launch it, retry or dismiss. DownloadAsync and the install click handler
 * share the installer path and three flags. The flags keep one download at a time and stop control
 * updates once closing has begun. OnClosing cancels the shared token so a pending download ends.
 * OnClosed then deletes any downloaded installer unless the installer process is still running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using torviria.Util;

namespace torviria
{
    // Lightweight prompt for published torviria upgrades.
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _update;
        /// <summary>
        /// One token source serves the window's whole lifetime: it is cancelled in OnClosing and
        /// disposed in OnClosed.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Null until a download completes, and set back to null after the installer exits, so the
        /// next click downloads again.
        /// </summary>
        private string _installerPath;
        private bool _downloadActive;
        private bool _installerRunning;
        /// <summary>
        /// Set when closing starts and checked after each await, so no control is updated once the
        /// window is closing.
        /// </summary>
        private bool _closing;

        internal UpdateWindow(UpdateInfo update)
        {
            _update = update ?? throw new ArgumentNullException(nameof(update));
            InitializeComponent();

            VersionText.Text = "torviria " + update.Version.ToString(3) + " is ready";
            NotesText.Text = string.IsNullOrWhiteSpace(update.Notes)
                ? "A new version of torviria is available."
                : update.Notes;

            // Starting on ContentRendered rather than in the constructor lets the window appear
            // before the download begins.
            ContentRendered += async delegate
            {
                await DownloadAsync().ConfigureAwait(true);
            };
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            _closing = true;
            // Cancelling here ends an awaiting download with OperationCanceledException, which the
            // catch filtered on _closing swallows.
            _cancellation.Cancel();
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            if (!_installerRunning)
            {
                UpdateCheck.DeleteDownloadedInstaller(_installerPath);
            }
            _cancellation.Dispose();
            base.OnClosed(e);
        }

        private async Task DownloadAsync()
        {
            // Stops re-entry, for example a second click while a download or the installer is
            // still active.
            if (_downloadActive || _installerRunning || _closing)
            {
                return;
            }

            _downloadActive = true;
            InstallButton.IsEnabled = false;
            InstallButton.Content = "Downloading...";
            DownloadStatusText.Text = "Downloading the verified installer...";
            DownloadProgress.IsIndeterminate = false;
            DownloadProgress.Value = 0d;
            var progress = new Progress<int>(value =>
            {
                // A negative report switches the bar to indeterminate; any value of zero or above
                // becomes the bar position.
                DownloadProgress.IsIndeterminate = value < 0;
                if (value >= 0)
                {
                    DownloadProgress.Value = value;
                }
            });

            try
            {
                _installerPath = await UpdateCheck
                    .DownloadInstallerAsync(_update, progress, _cancellation.Token)
                    .ConfigureAwait(true);
                // The await may finish after closing began, so return without touching any
                // control.
                if (_closing)
                {
                    return;
                }
                DownloadProgress.IsIndeterminate = false;
                DownloadProgress.Value = 100d;
                DownloadStatusText.Text =
                    "Ready to install. torviria will restart with your settings preserved.";
                InstallButton.Content = "Install update";
                InstallButton.IsEnabled = true;
                InstallButton.Focus();
            }
            catch (OperationCanceledException) when (_closing)
            {
                // The window was closed while waiting; nothing else to restore.
            }
            catch (Exception x)
            {
                // Any other failure is logged and the button becomes a retry; _installerPath was
                // not assigned, so the click handler downloads again.
                DebugLog.WriteException("Update download failed", x);
                if (!_closing)
                {
                    DownloadProgress.IsIndeterminate = false;
                    DownloadStatusText.Text =
                        "The update could not be downloaded. Check your connection and try again.";
                    InstallButton.Content = "Try again";
                    InstallButton.IsEnabled = true;
                }
            }
            finally
            {
                _downloadActive = false;
            }
        }

        private async void InstallButton_OnClick(object sender, RoutedEventArgs e)
        {
            // With no installer file yet, the button acts as a retry of the download rather than
            // an install.
            if (string.IsNullOrWhiteSpace(_installerPath))
            {
                await DownloadAsync().ConfigureAwait(true);
                return;
            }

            InstallButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            try
            {
                var process = UpdateCheck.StartInstaller(_installerPath, _update.Sha256);
                if (process == null)
                {
                    throw new InvalidOperationException(
                        "Windows did not start the update installer.");
                }
                // Set before waiting, so closing the window during installation leaves the file in
                // place for the running installer.
                _installerRunning = true;
                DownloadStatusText.Text =
                    "Installer opened. torviria will close when installation begins.";
                InstallButton.Content = "Installer open";
                using (process)
                {
                    // WaitForExit blocks, so it runs on a pool thread; ConfigureAwait(true)
                    // resumes on the UI thread for the control updates below.
                    await Task.Run(() => process.WaitForExit()).ConfigureAwait(true);
                }
                _installerRunning = false;
                // The installer exited while the window stayed open, so the file is removed and
                // the path cleared, making the next click download afresh.
                UpdateCheck.DeleteDownloadedInstaller(_installerPath);
                _installerPath = null;

                if (!_closing)
                {
                    DownloadStatusText.Text =
                        "Installation was canceled. You can download the update again.";
                    InstallButton.Content = "Try again";
                    InstallButton.IsEnabled = true;
                    LaterButton.IsEnabled = true;
                }
            }
            catch (Exception x)
            {
                // Cleared so that OnClosed deletes the file, since no installer process was
                // started.
                _installerRunning = false;
                DebugLog.WriteException("Starting update installer failed", x);
                if (!_closing)
                {
                    DownloadStatusText.Text =
                        "Windows could not start the installer. Try again.";
                    InstallButton.Content = "Try again";
                    InstallButton.IsEnabled = true;
                    LaterButton.IsEnabled = true;
                }
            }
        }

        private void LaterButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Close runs OnClosing and OnClosed, which cancel any download and remove the file.
            Close();
        }
    }
}
