/*
 * Shows one release notes window at a time, built from the given notes or from the bundled notes
 * asset. Show settles which text to use, closes any window already open and builds the content
 * with Card. Card turns each line into a heading or a bullet, and a trailing {key} tag adds a
 * "Show me" link that Link resolves. The static open field tracks the live window so that a new
 * Show replaces it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace DaltaTra;

internal static class WhatsNew
{
    static Window? open;

    /// <summary>
    /// Any failure opening or reading the asset yields an empty string, which Show treats as having
    /// no bundled notes.
    /// </summary>
    internal static string Notes()
    {
        try
        {
            using var stream = Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/whatsnew.txt")).Stream;
            return new System.IO.StreamReader(stream).ReadToEnd();
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Matches a word in braces at the very end of a line together with the whitespace around it,
    /// so cutting the line at the match index also drops the space before the tag.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Tag = new(@"\s*\{(\w+)\}\s*$");

    /// <summary>
    /// Returns null both for unknown keys and when the running application is not App, so those
    /// tags are stripped without a link. The music, bar and widgets keys share one branch that maps
    /// the key to its settings page name.
    /// </summary>
    static Action? Link(string key) => Application.Current is App a ? key switch
    {
        "toss" => () => a.UseWheelAction(WheelAction.Toss),
        "peek" => () => a.UseWheelAction(WheelAction.Peek),
        "games" => () => a.Games.Open(),
        "affection" => () => a.Affection.Open(),
        "reminders" => () => a.ReminderDesk.Open(),
        "wheel" or "her" => () => SettingsWindow.ShowFor(a, "Her"),
        "music" or "bar" or "widgets" => () => SettingsWindow.ShowFor(a, key switch
        {
            "bar" => "Bar", "widgets" => "Widgets", _ => "Music"
        }),
        _ => null,
    } : null;

    internal static FrameworkElement Card(string version, string notes, Action close)
    {
        var panel = new StackPanel();

        // headline picture with the title beside it
        var head = new DockPanel {Margin = new Thickness(0, 0, 0, 4)};
        var looks = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/img/look.png")),
            Height = 96, Margin = new Thickness(0, -6, 14, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        DockPanel.SetDock(looks, Dock.Left);
        head.Children.Add(looks);
        var words = new StackPanel {VerticalAlignment = VerticalAlignment.Center};
        var heading = CompanionCard.Heading("Here's what's new!");
        heading.Margin = new Thickness(0);
        words.Children.Add(heading);
        words.Children.Add(CompanionCard.Text("Seltabex Bell " + version, 15, "Pink"));
        head.Children.Add(words);
        panel.Children.Add(head);

        // each "- " or "* " line is a bullet point for a change
        var list = new StackPanel {Margin = new Thickness(0, 10, 0, 0)};
        // Carriage returns are removed before splitting so that CRLF and LF notes give the same
        // lines; blank lines are dropped after trimming.
        var lines = notes.Replace("\r", "").Split('\n').Select(l => l.Trim())
                         .Where(l => l.Length > 0).ToArray();
        if (lines.Length == 0) lines = new[] { "Fresh polish all over. Have a look around!" };
        foreach (var line in lines)
        {
            // Only a dash or star followed by a space counts as a bullet. Every other line becomes
            // a heading, and a tag on a heading is stripped but gets no link.
            bool bullet = line.StartsWith("- ") || line.StartsWith("* ");
            var text = bullet ? line[2..] : line;

            // '{key}' at the end opens that part of Seltabex, like an in-app link was clicked
            var tag = Tag.Match(text);
            Action? go = null;
            // For the line "- Toss her {toss}", the text ends as "Toss her" and go sets the wheel
            // action to Toss when running as App.
            if (tag.Success)
            {
                go = Link(tag.Groups[1].Value);
                text = text[..tag.Index];
            }
            var label = CompanionCard.Text(text, 15, "Blush");
            if (!bullet) { label.Margin = new Thickness(0, 6, 0, 4); list.Children.Add(label); continue; }   // heading

            var row = new DockPanel {Margin = new Thickness(0, 3, 0, 3)};
            var mark = CompanionCard.Text("✦", 13, "Pink");
            mark.Margin = new Thickness(2, 2, 10, 0);
            mark.TextWrapping = TextWrapping.NoWrap;
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            if (go != null)
            {
                var show = new TextBlock {Text = "Show me →", FontSize = 14, Foreground = CompanionCard.Brush("Pink"),
                                          Cursor = Cursors.Hand, Margin = new Thickness(12, 1, 0, 0),
                                          VerticalAlignment = VerticalAlignment.Top, TextWrapping = TextWrapping.NoWrap};
                show.MouseEnter += (_, _) => show.TextDecorations = TextDecorations.Underline;
                show.MouseLeave += (_, _) => show.TextDecorations = null;
                // In preview mode the link does nothing. Otherwise the window closes before the
                // linked action runs.
                show.MouseLeftButtonUp += (_, _) => { if (Paths.Preview) return; close(); go(); };
                DockPanel.SetDock(show, Dock.Right);
                row.Children.Add(show);
            }
            row.Children.Add(label);
            list.Children.Add(row);
        }
        list.Margin = new Thickness(0, 10, 14, 0);
        var scroll = new ScrollViewer { Content = list, MaxHeight = 460,
                                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // An implicit ScrollBar style based on SlimScroll, scoped to this viewer, restyles only
        // its own scrollbar.
        scroll.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar),
                      new Style(typeof(System.Windows.Controls.Primitives.ScrollBar), (Style)Application.Current.FindResource("SlimScroll")));
        panel.Children.Add(scroll);

        var got = CompanionCard.Button("Got it");
        got.HorizontalAlignment = HorizontalAlignment.Right;
        got.Margin = new Thickness(0, 16, 0, 0);
        got.MinWidth = 96;
        got.Click += (_, _) => close();
        panel.Children.Add(got);

        var card = CompanionCard.Frame(panel, 600);
        card.Padding = new Thickness(24, 22, 24, 20);
        return card;
    }

    internal static void Show(string version, string? notes = null)
    {
        // Notes passed in are used only when they span more than one line. Null, blank or
        // single-line text is replaced by the bundled asset when that is non-empty; for example,
        // "1.4" on its own shows whatsnew.txt instead.
        if (string.IsNullOrWhiteSpace(notes) || !notes.Contains('\n')) notes = Notes() is { Length: > 0 } n ? n : notes ?? "";
        open?.Close();
        // The window variable is declared first so that the close callback handed to Card can
        // refer to it.
        Window? window = null;
        window = CompanionCard.Window("What's new in Seltabex Bell", Card(version, notes, () => window?.Close()));
        // The open field is cleared only if it still points at this window, so closing an older
        // window never forgets a newer one.
        window.Closed += (_, _) => { if (open == window) open = null; };
        // fade in whole
        window.Opacity = 0;
        window.Loaded += (_, _) => window.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        open = window;
        window.Show();
        window.Activate();
    }
}
