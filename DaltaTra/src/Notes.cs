/*
 * A dispatcher timer first fires after 20 seconds, then every 30. Each tick fetches the feed and
 * asks NoteFeed.Due for one note, checked against the ids in notes-seen.txt. It then records that
 * id and has the pet play a step and show the text.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Threading;

namespace DaltaTra;

// Shows each note from the site's feed once, in the pet's bubble.
internal sealed class Notes
{
    public const string Feed = "https://notes.example/notes.json";

    private readonly App app;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(20) };

    public Notes(App app)
    {
        this.app = app;
        timer.Tick += async (_, _) => { timer.Interval = TimeSpan.FromSeconds(30); await Check(); };
        timer.Start();
    }

    private async Task Check()
    {
        var pet = app.Pet;
        // Nothing is fetched while the pet is absent or hidden, while an app is in fullscreen, or
        // when App.Quiet is set.
        if (pet is null || !pet.IsVisible || app.InFullscreen || App.Quiet) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SeltabexBell/" + Updater.CurrentText);
            // No cache.
            var json = await http.GetStringAsync(Feed + "?t=" + DateTime.UtcNow.Ticks);
            if (!json.TrimStart().StartsWith("{")) return; // not JSON
            var seen = new HashSet<string>(File.Exists(SeenPath) ? File.ReadAllLines(SeenPath) : []);
            if (NoteFeed.Due(json, seen, DateTimeOffset.Now) is not { } note) return;
            // The id is appended before the pet speaks, so a note counts as seen even if showing
            // it fails.
            File.AppendAllLines(SeenPath, [note.Id]);
            pet.Play([new PetStep("suggest1", 1, 0, false)]);
            // Display time grows with length: a 90-character note gets 6 + 90/15 = 12.0.
            pet.Note(note.Text, 6.0 + note.Text.Length / 15.0);
        }
        catch (HttpRequestException) { } // no network
        catch (Exception e) { Paths.Log("notes: " + e.Message); }
    }

    private static string SeenPath => Path.Combine(Paths.Data, "notes-seen.txt");
}
