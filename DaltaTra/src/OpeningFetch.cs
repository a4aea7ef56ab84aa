/*
 * Downloads the screensaver's opening video when it is needed. EnsureAsync gives every caller the
 * same running Run task; Run streams the response into a .part file while hashing it, then moves
 * it to Target only if the hash matches Sha256. On any failure it logs, deletes the partial file
 * and returns false.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DaltaTra;

/// <summary>Downloads the English opening video for the screensaver on first need and checks it
/// against a known SHA-256 before putting it in place.</summary>
internal static class OpeningFetch
{
    public const string Url = "https://media.example/femmesoule/opening_en.mp4";
    public const string Sha256 = "3fa300817f7a11313616ba2a15ac6532c5d9fb3531c2098c23875c90f2882423";

    public static string Target => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FemmeSeltabex", "video", "opening_en.mp4");

    private static Task<bool>? running;

    /// <summary>True once there's something playable on disk; a video already at the
    /// screensaver's path counts.</summary>
    public static Task<bool> EnsureAsync(Action<int>? progress = null) =>
        running ??= Run(progress);

    /// <summary>
    /// The finally clears running, so a failed attempt can be retried and a later call starts
    /// afresh.
    /// </summary>
    private static async Task<bool> Run(Action<int>? progress)
    {
        // Yielding first returns the task to EnsureAsync before any of the body runs, so the
        // finally below clears running only after it was stored, even when no other await is met.
        await Task.Yield();
        try
        {
            if (File.Exists(Saver.VideoPath)) return true;
            Directory.CreateDirectory(Path.GetDirectoryName(Target)!);
            // Writing to a separate .part file means Target only ever receives a complete file
            // that passed the hash check.
            var part = Target + ".part";
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("SeltabexBell/" + Updater.CurrentText);
            using var response = await http.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            long got = 0;
            int last = -1;
            using (var src = await response.Content.ReadAsStreamAsync())
            using (var dst = File.Create(part))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1 << 16];
                int n;
                while ((n = await src.ReadAsync(buffer)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n));
                    sha.AppendData(buffer, 0, n);
                    got += n;
                    // Percent is reported only when it changes, and stays 0 when the server sends
                    // no length. Example: 25,000,000 of 50,000,000 bytes gives 50.
                    var pct = total > 0 ? (int)(got * 100 / total) : 0;
                    if (pct != last) { last = pct; progress?.Invoke(pct); }
                }
                // The hash covers exactly the bytes written. Throwing inside the using block
                // closes the file before the catch tries to delete it.
                if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("opening download failed its checksum");
            }
            File.Move(part, Target, overwrite: true);
            return true;
        }
        catch (Exception ex)
        {
            Paths.Log($"opening fetch: {ex.Message}");
            // Deleting may fail if the file was never created; that is ignored.
            try { File.Delete(Target + ".part"); } catch { /* already gone */ }
            return false;
        }
        finally { running = null; }
    }
}
