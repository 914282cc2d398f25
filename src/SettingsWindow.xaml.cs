using System;
using System.Collections.Generic;
using System.Windows;

using torviria.Licensing;
using torviria.Util;

namespace torviria
{
    /// <summary>
    /// The main window: the laser pointer switch, its trail duration and the license panel.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly LaserTrailState _trail;
        private readonly IReadOnlyList<LaserOverlayWindow> _overlays;
        private MouseHook _mouseHook;

        internal SettingsWindow(LaserTrailState trail, IReadOnlyList<LaserOverlayWindow> overlays)
        {
            _trail = trail;
            _overlays = overlays;
            InitializeComponent();

            TrailDurationSlider.Minimum = LaserTrailState.MinimumTrailDurationMilliseconds;
            TrailDurationSlider.Maximum = LaserTrailState.MaximumTrailDurationMilliseconds;
            TrailDurationSlider.TickFrequency = LaserTrailState.TrailDurationStepMilliseconds;
            TrailDurationSlider.Value = _trail.TrailDurationMilliseconds;
            // Subscribed last, so setting the range above does not change the trail.
            TrailDurationSlider.ValueChanged += (sender, e) => _trail.SetTrailDurationMilliseconds((int)e.NewValue);
        }

        /// <summary>
        /// A warning box naming the action and the exception's message, owned by owner when there
        /// is one.
        /// </summary>
        internal static void ShowOperationError(Window owner, string title, string action, Exception exception)
        {
            string text = action + " failed: " + exception.Message;
            if (owner != null)
            {
                MessageBox.Show(owner, text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            StopLaser();
            base.OnClosed(e);
        }

        private void LaserCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            LicenseState.ObserveClock();
            if (LicenseState.IsActivationDenied(isStarting: true))
            {
                LaserCheckBox.IsChecked = false;
                LicensePanel.FocusLicenseKey();
                return;
            }

            foreach (LaserOverlayWindow overlay in _overlays)
            {
                overlay.SetPointerInputShieldEnabled(true);
            }
            _mouseHook = new MouseHook();
            _mouseHook.LeftButtonDown += _trail.StartStroke;
            _mouseHook.MouseMove += _trail.AddPoint;
            _mouseHook.LeftButtonUp += _trail.EndStroke;
        }

        private void LaserCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            StopLaser();
        }

        private void StopLaser()
        {
            _mouseHook?.Dispose();
            _mouseHook = null;
            _trail.Clear();
            foreach (LaserOverlayWindow overlay in _overlays)
            {
                overlay.SetPointerInputShieldEnabled(false);
            }
        }
    }
}
