/*
 * The shell's audio and input decisions that touch no Windows type: BeatTracker on synthetic
 * click tracks, silence and noise fed as the beat listener feeds it; KeyHook.Decide over key
 * sequences; VolumeWheel.Owns and SessionVolume.Plays, which pick the audio sessions a task's wheel
 * and the beat listener act on; and UsbDrives.Group, whose records
 * Eject matches again.
 */
using DaltaTra;
using Xunit;
using Verdict = DaltaTra.KeyHook.Verdict;

namespace Seltabex.Tests;

public sealed class ShellAudioInputTests
{
    private const int Rate = 48000, Packet = 480;

    /// <summary>
    /// Feeds a segment in the listener's 480-sample packets: a decaying 60 Hz kick every 60/bpm
    /// seconds from offset (none when bpm is 0), plus white noise when given; after runs after
    /// each packet.
    /// </summary>
    private static void Feed(BeatTracker tracker, double seconds, double bpm, double offset = 0,
        Random? noise = null, Action? after = null)
    {
        var chunk = new float[Packet];
        for (int at = 0; at < seconds * Rate; at += Packet)
        {
            for (int i = 0; i < Packet; i++)
            {
                double t = (double)(at + i) / Rate, x = 0;
                if (bpm > 0 && t >= offset)
                {
                    double since = (t - offset) % (60 / bpm);
                    if (since < 0.15) x = 0.8 * Math.Exp(-since / 0.04) * Math.Sin(2 * Math.PI * 60 * since);
                }
                if (noise != null) x += 0.3 * (2 * noise.NextDouble() - 1);
                chunk[i] = (float)x;
            }
            tracker.Feed(chunk);
            after?.Invoke();
        }
    }

    /// <summary>How far, in seconds, the tracker's beat now is from the track's own beat.</summary>
    private static double PhaseError(BeatTracker tracker, double trackBpm, double offset, double start = 0)
    {
        var now = tracker.Seconds;
        Assert.True(tracker.TryBeat(now, out var beat, out var bpm));
        double expected = (now - start - offset) * trackBpm / 60, d = beat - expected;
        d -= Math.Round(d);
        return Math.Abs(d) * 60 / bpm;
    }

    [Theory]
    [InlineData(128, 0.137)]
    // A tempo whose refined peak lies off the first lag's multiple, and one whose beat splits
    // over two whole frames while its half tempo does not.
    [InlineData(75.5, 0.31)]
    [InlineData(156, 0.0)]
    public void TrackerLocksOnTempoAndPhase(double trackBpm, double offset)
    {
        var tracker = new BeatTracker(Rate);
        Feed(tracker, 10, trackBpm, offset);
        Assert.True(tracker.Locked);
        Assert.True(tracker.TryBeat(tracker.Seconds, out _, out var bpm));
        Assert.InRange(bpm, trackBpm * 0.99, trackBpm * 1.01);
        Assert.InRange(PhaseError(tracker, trackBpm, offset), 0, 0.02);
    }

    [Fact]
    public void SilenceAndNoiseNeverLock()
    {
        var tracker = new BeatTracker(Rate);
        Feed(tracker, 8, 0, after: () => Assert.False(tracker.Locked));
        Feed(tracker, 20, 0, noise: new Random(7), after: () => Assert.False(tracker.Locked));
        Assert.False(tracker.TryBeat(tracker.Seconds, out _, out _));
    }

    [Fact]
    public void GapUnlocksAndTheCountGoesOnAfterIt()
    {
        var tracker = new BeatTracker(Rate);
        double last = 0;
        Feed(tracker, 10, 120, 0.05, after: () => { if (tracker.TryBeat(tracker.Seconds, out var b, out _)) last = b; });
        Assert.True(tracker.Locked);
        Feed(tracker, 3, 0);
        Assert.False(tracker.Locked);
        double resumed = tracker.Seconds, first = -1;
        Feed(tracker, 10, 100, 0.2, after: () =>
        {
            if (tracker.TryBeat(tracker.Seconds, out var b, out _) && first < 0) first = b;
        });
        Assert.True(tracker.Locked);
        Assert.True(first >= last, $"beat {first} after the gap, {last} before it");
        Assert.True(tracker.TryBeat(tracker.Seconds, out _, out var bpm));
        Assert.InRange(bpm, 99, 101);
        Assert.InRange(PhaseError(tracker, 100, 0.2, resumed), 0, 0.02);
    }

    /// <summary>One key through Decide; the switcher answers claims and counts how often it was asked.</summary>
    private static Verdict Key(ref KeyHook.WinTap win, int vk, bool down, ref int asked, bool ours = false,
        bool holding = false, bool heldDown = false, bool winOpensStart = true, bool claims = false)
    {
        int count = asked;
        var verdict = KeyHook.Decide(ref win, vk, down, ours, holding, heldDown, winOpensStart, () => { count++; return claims; });
        asked = count;
        return verdict;
    }

    [Theory]
    [InlineData(0x5B, true)]
    [InlineData(0x5B, false)]
    public void LoneWindowsTapOpensStartWhenTheSettingIsOn(int vk, bool setting)
    {
        var win = default(KeyHook.WinTap);
        int asked = 0;
        Assert.Equal(Verdict.Pass, Key(ref win, vk, true, ref asked, winOpensStart: setting));
        Assert.Equal(Verdict.Pass, Key(ref win, vk, true, ref asked, winOpensStart: setting)); // auto-repeat
        Assert.Equal(setting ? Verdict.OpenStart : Verdict.Pass, Key(ref win, vk, false, ref asked, winOpensStart: setting));
        Assert.Equal(0, asked);
    }

    [Fact]
    public void WindowsChordsAndOurOwnKeysPass()
    {
        var win = default(KeyHook.WinTap);
        int asked = 0;
        // Win+E: the release passes, even after an auto-repeated Win down.
        Assert.Equal(Verdict.Pass, Key(ref win, 0x5B, true, ref asked));
        Assert.Equal(Verdict.Pass, Key(ref win, 0x45, true, ref asked));
        Assert.Equal(Verdict.Pass, Key(ref win, 0x5B, true, ref asked));
        Assert.Equal(Verdict.Pass, Key(ref win, 0x45, false, ref asked));
        Assert.Equal(Verdict.Pass, Key(ref win, 0x5B, false, ref asked));
        Assert.Equal(2, asked);
        // A Windows tap the shell injects (SendWinCombo) never opens Start, and our keys are never
        // held or offered to the switcher.
        Assert.Equal(Verdict.Pass, Key(ref win, 0x5B, true, ref asked, ours: true));
        Assert.Equal(Verdict.Pass, Key(ref win, 0x5B, false, ref asked, ours: true));
        Assert.Equal(Verdict.Pass, Key(ref win, 0x09, true, ref asked, ours: true, holding: true, claims: true));
        Assert.Equal(Verdict.Pass, Key(ref win, 0x09, false, ref asked, ours: true, heldDown: true, holding: true, claims: true));
        Assert.Equal(2, asked);
        // The next typed tap opens Start again.
        Key(ref win, 0x5B, true, ref asked);
        Assert.Equal(Verdict.OpenStart, Key(ref win, 0x5B, false, ref asked));
    }

    [Fact]
    public void HeldTypingAndTheSwitchersClaims()
    {
        var win = default(KeyHook.WinTap);
        int asked = 0;
        Assert.Equal(Verdict.Hold, Key(ref win, 0x41, true, ref asked, holding: true, claims: true));
        Assert.Equal(Verdict.Hold, Key(ref win, 0x41, false, ref asked, holding: true, heldDown: true, claims: true));
        Assert.Equal(0, asked);
        // The release of a key pressed before the hold began goes to the switcher as usual.
        Assert.Equal(Verdict.Pass, Key(ref win, 0x42, false, ref asked, holding: true));
        Assert.Equal(Verdict.Swallow, Key(ref win, 0x42, false, ref asked, holding: true, claims: true));
        // Windows keys are never held.
        Assert.Equal(Verdict.Pass, Key(ref win, 0x5B, true, ref asked, holding: true));
        Assert.Equal(Verdict.OpenStart, Key(ref win, 0x5B, false, ref asked, holding: true));
        Assert.Equal(Verdict.Swallow, Key(ref win, 0x09, true, ref asked, claims: true));
        Assert.Equal(Verdict.Pass, Key(ref win, 0x09, false, ref asked));
        Assert.Equal(4, asked);
    }

    [Theory]
    [InlineData(10u, true)]  // a root
    [InlineData(12u, true)]  // its grandchild
    [InlineData(40u, false)] // another task's process, though the root started it
    [InlineData(41u, false)] // whose child is that task's too
    [InlineData(50u, false)] // a cycle in the parents
    [InlineData(70u, false)] // an orphan
    [InlineData(0u, false)]
    public void TaskOwnsItsRootsAndTheirDescendants(uint pid, bool owned)
    {
        var parents = new Dictionary<uint, uint> { [11] = 10, [12] = 11, [40] = 10, [41] = 40, [50] = 51, [51] = 50, [70] = 99 };
        Assert.Equal(owned, VolumeWheel.Owns(pid, [10], [40], parents));
    }

    private const string ZuneSession = @"{0.0.0.00000000}.{5c2d9b8e-0e2a-4d56-a4ee-4b2f8b7c1a11}|\Device\HarddiskVolume3\Program Files\WindowsApps\Microsoft.ZuneMusic_11.2404.0.0_x64__8wekyb3d8bbwe\Music.UI.exe%b{00000000-0000-0000-0000-000000000000}";
    private const string ChromeSession = @"{0.0.0.00000000}.{5c2d9b8e-0e2a-4d56-a4ee-4b2f8b7c1a11}|\Device\HarddiskVolume3\Program Files\Google\Chrome\Application\chrome.exe%b{00000000-0000-0000-0000-000000000000}";

    [Theory]
    [InlineData("Spotify.exe", "spotify.exe", "", true)]
    [InlineData("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify", "Spotify.exe", "", true)]
    [InlineData("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", "Music.UI.exe", ZuneSession, true)]
    [InlineData("Spotify.exe", "chrome.exe", ChromeSession, false)]
    [InlineData("Microsoft.ZuneMusic_8wekyb3d8bbwe!Microsoft.ZuneMusic", "chrome.exe", ChromeSession, false)]
    [InlineData("", "", ChromeSession, false)]
    public void SessionPlaysForTheMediaApp(string app, string exe, string identity, bool plays) =>
        Assert.Equal(plays, SessionVolume.Plays(app, exe, identity));

    [Fact]
    public void UsbVolumesGroupPerDeviceInLetterOrder()
    {
        (string, string, string, uint)[] volumes =
        [
            ("G:", " ", @"USB\VID_0781&PID_5581\C", 7),
            ("F:", "Backup", @"USB\VID_0781&PID_5581\A", 3),
            ("E:", "", @"USB\VID_0951&PID_1666\B", 5),
            ("D:", "", @"USB\VID_0781&PID_5581\A", 3),
        ];
        UsbDrives.Drive[] expected =
        [
            new("D:, F:", "Backup", @"USB\VID_0781&PID_5581\A", 3),
            new("E:", "USB drive", @"USB\VID_0951&PID_1666\B", 5),
            new("G:", "USB drive", @"USB\VID_0781&PID_5581\C", 7),
        ];
        Assert.Equal(expected, UsbDrives.Group(volumes));
        Assert.Equal(expected, UsbDrives.Group(volumes.Reverse()));
    }
}
