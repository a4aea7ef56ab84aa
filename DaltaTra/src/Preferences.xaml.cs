/*
 * Edits settings only through LoadDraft and SaveDraft and reports button clicks through events;
 * the owner decides what to save. Call LoadDraft before showing, so each radio group has a checked
 * button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DaltaTra;

public partial class Preferences : UserControl
{
    public Preferences() {
        InitializeComponent();
    }

    internal bool HostEnabled => Host.IsChecked == true;
    internal event Action? Applied, Cancelled, HostChanged;
    /// <summary>
    /// Focuses the checked layout button, and Dock whenever Bar is unchecked.
    /// </summary>
    internal void FocusFirst() => (Bar.IsChecked == true ? Bar : Dock).Focus();

    /// <summary>
    /// Unrecognised stored values fall back to Bar, Center and Both.
    /// </summary>
    internal void LoadDraft(SeltabexSettings settings) {
        (settings.Mode == "dock" ? Dock : Bar).IsChecked = true;
        (settings.BarAlign == "left" ? LeftAlign : Center).IsChecked = true;
        (Deck.Style(settings.StartStyle) switch { "ring" => Ring, "spiral" => Spiral, _ => Both }).IsChecked = true;
        Host.IsChecked = settings.ShowSeltabexSprite;
        Sounds.IsChecked = settings.UiSounds;
    }

    internal void SaveDraft(SeltabexSettings settings) {
        settings.Mode = Dock.IsChecked == true ? "dock" : "bar";
        settings.BarAlign = LeftAlign.IsChecked == true ? "left" : "center";
        // Both, or no button checked, is stored as "ringspiral".
        settings.StartStyle = Ring.IsChecked == true ? "ring" : Spiral.IsChecked == true ? "spiral" : "ringspiral";
        settings.ShowSeltabexSprite = HostEnabled;
        settings.UiSounds = Sounds.IsChecked == true;
    }
    private void Apply_Click(object sender, RoutedEventArgs e) => Applied?.Invoke();
    private void Cancel_Click(object sender, RoutedEventArgs e) => Cancelled?.Invoke();
    /// <summary>
    /// Fires before Apply so the owner can react at once through HostEnabled.
    /// </summary>
    private void Host_Click(object sender, RoutedEventArgs e) => HostChanged?.Invoke();
}
