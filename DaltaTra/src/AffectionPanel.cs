/*
 * Builds the affection card: a header with the pet portrait, rank and progress meter, above three
 * tab pages (Today, Unlocks, Journal) stacked in one grid. Every element is created once. Each
 * builder then adds a closure to a shared update list, and that closure rewrites texts, brushes
 * and enablement from the AffectionProgress state. Refresh replays those closures in the order
 * they were added, so the owner calls it after changing the state. Clicks hand work back through
 * the serve and selected callbacks instead of redrawing. Previews builds sample cards from
 * hand-filled states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Path = System.Windows.Shapes.Path;

namespace DaltaTra;

internal sealed class AffectionPanel
{
    /// <summary>
    /// Every update closure reads this one object; it is never replaced, so a Refresh always
    /// reflects the object's current values.
    /// </summary>
    private readonly AffectionProgress state;
    /// <summary>
    /// Filled only during construction, in builder order: header first, then Today, Unlocks and
    /// Journal.
    /// </summary>
    private readonly List<Action> updates = new();
    internal FrameworkElement Card { get; }

    /// <summary>
    /// page picks the starting tab (0 Today, 1 Unlocks, 2 Journal); any other value selects no
    /// button and hides all three pages, because Show compares each index for equality.
    /// </summary>
    internal AffectionPanel(AffectionProgress state, Action selected, Action serve, int page = 0)
    {
        this.state = state;
        var panel = new StackPanel();
        panel.Children.Add(Header());

        var tabs = new UniformGrid { Rows = 1, Margin = new Thickness(-3, 0, -3, 4) };
        panel.Children.Add(tabs);
        // The three pages share one grid cell. Hidden pages still take part in layout, so the grid
        // sizes to the tallest page and switching tabs never changes the card's height.
        var pages = new Grid();
        pages.Children.Add(Today(serve));
        pages.Children.Add(Unlocks(selected));
        pages.Children.Add(Journal());
        panel.Children.Add(pages);
        for (var i = 0; i < 3; i++)
        {
            // The index is copied before the button is added because a for-loop variable is shared
            // by every closure; capturing i would make each click see 3.
            var index = tabs.Children.Count;
            var button = CompanionCard.Button(new[] { "Today", "Unlocks", "Journal" }[i]);
            button.Margin = new(3, 0, 3, 0);
            button.Padding = new(0, 7, 0, 7);
            button.FontSize = 15;
            button.Click += (_, _) => Show(index);
            tabs.Children.Add(button);
        }

        Show(page);
        Refresh();
        // In preview mode the scroll viewer has no height cap, so the whole card renders;
        // otherwise the cap is the work area minus 112 with a floor of 180, e.g. a 1040-high work
        // area gives 928.
        Card = CompanionCard.Frame(
            new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = Paths.Preview ? double.PositiveInfinity : Math.Max(180, SystemParameters.WorkArea.Height - 112)
            },
            526);

        // Tab i and page i match only because both were added in the same order.
        void Show(int index)
        {
            for (var i = 0; i < tabs.Children.Count; i++)
            {
                var button = (Button)tabs.Children[i];
                var current = i == index;
                Select(button, current);
                // Content is the plain caption string, so screen readers hear, for example,
                // "Journal, selected" on the active tab.
                AutomationProperties.SetName(button, button.Content + (current ? ", selected" : ""));
                pages.Children[i].Visibility = current ? Visibility.Visible : Visibility.Hidden;
            }
        }
    }

    internal void Refresh()
    {
        // Hidden tabs are refreshed too, so switching tabs never shows stale values.
        foreach (var update in updates) update();
    }

    /// <summary>
    /// Shared by the tab buttons and the perk buttons, so both use the same active and inactive
    /// brushes.
    /// </summary>
    private static void Select(Button button, bool active)
    {
        button.Background = CompanionCard.Brush(active ? "ActiveFill" : "Ink");
        button.BorderBrush = CompanionCard.Brush(active ? "Petal" : "Plum");
    }

    private static TextBlock Head(string title, int size = 21)
    {
        var heading = CompanionCard.Heading(title);
        heading.FontSize = size;
        heading.Margin = default;
        return heading;
    }

    /// <summary>
    /// The right element is added first and docked right; a DockPanel stretches its last child over
    /// the leftover space, so the left element must be added second.
    /// </summary>
    private static DockPanel Pair(FrameworkElement left, FrameworkElement right)
    {
        var row = new DockPanel();
        right.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);
        row.Children.Add(left);
        return row;
    }

    private static Border Strip(UIElement body) => new()
    {
        Child = body,
        Background = CompanionCard.Brush("Panel"),
        CornerRadius = new(7),
        BorderBrush = CompanionCard.Brush("Plum"),
        BorderThickness = new(1),
        Padding = new(13, 9, 13, 10)
    };

    private static FrameworkElement Section(string title, TextBlock detail)
    {
        var row = Pair(Head(title), detail);
        row.Margin = new(0, 12, 0, 7);
        return row;
    }

    /// <summary>
    /// set scales the fill horizontally from the track's left edge and clamps the fraction to 0..1,
    /// so 0.22 colours 22% of the track. A render transform leaves layout untouched, so the meter
    /// never resizes its row.
    /// </summary>
    private static Grid Meter(out Action<double> set)
    {
        var track = new Grid { Height = 6, Margin = new(0, 8, 0, 6) };
        var fill = new Border { Background = CompanionCard.Brush("Pink"), CornerRadius = new(3) };
        track.Children.Add(new Border { Background = CompanionCard.Brush("Plum"), CornerRadius = new(3) });
        track.Children.Add(fill);
        set = fraction => fill.RenderTransform = new ScaleTransform(Math.Clamp(fraction, 0, 1), 1);
        return track;
    }

    private FrameworkElement Header()
    {
        // ClipToBounds trims the portrait, which is pushed 20 past the right edge by its negative
        // margin.
        var header = new Grid { Height = 120, ClipToBounds = true };
        var portrait = new Grid
        {
            Width = 212,
            Height = 119,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new(0, 0, -20, 0),
            Children =
            {
                new Border { Background = CompanionCard.Brush("Halo"), Opacity = .7 }
            }
        };

        var petPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "pet", "suggest1", "013.png");
        // The tint update is registered only when the image exists; the fallback template is never
        // tinted.
        if (File.Exists(petPath))
        {
            var image = new Image { Source = new BitmapImage(new Uri(petPath)) };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            portrait.Children.Add(image);
            var tint = PetWindow.TintLayer(image);
            portrait.Children.Add(tint);
            updates.Add(() => PetWindow.Tint(tint, state.Equipped(Perk.Tint)));
        }
        else
        {
            portrait.Children.Add(new Control { Template = (ControlTemplate)Application.Current.FindResource("Fan") });
        }
        header.Children.Add(portrait);

        var words = new StackPanel { Width = 308, HorizontalAlignment = HorizontalAlignment.Left };
        var level = CompanionCard.Text("", 13, "Petal");
        var streak = CompanionCard.Text("", 13, "Blush");
        words.Children.Add(Pair(level, streak));
        var rank = Head("", 31);
        rank.Margin = new(0, 3, 0, 0);
        words.Children.Add(rank);
        words.Children.Add(Meter(out var meter));
        var points = CompanionCard.Text("", 14, "Petal");
        var next = CompanionCard.Text("", 14, "Dim");
        words.Children.Add(Pair(points, next));
        header.Children.Add(words);

        updates.Add(() =>
        {
            var current = state.Rank;
            // The bond number is the 1-based position of the current rank in Ranks, padded to two
            // digits, so the first rank prints "01"; a rank missing from Ranks would give "00".
            level.Text = $"AFFECTION    /    BOND {Array.IndexOf(AffectionProgress.Ranks, current) + 1:00}";
            streak.Text = state.Streak is 0 ? "No streak yet" : $"{state.Streak}-day streak";
            rank.Text = current.Name;
            points.Text = $"{state.Points:N0} points";
            var upcoming = state.NextRank;
            next.Text = upcoming is null ? "Top rank" : $"{upcoming.Points - state.Points} to {upcoming.Name}";
            // The fraction is the points earned since the current rank's threshold over the gap to
            // the next one. With thresholds 50 and 150 and 72 points, that is 22/100 = 0.22. The
            // double cast avoids integer division, and the top rank shows a full bar.
            meter(upcoming is null ? 1 : (state.Points - current.Points) / (double)(upcoming.Points - current.Points));
        });

        return header;
    }

    private static Path Star() => new()
    {
        Data = (Geometry)Application.Current.FindResource("Star"),
        Stretch = Stretch.Fill,
        Width = 11,
        Height = 16,
        Margin = new(1, 0, 11, 0),
        Fill = CompanionCard.Brush("Petal")
    };

    private FrameworkElement Today(Action serve)
    {
        var page = new StackPanel();
        var date = CompanionCard.Text("", 14, "Dim");
        page.Children.Add(Section("Daily missions", date));

        var missions = new StackPanel();
        page.Children.Add(missions);
        var rows = new List<Action<Mission>>();
        // Four rows are built up front and refilled on each Refresh from that day's missions.
        for (var i = 0; i < 4; i++)
        {
            var label = CompanionCard.Text("", 16, "Blush");
            var count = CompanionCard.Text("", 14, "Dim");
            count.Width = 108;
            count.TextAlignment = TextAlignment.Right;
            var reward = CompanionCard.Text("", 14, "Petal");
            reward.TextAlignment = TextAlignment.Right;
            reward.Width = 78;
            var star = Star();
            var row = new DockPanel { Height = 37 };
            row.Children.Add(star);
            row.Children.Add(Pair(Pair(label, count), reward));
            missions.Children.Add(row);
            rows.Add(job =>
            {
                var done = state.Count(job.Action);
                var company = job.Action is AffectionAction.Company;
                // Company progress is counted in seconds and needs three times the goal, with its
                // reward shown per hour; the others only need the goal itself.
                var reached = done >= job.Goal * (company ? AffectionProgress.CompanyHours : 1);
                label.Text = job.Label;
                star.Fill = CompanionCard.Brush(reached ? "Pink" : "Dim");
                star.Opacity = reached ? 1 : .55;
                // Company seconds print as hours and minutes, e.g. 4350 gives "1h 12m / 3h". Music
                // prints raw seconds. Other counts are capped at the goal, so 5 of 3 shows "3 /
                // 3".
                count.Text = job.Action is AffectionAction.Company
                    ? $"{done / AffectionProgress.Hour}h {done / 60 % 60:00}m / {AffectionProgress.CompanyHours}h"
                    : job.Action is AffectionAction.Music
                        ? $"{done} / 60 sec"
                        : $"{Math.Min(done, job.Goal)} / {job.Goal}";
                reward.Text = reached ? "Done" : company ? $"+{job.Points} / hour" : $"+{job.Points} pt";
                reward.Foreground = CompanionCard.Brush(reached ? "Blush" : "Petal");
            });
        }

        var week = CompanionCard.Text("", 14, "Dim");
        page.Children.Add(Section("Weekly challenge", week));
        var chart = new StackPanel();
        var stamps = CompanionCard.Text("", 15, "Blush");
        var bonus = CompanionCard.Text("", 15, "Petal");
        chart.Children.Add(Pair(stamps, bonus));
        var track = new UniformGrid { Rows = 1, Margin = new(-2, 9, -2, 0) };
        // One segment per weekly stamp; the first WeekCount segments are painted pink on each
        // Refresh.
        for (var i = 0; i < AffectionProgress.WeekGoal; i++)
            track.Children.Add(new Border { Height = 7, CornerRadius = new(2), Margin = new(2, 0, 2, 0) });
        chart.Children.Add(track);
        page.Children.Add(Strip(chart));

        var tea = CompanionCard.Text("", 15, "Blush");
        var button = CompanionCard.Button("Read my leaves");
        button.Margin = new(14, 0, 0, 0);
        button.FontSize = 14;
        button.Click += delegate { serve(); };
        var body = new StackPanel();
        var heading = Head("", 20);
        heading.Foreground = CompanionCard.Brush("Petal");
        body.Children.Add(heading);
        body.Children.Add(tea);
        var serveRow = Strip(Pair(body, button));
        serveRow.Margin = new(0, 16, 0, 0);
        serveRow.Background = CompanionCard.Brush("HoverFill");
        serveRow.BorderBrush = CompanionCard.Brush("Rim");
        serveRow.MinHeight = 84;
        page.Children.Add(serveRow);

        var footer = CompanionCard.Text("", 14, "Petal");
        var furtherRow = Pair(CompanionCard.Text("One stamp a day keeps your streak.", 14, "Dim"), footer);
        furtherRow.Margin = new(0, 16, 0, 0);
        page.Children.Add(furtherRow);

        updates.Add(() =>
        {
            date.Text = state.Day.ToString("dddd, MMM d");
            // Zip stops at the shorter sequence, so rows beyond the number of missions keep their
            // earlier contents.
            foreach (var (set, job) in rows.Zip(AffectionProgress.Missions(state.Day))) set(job);
            week.Text = $"{state.Monday:MMM d} – {state.Monday.AddDays(6):MMM d}";
            stamps.Text = $"One stamp per mission or hour together     {state.WeekCount} / {AffectionProgress.WeekGoal}";
            // Finds the cheapest reward, across all perks, priced above the current points; with
            // 72 points that is the lowest price over 72. MinBy yields null when nothing is left,
            // which selects the "All rewards unlocked" text.
            var further = AffectionProgress.Rewards.Values.SelectMany(items => items)
                .Where(item => item.Points > state.Points).MinBy(item => item.Points);
            footer.Text = further is null ? "All rewards unlocked" : $"Up next   ·   {further.Name} at {further.Points} pt";
            // The 20-point bonus reads as earned only when the count is exactly 8.
            bonus.Text = state.WeekCount is AffectionProgress.WeekGoal ? $"+{AffectionProgress.WeekPrize} earned" : $"+{AffectionProgress.WeekPrize} pt";
            for (var i = 0; i < AffectionProgress.WeekGoal; i++)
                ((Border)track.Children[i]).Background = CompanionCard.Brush(i < state.WeekCount ? "Pink" : "Plum");
            // The button shows only while the state allows serving and tea has not been served
            // yet; otherwise it collapses and frees its space.
            button.Visibility = state.CanServe && !state.TeaServed
                ? Visibility.Visible
                : Visibility.Collapsed;
            heading.Text = state.TeaServed ? "Your tea leaves" : "Tea for two";
            // Three cases: after serving, the fortune; before serving is allowed, the points
            // threshold of the second rank; otherwise an invitation.
            tea.Text = state.TeaServed
                ? state.Fortune
                : !state.CanServe ? $"At {AffectionProgress.Ranks[1].Points} points, I’ll read your tea leaves every day."
                : "I’ve got the kettle on. Fancy a fortune?";
        });
        return page;
    }

    private FrameworkElement Unlocks(Action selected)
    {
        var body = new StackPanel();
        // Builds a titled section per perk with a one-row grid holding a button for each reward,
        // in Rewards order.
        void addGroup(Perk perk, string name)
        {
            var current = CompanionCard.Text("", 14, "Petal");
            body.Children.Add(Section(name, current));
            updates.Add(() => current.Text = "Equipped   ·   " + state.Equipped(perk));
            var grid = new Grid { Margin = new(-3, 0, -3, 0) };
            body.Children.Add(grid);
            foreach (var item in AffectionProgress.Rewards[perk])
            {
                // Each reward gets a star-sized column; "Counter Favorite" gets a 1.55 share, so
                // that button is wider than its siblings.
                grid.ColumnDefinitions.Add(new()
                {
                    Width = new(item.Name is "Counter Favorite" ? 1.55 : 1, GridUnitType.Star)
                });
                var button = CompanionCard.Button("");
                button.Padding = new(1, 5, 1, 5);
                button.Margin = new(3, 0, 3, 0);
                var column = new StackPanel();
                // Only Glow rewards add an emblem preview above the name.
                if (perk is Perk.Glow)
                {
                    var chip = new StartEmblem { Width = 30, Height = 30, Margin = new(0, 3, 0, 3) };
                    chip.SetGlow(item.Name);
                    column.Children.Add(chip);
                }
                var title = CompanionCard.Text(item.Name, 14, "Blush");
                title.TextAlignment = TextAlignment.Center;
                column.Children.Add(title);
                var status = CompanionCard.Text("", 12, "Dim");
                status.TextAlignment = TextAlignment.Center;
                column.Children.Add(status);
                button.Content = column;
                // The button goes in the column just added, so buttons line up with their column
                // definitions.
                Grid.SetColumn(button, grid.ColumnDefinitions.Count - 1);
                grid.Children.Add(button);
                // selected runs only when Equip reports success. The card does not refresh itself
                // here, so the highlight changes on the next Refresh.
                button.Click += (_, _) => { if (state.Equip(perk, item.Name)) selected(); };
                updates.Add(() =>
                {
                    var on = state.Equipped(perk) == item.Name;
                    // A reward stays disabled until points reach its price. Its status reads "On"
                    // when equipped, "Equip" when affordable, or the price.
                    button.IsEnabled = state.Points >= item.Points;
                    Select(button, on);
                    title.Foreground = CompanionCard.Brush(button.IsEnabled ? "Blush" : "Dim");
                    status.Foreground = CompanionCard.Brush(on ? "Petal" : "Dim");
                    status.Text = on ? "On" : button.IsEnabled ? "Equip" : $"{item.Points} pt";
                    AutomationProperties.SetName(button, $"{name}, {item.Name}, {status.Text}");
                });
            }
        }

        addGroup(Perk.Caption, "Caption frame");
        addGroup(Perk.Tint, "Pet tint");
        addGroup(Perk.Title, "Menu title");
        addGroup(Perk.Glow, "Start glow");
        return body;
    }

    private FrameworkElement Journal()
    {
        var page = new StackPanel();
        var first = CompanionCard.Text("", 14, "Dim");
        page.Children.Add(Section("Our time together", first));
        // Four columns and eight stats give two rows of four tiles.
        var stats = new UniformGrid { Columns = 4 };
        page.Children.Add(Strip(stats));
        // Each tile's closure calls value on every Refresh; N0 adds group separators, e.g. 1234
        // becomes "1,234" in English cultures.
        void stat(string title, Func<int> value)
        {
            var tile = new StackPanel { Margin = new(0, 2, 0, 3) };
            var number = CompanionCard.Text("", 21, "Petal");
            var label = CompanionCard.Text(title, 13, "Dim");
            number.TextAlignment = label.TextAlignment = TextAlignment.Center;
            tile.Children.Add(number);
            tile.Children.Add(label);
            stats.Children.Add(tile);
            updates.Add(() => number.Text = value().ToString("N0"));
        }
        stat("Pats", () => state.TotalPats);
        stat("Tosses", () => state.TotalTosses);
        stat("Games", () => state.TotalGames);
        stat("Wins", () => state.TotalWins);
        stat("Trick rounds", () => state.TotalRounds);
        stat("Cups of tea", () => state.Teas);
        stat("Weeks won", () => state.WeeksWon);
        stat("Best streak", () => state.BestStreak);
        var tally = CompanionCard.Text("", 14, "Dim");
        page.Children.Add(Section("Milestones", tally));

        foreach (var rank in AffectionProgress.Ranks)
        {
            var star = Star();
            var name = CompanionCard.Text(rank.Name, 16, "Blush");
            var date = CompanionCard.Text("", 14, "Dim");
            var row = new DockPanel { Height = 31 };
            row.Children.Add(star);
            row.Children.Add(Pair(name, date));
            page.Children.Add(row);
            updates.Add(() =>
            {
                // Whether a rank counts as reached depends on points, not on a stored milestone. A
                // reached rank shows its recorded day if one exists. Otherwise it shows "Before
                // journal" when the start was estimated, or else the first-met date.
                var reached = rank.Points <= state.Points;
                star.Fill = CompanionCard.Brush(reached ? "Pink" : "Plum");
                name.Foreground = CompanionCard.Brush(reached ? "Blush" : "Dim");
                date.Text = !reached ? $"{rank.Points} pt"
                    : state.Milestones.TryGetValue(rank.Name, out var day) ? day.ToString("MMM d, yyyy")
                    : state.EstimatedStart ? "Before journal" : $"{state.FirstMet:MMM d, yyyy}";
            });
        }

        var line = CompanionCard.Text("", 15, "Petal");
        line.Margin = new(0, 9, 0, 0);
        page.Children.Add(line);
        updates.Add(() =>
        {
            line.Text = "“" + state.Rank.Line + "”";
            first.Text = state.EstimatedStart
                ? $"Known by {state.FirstMet:MMM d, yyyy}"
                : $"First met {state.FirstMet:MMM d, yyyy}";
            // Uses the same 1-based rank position as the header's bond number.
            tally.Text = $"{Array.IndexOf(AffectionProgress.Ranks, state.Rank) + 1} of {AffectionProgress.Ranks.Length} reached";
        });
        return page;
    }

    /// <summary>
    /// A lazy iterator: each card is built, and filled by its constructor's Refresh, at the moment
    /// it is yielded. The state object changes between yields, so a later Refresh on an earlier
    /// card would show the later values.
    /// </summary>
    internal static IEnumerable<(string Name, FrameworkElement View)> Previews()
    {
        // No-op callbacks, so clicks in a preview change nothing outside the state.
        static FrameworkElement card(int page, AffectionProgress progress) =>
            new AffectionPanel(progress, () => { }, () => { }, page).Card;

        var day = new DateOnly(2026, 12, 10);
        var state = new AffectionProgress
        {
            Day = day,
            FirstMet = day.AddDays(-14),
            Streak = 6,
            BestStreak = 8,
            LastMission = day,
            Points = 72,
            WeekCount = 6,
            WeeksWon = 1,
            Pats = 2,
            GamesPlayed = 1,
            Wins = 1,
            MusicSeconds = 30,
            CompanySeconds = 4350,
            TotalPats = 41,
            TotalGames = 19,
            TotalWins = 12,
            TotalTosses = 8,
            TotalRounds = 4,
            Teas = 7,
            Caption = "Mint",
            Tint = "Berry",
            Title = "Counter Favorite",
            Glow = "Peach",
            Milestones = { ["Familiar Face"] = day.AddDays(-12), ["House Regular"] = day.AddDays(-5) }
        };
        yield return ("affection", card(0, state));
        yield return ("affection-unlocks", card(1, state));
        // ServeTea runs before the fortune and journal cards are built, so they are built from the
        // state after serving.
        state.ServeTea(day);
        yield return ("affection-fortune", card(0, state));
        yield return ("affection-journal", card(2, state));
        // The music and company seconds equal the Today targets: 60 shows "60 / 60 sec" and 10800
        // shows "3h 00m / 3h". Eight stamps also mark the weekly bonus as earned.
        state.Points = 302;
        state.WeekCount = 8;
        state.Pats = 3;
        state.MusicSeconds = 60;
        state.CompanySeconds = 10800;
        yield return ("affection-max", card(0, state));
        // A fresh state, rolled one day past the sample day, gives the first-run card; the earlier
        // cards keep the old state object.
        state = new();
        state.RollTo(day.AddDays(1));
        yield return ("affection-first", card(0, state));
    }
}
