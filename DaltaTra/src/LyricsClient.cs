/*
 * Fetches lyrics for a title and artist from the lrclib service and keeps any text it finds in a
 * cache file named by a hash of the two. Find reads the cache first, then asks the service twice
 * at most, pausing briefly before each request. Fetch shares one retryAfter time across all calls,
 * so after a 429 reply every request throws until that time has passed.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaTra;

// The API asks for a user agent so they can tell whose traffic it is.
// /get is the exact match, /search a fallback.
internal static class LyricsClient
{
    static readonly HttpClient client;
    static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    static LyricsClient()
    {
        // A redirect is not followed, so a 3xx reply fails in EnsureSuccessStatusCode.
        client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = new Uri("https://lrclib.net/api/"),
            Timeout = TimeSpan.FromSeconds(10),
            MaxResponseContentBufferSize = 2_000_000,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SeltabexBell/0.2.0");
    }

    /// <summary>
    /// Text prefers synced lyrics and falls back to plain ones when the synced field is null or
    /// blank.
    /// </summary>
    sealed record Song(string TrackName, string ArtistName, string? SyncedLyrics, string? PlainLyrics)
    { public string? Text => string.IsNullOrWhiteSpace(SyncedLyrics) ? PlainLyrics : SyncedLyrics; }

    static async Task<T?> Fetch<T>(string path, CancellationToken token) where T : class
    {
        // While the wait runs, the call throws without touching the network, the same exception
        // type a failed request gives.
        if (DateTimeOffset.UtcNow < retryAfter) throw new HttpRequestException();
        using HttpResponseMessage response = await client.GetAsync(path, token);
        // 400 and 404 mean no lyrics and return null rather than throwing.
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound) return null;
        // An absolute Retry-After date wins, then a delay, then one minute;
        // EnsureSuccessStatusCode still throws for this reply.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            retryAfter = response.Headers.RetryAfter?.Date ??
                DateTimeOffset.UtcNow.Add(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1));
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(token), json);
    }

    static DateTimeOffset retryAfter;

    // Cached lyrics never ask the service again; only a found match is written to disk.
    internal static async Task<string?> Find(string? title, string? artist, CancellationToken token)
    {
        if (Paths.Preview || string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(artist))
            return null;
        string folder = Path.Combine(Paths.Data, "Lyrics");
        // The \0 separator keeps "ab"+"c" and "a"+"bc" apart, and the hex digest makes a
        // 64-character file name.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(title + "\0" + artist));
        string file = Path.Combine(folder, Convert.ToHexString(digest) + ".lrc");
        try
        {
            if (File.Exists(file))
            {
                var cached = await File.ReadAllTextAsync(file, token);
                // A blank cache file counts as missing, and read errors fall through to the
                // network.
                if (!string.IsNullOrWhiteSpace(cached)) return cached;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }

        string query = "?track_name=" + Uri.EscapeDataString(title) + "&artist_name=" + Uri.EscapeDataString(artist);
        await Task.Delay(350, token);
        string? lyrics = (await Fetch<Song>("get" + query, token))?.Text;
        if (string.IsNullOrWhiteSpace(lyrics))
        {
            await Task.Delay(300, token);
            Song[]? songs = await Fetch<Song[]>("search" + query, token);
            // An exact title match ranks first, then an exact artist, then synced over plain.
            lyrics = songs?.Where(s => !string.IsNullOrWhiteSpace(s.Text))
                .OrderByDescending(s => string.Equals(s.TrackName, title, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(s => string.Equals(s.ArtistName, artist, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(s => !string.IsNullOrWhiteSpace(s.SyncedLyrics))
                .FirstOrDefault()?.Text;
        }
        if (string.IsNullOrWhiteSpace(lyrics)) return null;
        // The text is written to a unique temp file and moved over the cache file, so that file is
        // only ever replaced by a fully written one.
        string temp = file + "." + Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(temp, lyrics, token);
            // A cancel after writing skips the move, and the finally block removes the temp file.
            token.ThrowIfCancellationRequested();
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        finally { try { File.Delete(temp); } catch { } }
        return lyrics;
    }
}
