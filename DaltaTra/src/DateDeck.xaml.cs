/*
 * Builds a calendar control: the constructor adds seven English weekday headings starting on the
 * culture's first day, plus 42 reusable day buttons. SelectDate is the hub: it stores the date,
 * returns to the front face, redraws the big digits and names, and maps MonthPage.Days cells onto
 * the buttons. Flipping fills the back from Postcard.For on demand. Escape and the notify button
 * raise Dismiss so the host can close the deck. CompanionCard builds styled controls for the
 * mini-game windows from application resources.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ManagedShell.Common.Helpers;

namespace DaltaTra;

public partial class DateDeck : UserControl
{
    // Day and month names are always shown in English; the week starts on the
    // first day of the user's culture.
    static readonly CultureInfo English = CultureInfo.InvariantCulture;
    /// <summary>
    /// Read once at construction, so the heading order and grid layout follow the culture at that
    /// moment.
    /// </summary>
    readonly DayOfWeek first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
    /// <summary>
    /// Holds default(DateOnly) until SelectDate runs; the postcard, copy and month buttons all read
    /// it.
    /// </summary>
    DateOnly selected;

    internal event Action? Dismiss;

    public DateDeck()
    {
        InitializeComponent();
        for (var i = 0; i < 7; i++)
        {
            // With Monday first (1), i = 0 gives index 1, "Mon", and i = 6 gives 7 % 7 = 0, "Sun".
            var day = English.DateTimeFormat.AbbreviatedDayNames[((int)first + i) % 7];
            Week.Children.Add(new TextBlock
            {
                Text = day.ToUpperInvariant(),
                TextAlignment = TextAlignment.Center,
                Foreground = (Brush)FindResource("Rose"),
                FontSize = 12,
            });
        }
        // Six weeks of seven buttons. SelectDate indexes these by cell, so MonthPage.Days must
        // return at most 42 cells.
        for (var i = 0; i < 42; i++)
        {
            var day = new Button { Style = (Style)FindResource("Flat"), Height = 34, Margin = new Thickness(2), BorderThickness = new Thickness(1), FontSize = 15 };
            // Tag is null until SelectDate fills it, so clicks before then do nothing.
            day.Click += (_, _) => { if (day.Tag is DateOnly date) SelectDate(date); };
            Dates.Children.Add(day);
        }
    }

    internal void SelectDate(DateOnly date)
    {
        selected = date;
        // Every date change returns to the front face.
        ShowPostcard(false);
        var today = DateOnly.FromDateTime(DateTime.Today);
        MonthName.Text = date.ToString("MMMM", English);
        DayName.Text = date.ToString("dddd   /   yyyy", English).ToUpperInvariant();
        // Also resets a COPIED or RETRY COPY label.
        Copy.Content = $"COPY   {MonthPage.Stamp(date)}";
        Digits.Children.Clear();
        // Always two digits, so the 7th becomes "07" and gives two glyphs.
        foreach (var ch in date.ToString("dd", English))
        {
            Digits.Children.Add(Clock.Digit(ch, 51));
        }

        var days = MonthPage.Days(date, first);
        for (var i = 0; i < days.Length; i++)
        {
            var button = (Button)Dates.Children[i];
            // Hidden rather than Collapsed keeps the slot, so the UniformGrid columns stay aligned
            // with the weekday headings.
            button.Visibility = days[i] is null ? Visibility.Hidden : Visibility.Visible;
            if (days[i] is not { } cell) continue;

            button.Tag = cell;
            button.Content = cell.Day.ToString(English);
            AutomationProperties.SetName(button, cell.ToString("D", English));
            button.Background = cell == date ? (Brush)FindResource("Stage") : Brushes.Transparent;
            // Today's border takes precedence over the selected border; for text colour, another
            // month's dim colour takes precedence over today.
            button.BorderBrush = cell == today ? (Brush)FindResource("Petal")
                : cell == date ? (Brush)FindResource("Pink") : Brushes.Transparent;
            button.Foreground = cell.Month != date.Month ? (Brush)FindResource("Dim")
                : cell == today ? (Brush)FindResource("Petal") : Brushes.White;
            button.Opacity = cell.Month == date.Month ? 1 : .56;
        }
    }

    internal void ShowPostcard(bool read)
    {
        Front.Visibility = read ? Visibility.Collapsed : Visibility.Visible;
        Back.Visibility = read ? Visibility.Visible : Visibility.Collapsed;
        Flip.ToolTip = read ? "Return to the date" : "Read a postcard for this date";
        AutomationProperties.SetName(Flip, Flip.ToolTip as string);
        // Cleared on every call and set again only for the back, so the front never keeps the
        // previous postcard text.
        AutomationProperties.SetHelpText(Flip, "");
        if (!read) return;

        var postcard = Postcard.For(selected);
        Postmark.Text = $"SELTABEX    /    {MonthPage.Stamp(selected)}     •     BACK";
        Letter.Text = postcard.Line;
        AutomationProperties.SetHelpText(Flip, $"{Postmark.Text}. {postcard.Line}");
        // The setting chooses between the date's own art, drawn large and overhanging, and a
        // smaller generic seal.
        var dateSprite = ((App)Application.Current).Settings.ShowSeltabexSprite;
        Stamp.Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/img/{(dateSprite ? postcard.Art : "seal")}.png"));
        Stamp.Margin = dateSprite ? new Thickness(0, 2, -20, -50) : new Thickness(0, 14, 16, 0);
        Stamp.Width = Stamp.Height = dateSprite ? 154 : 80;
    }

    void Flip_Click(object sender, RoutedEventArgs e)
    {
        // Toggles to whichever face is not showing.
        ShowPostcard(Back.Visibility != Visibility.Visible);
        if (SystemParameters.ClientAreaAnimation)
            Flip.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(.35, 1, TimeSpan.FromMilliseconds(170)));
        ((App)Application.Current).Play(Cue.Open);
    }

    void Previous_Click(object sender, RoutedEventArgs e) => SelectDate(MonthPage.Move(selected, -1));
    void Next_Click(object sender, RoutedEventArgs e) => SelectDate(MonthPage.Move(selected, 1));
    void Today_Click(object sender, RoutedEventArgs e) => SelectDate(DateOnly.FromDateTime(DateTime.Today));
    void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (Paths.Preview) return;
        // Clipboard.SetText throws ExternalException when the clipboard cannot be opened; the
        // label then asks for a retry, and the next SelectDate resets it.
        try { Clipboard.SetText(MonthPage.Stamp(selected)); Copy.Content = "COPIED"; }
        catch (System.Runtime.InteropServices.ExternalException) { Copy.Content = "RETRY COPY"; }
    }
    void Notify_Click(object sender, RoutedEventArgs e)
    {
        // The shared notification area is global; the transient date-deck box
        // should not visually stack on top of it after a handoff.
        Dismiss?.Invoke();
        ShellHelper.ShowNotificationCenter();
    }
    // Escape closes the deck.
    void Deck_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        Dismiss?.Invoke();
        // The XAML wires this to PreviewKeyDown, which tunnels, so Escape is caught even when a
        // child button has focus.
        e.Handled = true;
    }
}

/// <summary>
/// Each helper looks up resource keys on Application.Current at call time, so the application's
/// resources must already hold those keys.
/// </summary>
static class CompanionCard
{
    internal static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);
    internal static TextBlock Text(string text, int size = 14, string color = "Blush") => new()
    { Text = text, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap, FontFamily = (FontFamily)Application.Current.FindResource("Cond") };
    internal static TextBlock Heading(string title)
    {
        // Reuses Text at size 28 and then swaps its font to Serif.
        var heading = Text(title, 28);
        heading.FontFamily = (FontFamily)Application.Current.FindResource("Serif");
        heading.Margin = new Thickness(0, 0, 0, 12);
        return heading;
    }
    internal static Button Button(string text) => new() { Content = text, Padding = new Thickness(12, 6, 12, 6), MinHeight = 32,
        Margin = new Thickness(0, 0, 6, 0), Style = (Style)Application.Current.FindResource("Flat"), Background = Brush("HoverFill"), BorderBrush = Brush("Rose"), BorderThickness = new Thickness(1) };
    internal static TextBox Input(string text, int limit) => new() { Text = text, MaxLength = limit, Margin = new Thickness(0, 4, 0, 10),
        Padding = new Thickness(7), Background = Brush("Ink"), Foreground = Brush("Blush"), BorderBrush = Brush("Rose"), CaretBrush = Brush("Blush") };
    internal static Border Frame(UIElement content, double width) => new()
    { Width = width, Background = Brush("Wine"), BorderBrush = Brush("Rim"), BorderThickness = new Thickness(1), Padding = new Thickness(20), Child = content };
    // Mini-game windows size to their content, open centred on the screen and
    // stay above other windows.
    internal static Window Window(string title, FrameworkElement body) => new()
    { Title = title, Content = body, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
        WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = false, Background = Brush("Ink"),
        Topmost = true, FontFamily = (FontFamily)Application.Current.FindResource("Cond") };
}
