using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using torviria.Licensing;
using torviria.Screen;
using torviria.Util;

namespace torviria
{
    /// <summary>
    /// The program's start. It is a plain static class rather than a WPF Application, so that the
    /// licence code, which reads DisplayVersion, and the command-line deactivation load without
    /// WPF.
    /// </summary>
    internal static class App
    {
        private const string UpdateFeedUrl = "https://vendor.example/torviria/update.json";

        public static string DisplayVersion => typeof(App).Assembly.GetName().Version.ToString(3);

        [STAThread]
        public static int Main(string[] args)
        {
            LicenseState.Initialize();
            if (args.Contains("--deactivate"))
            {
                return DeactivateAsync().GetAwaiter().GetResult();
            }
            return Run();
        }

        private static async Task<int> DeactivateAsync()
        {
            LicenseOperationResult result = await LicenseState.DeactivateAsync().ConfigureAwait(false);
            Console.WriteLine(result.Message);
            LicenseState.Shutdown();
            return LicenseState.GetDeactivationExitCode(result);
        }

        private static int Run()
        {
            LicenseState.RunDebugSelfCheck();
            LicenseService.RunDebugSelfCheck();
            LaserTrailState.RunDebugSelfCheck();
            LaserOverlayWindow.RunDebugSelfCheck();
            LaserTrailSurface.RunDebugSelfCheck();

            var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            using var trail = new LaserTrailState();
            // Each overlay stays hidden until the trail reaches its monitor.
            var overlays = ScreenInfo.All().Select(screen => new LaserOverlayWindow(screen, trail)).ToList();
            var window = new SettingsWindow(trail, overlays);
            window.ContentRendered += async delegate
            {
                await CheckAtStartAsync(window).ConfigureAwait(true);
            };
            application.MainWindow = window;
            try
            {
                return application.Run(window);
            }
            finally
            {
                LicenseState.Shutdown();
            }
        }

        private static async Task CheckAtStartAsync(SettingsWindow window)
        {
            // Returns at once when no refresh is due.
            await LicenseState.RefreshLicenseAsync(force: false).ConfigureAwait(true);
            if (LicenseState.Status == LicenseStatus.Expired && !LicenseState.HasActivatedLicense && !LicenseState.TrialExpiryNotified)
            {
                MessageBox.Show(window,
                    "Your torviria trial has ended. Activate a license to go on using the laser pointer.",
                    "torviria", MessageBoxButton.OK, MessageBoxImage.Information);
                LicenseState.MarkTrialExpiryNotified();
                window.LicensePanel.FocusLicenseKey();
            }

            try
            {
                UpdateInfo update = await UpdateCheck.CheckForUpdateAsync(UpdateFeedUrl).ConfigureAwait(true);
                if (update != null && (await LicenseState.ValidateForUpdateAsync().ConfigureAwait(true)).IsSuccess)
                {
                    new UpdateWindow(update) { Owner = window }.Show();
                }
            }
            catch (Exception ex)
            {
                DebugLog.WriteException("Update check failed", ex);
            }
        }
    }
}
