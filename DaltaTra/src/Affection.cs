/*
 * Holds the pet's bond record for the running shell. The constructor loads the AffectionProgress
 * from affection.json under Paths.Data, and every change is written back through a temporary file
 * that is then moved over the old one; preview mode starts from an empty record and reads and
 * writes nothing. Record counts an action, Start runs a minute timer that adds company time while
 * she is out and bar-music time from App.BarMusicTime, and Open shows the one affection card. A
 * rank reached by any of these has her say the rank's line. Caption, Glow and Tint are the
 * equipped perks that the speech bubble, the start glow and the pet read.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace DaltaTra;

/// <summary>
/// The bond between you and Femme Seltabex: missions, points and unlocks, kept on disk.
/// </summary>
internal sealed class Affection
{
    private readonly App app;
    private readonly AffectionProgress state;
    /// <summary>
    /// Each tick counts the minute just gone: company when she was out, and the bar music played
    /// since the last tick.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// BarMusicTime at the last tick, so each tick adds only the music played since.
    /// </summary>
    private TimeSpan music;
    private Window? window;
    private AffectionPanel? panel;

    private static string Store => Path.Combine(Paths.Data, "affection.json");

    internal Affection(App app)
    {
        this.app = app;
        state = Paths.Preview ? new AffectionProgress() : Load(Store);
        timer.Tick += (_, _) => Tick();
    }

    /// <summary>The caption frame worn by her speech bubble.</summary>
    internal string Caption => state.Equipped(Perk.Caption);
    /// <summary>The start button's glow.</summary>
    internal string Glow => state.Equipped(Perk.Glow);
    /// <summary>The tint laid over her frames.</summary>
    internal string Tint => state.Equipped(Perk.Tint);

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>Counts one action (or an amount of seconds) toward today's missions.</summary>
    internal void Record(AffectionAction action, int amount = 1)
    {
        var rank = state.Rank;
        if (state.Record(Today, action, amount)) Changed(rank);
    }

    internal void Start()
    {
        // Music played before the timer started is not counted.
        music = app.BarMusicTime;
        timer.Start();
    }

    internal void Stop()
    {
        timer.Stop();
        window?.Close();
    }

    /// <summary>Shows the affection card, or brings the open one forward.</summary>
    internal void Open()
    {
        if (window != null) { window.Activate(); return; }
        // Rolled first, so the card shows today's missions and not the last day she saw you.
        if (state.RollTo(Today)) Save();
        AffectionPanel? card = null;
        card = new AffectionPanel(state,
            selected: () => { Save(); card?.Refresh(); app.RefreshStartGlow(); },
            serve: () =>
            {
                if (!state.ServeTea(Today)) return;
                Save();
                card?.Refresh();
                // She reads the leaves aloud, as well as on the card.
                app.Pet?.Note(state.Fortune, 8);
            });
        panel = card;
        window = CompanionCard.Window("Affection", card.Card);
        window.Closed += (_, _) => { window = null; panel = null; };
        window.Show();
    }

    private void Tick()
    {
        var rank = state.Rank;
        bool changed = false;
        // Company counts only while she is on the desktop, not hidden away or tucked at the edge.
        if (app.Pet is { IsVisible: true, IsTucked: false })
            changed |= state.Company(Today, (int)timer.Interval.TotalSeconds);
        var now = app.BarMusicTime;
        // The music clock never runs backwards; a smaller value means a new box, so start over.
        if (now < music) music = TimeSpan.Zero;
        var seconds = (int)(now - music).TotalSeconds;
        if (seconds > 0)
        {
            // Whole seconds are taken; the remainder waits for the next tick.
            music += TimeSpan.FromSeconds(seconds);
            changed |= state.Record(Today, AffectionAction.Music, seconds);
        }
        if (changed) Changed(rank);
    }

    /// <summary>
    /// Saves, refreshes an open card and, when the points crossed into a new rank, has her say the
    /// rank's line.
    /// </summary>
    private void Changed(BondRank before)
    {
        Save();
        panel?.Refresh();
        var rank = state.Rank;
        if (rank == before) return;
        app.RefreshStartGlow();
        if (app.Pet is not { IsVisible: true } pet) return;
        // A spoken line would replace the rank's line in her bubble, so she cheers without one.
        pet.Play(PetRoutines.Cheers().Select(s => s with { Talk = null }));
        pet.Note(rank.Name + "! " + rank.Line, 8);
    }

    private void Save()
    {
        if (Paths.Preview) return;
        Save(state, Store);
    }

    /// <summary>
    /// A missing file gives a fresh record; an unreadable one is logged and also starts fresh.
    /// </summary>
    internal static AffectionProgress Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AffectionProgress>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            Paths.Log("affection: " + e.Message);
        }
        return new();
    }

    /// <summary>
    /// Written to a temporary file and then moved over the old one, so an interrupted write keeps
    /// the previous record. Failures are logged.
    /// </summary>
    internal static void Save(AffectionProgress state, string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state));
            File.Move(tmp, path, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Paths.Log("save affection: " + e.Message);
        }
    }
}
