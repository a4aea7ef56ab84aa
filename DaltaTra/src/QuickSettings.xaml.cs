/*
 * Fills the tray panel laid out in the XAML with live state and sends its controls to the audio
 * endpoint and to Settings pages. The owner calls Start with an EndpointVolume and must call Stop
 * before dropping the panel, so the Changed subscription and the status timer both end. Volume
 * flows both ways: endpoint events repaint the slider, and slider moves write the level back, with
 * a flag keeping the two from feeding each other. Escape and every Settings button raise Dismiss
 * for the owner to close the panel.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DaltaTra
{
    /// <summary>Tray panel with the output volume, the Wi-Fi and battery state, and buttons that
    /// open Settings pages; the status is read again every four seconds while it is shown.</summary>
    public partial class QuickSettings : UserControl
    {
        /// <summary>
        /// Null outside a Start/Stop pair; every handler checks it, so slider and mute input before
        /// Start or after Stop does nothing.
        /// </summary>
        private EndpointVolume endpoint; private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(4) };
        public QuickSettings()
        {
            InitializeComponent();
            timer.Tick += (_, _) => RefreshStatus();
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Dismiss?.Invoke(); } };
        }
        internal event Action Dismiss;

        internal void Start(EndpointVolume audio)
        {
            endpoint = audio; audio.Changed += RefreshVolume;
            // The first paint and status read run at once instead of waiting four seconds for a
            // tick; focus goes to the Wi-Fi button so key presses, Escape included, reach this
            // control's PreviewKeyDown.
            RefreshVolume(false); RefreshStatus(); timer.Start();
            Wifi.Focus();
        }
        internal void Stop() { timer.Stop(); if (endpoint != null) endpoint.Changed -= RefreshVolume; endpoint = null; }

        private void RefreshVolume(bool popup)
        {
            if (endpoint != null) PaintLevel(endpoint.Available, endpoint.Percent, endpoint.Muted);
        }
        internal void PaintLevel(bool available, int value, bool muted)
        {
            // Tells Volume_Changed that the slider is being set from the endpoint, so that level
            // is not sent straight back.
            syncing = true;
            Volume.IsEnabled = Mute.IsEnabled = available;
            Volume.Opacity = available && !muted ? 1 : .45;
            // While the user drags the thumb, the slider keeps its own position, and the percent
            // text below shows that drag value rather than the endpoint's.
            if (!Volume.IsMouseCaptureWithin) Volume.Value = value;
            Mute.Content = Osd.Speaker(value, muted);
            Mute.ToolTip = !available ? "No audio output" : muted ? "Unmute" : "Mute";
            System.Windows.Automation.AutomationProperties.SetName(Mute, (string)Mute.ToolTip);
            Percent.Text = available ? $"{Volume.Value:0}%" : "—";
            syncing = false;
        }
        private bool syncing, reading;
        private void Volume_Changed(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (syncing || endpoint == null) return;
            Percent.Text = $"{e.NewValue:0}%";
            // Slider values are doubles; 42.6 is sent as 43.
            endpoint.SetLevel((int)Math.Round(e.NewValue));
        }
        private void Mute_Click(object sender, RoutedEventArgs e) { endpoint?.ToggleMute(); }

        // The adapter scan runs on the thread pool so the Dispatcher never waits on it;
        // the reading flag keeps ticks from overlapping.
        private static string WifiState()
        {
            var wireless = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211).ToArray();
            // Any adapter that is up counts as connected; adapters that are all down give
            // Disconnected, and no wireless adapter gives No adapter.
            return wireless.Any(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up) ? "Connected"
                : wireless.Length > 0 ? "Disconnected" : "No adapter";
        }
        private async void RefreshStatus()
        {
            if (reading) return; reading = true;
            try
            {
                // Fields follow SYSTEM_POWER_STATUS: BatteryFlag bit 128 means no system battery
                // and a percent of 255 means unknown, so either hides the row; bit 8 means
                // charging, and AC 1 means mains power.
                var ok = GetSystemPowerStatus(out var p) && (p.Flags & 128) == 0 && p.Percent <= 100;
                Battery.Visibility = ok ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (ok)
                    Charge.Text = $"{p.Percent}%" + ((p.Flags & 8) != 0 ? "   ·   Charging" : p.AC == 1 ? "   ·   Plugged in" : "");
                Wireless.Text = await Task.Run(WifiState);
            }
            catch (Exception) { Wireless.Text = "Unavailable"; }
            finally { reading = false; }
        }

        // Each settings button carries its ms-settings page in Tag.
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Raised before the launch, so the panel closes even when the page fails to open.
            Dismiss?.Invoke();
            var tag = ((Button)sender).Tag?.ToString();
            // The empty Tag on All settings yields a bare ms-settings: URI; UseShellExecute lets
            // the shell hand the URI to its protocol handler.
            try { Process.Start(new ProcessStartInfo("ms-settings:" + tag) { UseShellExecute = true }); }
            catch (Exception) { Toast.Show("Quick settings", "Windows couldn’t open this settings page.", "\uE7BA"); }
        }

        [DllImport("kernel32.dll")] private static extern bool GetSystemPowerStatus(out Power status);
        [StructLayout(LayoutKind.Sequential)]
        private struct Power { public byte AC, Flags, Percent, Saver; public uint Remaining, Full; }
    }
}
