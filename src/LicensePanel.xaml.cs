/*
 * Lets the user activate, deactivate and refresh a license, and opens purchase, privacy, support
 * and EULA destinations. Each license button handler checks one operation flag, calls the static
 * LicenseState, then rebuilds the controls through UpdateLicenseUi. That method derives all texts
 * and enabled states from LicenseState plus the flag. LicenseState.Changed is followed only while
 * the panel is loaded and is marshalled to the UI thread. A successful activation swaps the
 * management panel for an animated thank-you panel, and every swap raises
 * ActivationCelebrationChanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using torviria.Licensing;

namespace torviria
{
    public partial class LicensePanel : UserControl
    {
        /// <summary>
        /// True while an activate, deactivate or refresh call is awaited; it blocks a second
        /// operation and disables the buttons meanwhile.
        /// </summary>
        private bool _licenseOperationActive;
        /// <summary>
        /// Guards the subscription to the static LicenseState.Changed event, since Loaded can fire
        /// more than once for the same control.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// True while the thank-you panel replaces the license management panel.
        /// </summary>
        private bool _activationCelebrationVisible;

        internal event EventHandler ActivationCelebrationChanged;

        internal bool IsActivationCelebrationVisible => _activationCelebrationVisible;

        public LicensePanel()
        {
            InitializeComponent();
        }

        internal void FocusLicenseKey()
        {
            // Refreshes enabled states first so the check sees current state; the key box is
            // disabled while a license is active or an operation runs.
            UpdateLicenseUi();

            if (LicenseKeyTextBox.IsEnabled)
            {
                LicenseKeyTextBox.Focus();
            }
        }

        private void LicensePanel_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (!_subscribed)
            {
                LicenseState.Changed += LicenseStateOnChanged;
                _subscribed = true;
            }

            UpdateLicenseUi();
        }

        private void LicensePanel_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_subscribed)
            {
                // Unsubscribing on unload keeps the static event from holding this panel alive.
                LicenseState.Changed -= LicenseStateOnChanged;
                _subscribed = false;
            }
        }

        private async void ActivateLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            // A click while another license call is pending is ignored.
            if (_licenseOperationActive) return;

            _licenseOperationActive = true;
            UpdateLicenseUi();

            try
            {
                LicenseOperationResult result = await LicenseState.ActivateAsync(LicenseKeyTextBox.Text);
                // Only a result that succeeded and left LicenseState licensed clears the key and
                // shows the celebration; a null result counts as failure.
                if (result != null && result.IsSuccess && LicenseState.IsLicensed)
                {
                    LicenseKeyTextBox.Clear();
                    ShowActivationCelebration();
                }
            }
            finally
            {
                // Runs even if the call throws, so the buttons are never left disabled.
                _licenseOperationActive = false;
                UpdateLicenseUi();
            }
        }

        private async void DeactivateLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_licenseOperationActive) return;

            _licenseOperationActive = true;
            UpdateLicenseUi();

            try
            {
                await LicenseState.DeactivateAsync();
            }
            finally
            {
                _licenseOperationActive = false;
                UpdateLicenseUi();
            }
        }

        private async void RefreshLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_licenseOperationActive) return;

            _licenseOperationActive = true;
            UpdateLicenseUi();

            try
            {
                await LicenseState.RefreshLicenseAsync(force: true);
            }
            finally
            {
                _licenseOperationActive = false;
                UpdateLicenseUi();
            }
        }

        private void LicenseStateOnChanged(object sender, EventArgs e)
        {
            // The event may be raised off the UI thread; the UI is updated directly only on the
            // dispatcher thread, otherwise the update is queued to it.
            if (Dispatcher.CheckAccess())
            {
                UpdateLicenseUi();
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(UpdateLicenseUi));
            }
        }

        private void UpdateLicenseUi()
        {
            // If the license is no longer valid while the thank-you panel is up, that panel is
            // closed before the rest is refreshed.
            if (_activationCelebrationVisible && !LicenseState.IsLicensed)
            {
                SetActivationCelebrationVisible(false);
            }

            LicenseStatusTextBlock.Text = LicenseState.StatusText;
            LicenseDetailsTextBlock.Text = LicenseState.EntitlementDetailsText;
            ActivationPlanTextBlock.Text = LicenseState.StatusText;
            LicenseMessageTextBlock.Text = LicenseState.Message;
            // The notice shows only when no license provider is configured.
            LicenseProviderNoticeTextBlock.Visibility = LicenseState.ProviderConfigured ? Visibility.Collapsed : Visibility.Visible;

            // A key can be entered only when no operation runs, a provider is configured, no
            // license is activated yet and license storage has not failed.
            bool canEditKey = !_licenseOperationActive
                              && LicenseState.ProviderConfigured
                              && !LicenseState.HasActivatedLicense
                              && LicenseState.Status != LicenseStatus.StorageError;

            LicenseKeyTextBox.IsEnabled = canEditKey;
            ActivateLicenseButton.IsEnabled = canEditKey;
            // Deactivate and refresh need an activated license; the thank-you panel's refresh
            // button mirrors the main one.
            DeactivateLicenseButton.IsEnabled = !_licenseOperationActive && LicenseState.ProviderConfigured && LicenseState.HasActivatedLicense;
            RefreshLicenseButton.IsEnabled = !_licenseOperationActive && LicenseState.ProviderConfigured && LicenseState.HasActivatedLicense;
            ActivationRefreshLicenseButton.IsEnabled = RefreshLicenseButton.IsEnabled;
        }

        private void ShowActivationCelebration()
        {
            ActivationPlanTextBlock.Text = LicenseState.StatusText;
            SetActivationCelebrationVisible(true);
            ((Storyboard)Resources["ActivationCelebrationStoryboard"]).Begin(this, true);
            // The continue button is the way back to the management panel.
            ContinueActivationButton.Focus();
        }

        private void ContinueActivationButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetActivationCelebrationVisible(false);
            UpdateLicenseUi();
        }

        private void SetActivationCelebrationVisible(bool visible)
        {
            // Does nothing when unchanged, so ActivationCelebrationChanged fires only on a real
            // swap.
            if (_activationCelebrationVisible == visible) return;

            _activationCelebrationVisible = visible;
            LicenseManagementPanel.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            LicenseThankYouPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            ActivationCelebrationChanged?.Invoke(this, EventArgs.Empty);
        }

        private void BuyLicenseButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenDestination("https://vendor.example/#pricing", "Open purchase page");
        }

        private void PrivacyButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenDestination("https://vendor.example/privacy", "Open privacy policy");
        }

        private void SupportButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenDestination("https://vendor.example/support", "Open support page");
        }

        private void EulaButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The EULA file is looked up in the application's base directory.
            OpenDestination(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LICENSE.txt"), "Open EULA");
        }

        /// <summary>
        /// Hands the destination to the shell, which opens a web address in the default browser or
        /// a file with its associated program. The three listed exception types go to
        /// SettingsWindow.ShowOperationError with this panel's window. Any other exception
        /// propagates.
        /// </summary>
        private void OpenDestination(string destination, string action)
        {
            try
            {
                Process.Start(new ProcessStartInfo(destination) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception || ex is FileNotFoundException)
            {
                SettingsWindow.ShowOperationError(Window.GetWindow(this), action, action, ex);
            }
        }
    }
}
