/*
 * Runs the shell's non-WPF feature rules on Linux: the update feed check and the archive check on a
 * real file, the updater's wording and skip matching, the screensaver's choice of the installed
 * video over the downloaded one, the soundtrack's song endings, the AI hook merges (install then
 * remove gives back the user's text) with the pet's reading of agent events and the hook pipe's
 * name, and the reminders: the sentence grammar, the due instant across time zone changes, and
 * marking a reminder done in the desk's saved file.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DaltaTra;
using Xunit;

namespace Seltabex.Tests;

/// <summary>
/// xUnit builds a new instance for each test and calls Dispose after it, so each reminder test
/// starts without a saved desk left by an earlier one.
/// </summary>
public sealed class ShellFeaturesTests : IDisposable
{
    /// <summary>
    /// The saved reminders file that Reminders.Activate rewrites; the desk tests write it with
    /// SaveDesk and read it back with SavedIds.
    /// </summary>
    private static readonly string Desk = Path.Combine(Paths.Data, "reminders.json");

    public void Dispose()
    {
        // File.Delete is silent when a file is missing but throws DirectoryNotFoundException when
        // its folder is, so a run that never made the data folder returns here.
        if (!Directory.Exists(Paths.Data)) return;
        File.Delete(Desk);
        // The temporary sibling is removed too, so a failing done test cannot leave one behind for
        // the next run.
        File.Delete(Desk + ".tmp");
    }

    // Updates

    private static readonly string Hello = Convert.ToHexString(SHA256.HashData("hello"u8)).ToLowerInvariant();

    /// <summary>A release feed for a five-byte "hello" archive, with one field replaced or (null) left out.</summary>
    private static string Feed(string field = "", string? value = "")
    {
        // Values are raw JSON fragments: strings carry their own quotes and size stays a bare
        // number, so a row can pass malformed text straight through.
        var fields = new Dictionary<string, string?>
        {
            ["version"] = "\"2.1.0\"", ["url"] = "\"https://mirror.updates.example/kit/2.1.0.zip\"",
            ["size"] = "5", ["sha256"] = $"\"{Hello}\"", ["notes"] = "\"Tray fix\"",
        };
        // A null value stays in the dictionary but the Where below drops it; for example,
        // Feed("size", null) yields an object with no size key.
        if (field != "") fields[field] = value;
        // Joins the fields as "key":value pairs inside braces, in the dictionary's order.
        return "{" + string.Join(",", fields.Where(f => f.Value != null).Select(f => $"\"{f.Key}\":{f.Value}")) + "}";
    }

    [Fact]
    public async Task AReleaseIsParsedThenItsDownloadIsVerifiedOnDisk()
    {
        var release = UpdateRelease.Parse(Feed());
        Assert.Equal(new Version(2, 1, 0), release.Version);
        Assert.Equal("mirror.updates.example", release.Url.Host);
        // Compared as one tuple so a mismatch shows all three values together.
        Assert.Equal((5L, Hello, "Tray fix"), (release.Size, release.Sha256, release.Notes));

        // The folder name gets a random suffix after the prefix and is deleted recursively in the
        // finally block.
        var dir = Directory.CreateTempSubdirectory("update").FullName;
        try
        {
            // Each call overwrites the same kit.zip, and await using closes the stream at the end
            // of the call, before the next one writes.
            async Task<bool> Verify(string content)
            {
                var zip = Path.Combine(dir, "kit.zip");
                File.WriteAllText(zip, content);
                await using var file = File.OpenRead(zip);
                return await release.VerifyAsync(file);
            }
            // The feed's hash is lower case and ToHexString's upper case: case is ignored.
            Assert.True(await Verify("hello"));
            // Same five bytes in length but different content, so only the hash can refuse it.
            Assert.False(await Verify("jello"));
            // Six bytes, so both the feed's size of 5 and the hash disagree.
            Assert.False(await Verify("hello!"));
        }
        finally { Directory.Delete(dir, true); }
    }

    /// <summary>
    /// Each row breaks one field: versions with two or four parts or a leading zero; URLs over
    /// http, on another host, with a port, with user info, or relative; a missing size; a short
    /// hash; and a 64-character hash ending in 'g', which is not a hex digit.
    /// </summary>
    [Theory]
    [InlineData("version", "\"2.1\"")]
    [InlineData("version", "\"2.1.0.4\"")]
    [InlineData("version", "\"02.1.0\"")]
    [InlineData("url", "\"http://primary.updates.example/k.zip\"")]
    [InlineData("url", "\"https://updates.example.net/k.zip\"")]
    [InlineData("url", "\"https://primary.updates.example:8443/k.zip\"")]
    [InlineData("url", "\"https://me@primary.updates.example/k.zip\"")]
    [InlineData("url", "\"/k.zip\"")]
    [InlineData("size", null)]
    [InlineData("sha256", "\"abc\"")]
    [InlineData("sha256", "\"2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b982g\"")]
    public void AReleaseWithAnyBadFieldIsRefused(string field, string? value) =>
        Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(Feed(field, value)));

    /// <summary>
    /// Truncated JSON and a bare null are both reported as InvalidDataException, the same type the
    /// field checks throw.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":")]
    [InlineData("null")]
    public void AMalformedFeedIsRefused(string json) => Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(json));

    [Fact]
    public void UpdateFailuresAreWordedByTheirCauseAndSkipsMatchTheFirstThreeParts()
    {
        (Exception, string)[] causes =
        [
            (new InvalidDataException(), "The release details"), (new HttpRequestException(), "Couldn’t reach"),
            (new UnauthorizedAccessException(), "Seltabex can’t write"),
            (new FileNotFoundException(), "Couldn’t save"), (new InvalidOperationException(), "Couldn’t prepare"),
        ];
        // Only the opening words of each message are pinned, so the rest of the wording can change
        // freely.
        foreach (var (error, words) in causes) Assert.StartsWith(words, UpdateNotice.Failure(error));

        var version = new Version(2, 1, 0);
        Assert.True(UpdateNotice.Matches("2.1.0", version));
        Assert.True(UpdateNotice.Matches("2.1.0.7", version));
        Assert.False(UpdateNotice.Matches("2.1", version));
        Assert.False(UpdateNotice.Matches("2.1.1", version));
        Assert.False(UpdateNotice.Matches(null, version));
    }

    // Screensaver

    [Fact]
    public void TheSaverPlaysTheInstalledVideoOverTheDownloadedOne()
    {
        var installed = Path.Combine(AppContext.BaseDirectory, "Assets", "video", "opening_en.mp4");
        // While no installed video exists, the saver falls back to the downloaded target.
        Assert.Equal(OpeningFetch.Target, Saver.VideoPath);
        Directory.CreateDirectory(Path.GetDirectoryName(installed)!);
        // An empty file is enough, so presence decides the choice, not content.
        File.WriteAllText(installed, "");
        // Deleted in finally so later runs see the fallback path again.
        try { Assert.Equal(installed, Saver.VideoPath); }
        finally { File.Delete(installed); }
    }

    // Soundtrack

    [Theory]
    [InlineData(true, "one", 0, false, "Bow")]
    [InlineData(false, "one", 5, true, "Replay")]
    [InlineData(false, "all", 1, true, "Replay")]
    [InlineData(false, "off", 2, true, "Stop")]
    [InlineData(false, "off", 2, false, "Advance")]
    [InlineData(false, "all", 3, true, "Advance")]
    public void ASongEndsByTheSoundtrackRules(bool lastSong, string repeat, int passes, bool atEnd, string ending) =>
        Assert.Equal(ending, Soundtrack.End(lastSong, repeat, passes, atEnd).ToString());

    // AI hooks

    private const string Command = "powershell.exe -NoProfile -EncodedCommand QgBlAGwAbAA=";

    /// <summary>A user's Claude settings with a hook of their own, as the merge writes JSON.</summary>
    private const string Claude = """
        {
          "model": "opus",
          "hooks": {
            "Stop": [
              {
                "hooks": [
                  {
                    "type": "command",
                    "command": "say done"
                  }
                ]
              }
            ]
          }
        }

        """;

    [Fact]
    public void ClaudeHooksInstallBesideTheUsersAndRemoveToTheOriginalText()
    {
        // Install mode, passing the user's settings text and the hook command.
        var installed = AiHookMerge.Claude(Claude, Command, true);
        var hooks = JsonDocument.Parse(installed).RootElement.GetProperty("hooks");
        // Flattens every group's inner hooks for one event into their command strings; an event
        // that is absent yields an empty array.
        string[] Commands(string name) => hooks.TryGetProperty(name, out var groups)
            ? groups.EnumerateArray().SelectMany(g => g.GetProperty("hooks").EnumerateArray()).Select(h => h.GetProperty("command").GetString()!).ToArray()
            : [];
        // The user's hook keeps its place and ours is appended after it.
        Assert.Equal(["say done", Command], Commands("Stop"));
        Assert.Equal([Command], Commands("PermissionRequest"));
        Assert.Equal([Command], Commands("Notification"));
        // The first Notification group carries the matcher permission_prompt.
        Assert.Equal("permission_prompt", hooks.GetProperty("Notification")[0].GetProperty("matcher").GetString());
        Assert.Empty(Commands("PreToolUse"));
        // A second install changes nothing.
        Assert.Equal(installed, AiHookMerge.Claude(installed, Command, true));

        // Removal gives back the exact starting text, including indentation and the final newline.
        // That works because the Claude constant is already in the layout the merge writes.
        Assert.Equal(Claude, AiHookMerge.Claude(installed, Command, false));
    }

    [Fact]
    public void ClaudeMergeRules()
    {
        // An entry from an earlier release is pruned; the user's hook in its group stays.
        var old = """{ "hooks": { "PreToolUse": [ { "hooks": [ { "command": "mine" }, { "command": "%C" } ] } ] } }""".Replace("%C", Command);
        // The old file has our command inside a group under PreToolUse, an event this release no
        // longer installs.
        var pre = JsonDocument.Parse(AiHookMerge.Claude(old, Command, true)).RootElement.GetProperty("hooks").GetProperty("PreToolUse");
        Assert.Equal("mine", pre[0].GetProperty("hooks")[0].GetProperty("command").GetString());
        // Only the user's entry is left in that group.
        Assert.Equal(1, pre[0].GetProperty("hooks").GetArrayLength());

        const string untouched = "// mine\n{ \"model\": \"opus\", }";
        // This text is not strict JSON, as it holds a comment and a trailing comma. Removal with
        // nothing to remove returns the very same string instance.
        Assert.Same(untouched, AiHookMerge.Claude(untouched, Command, false));
        // The root must be an object, hooks must be an object, and each event must be an array.
        // Anything else throws FormatException.
        Assert.Throws<FormatException>(() => AiHookMerge.Claude("[]", Command, true));
        Assert.Throws<FormatException>(() => AiHookMerge.Claude("{\"hooks\": []}", Command, true));
        Assert.Throws<FormatException>(() => AiHookMerge.Claude("{\"hooks\": {\"Stop\": {}}}", Command, true));
    }

    /// <summary>
    /// Row one: a notify inside a profile table does not count, so a root line is inserted at the
    /// top with the file's CRLF endings. Row two: a comment, a bracket inside a string and a
    /// multi-line literal are skipped, and our entries go in front of the real root array. Row
    /// three: an empty file gets a single LF-ended line.
    /// </summary>
    [Theory]
    [InlineData("model = \"o3\"\r\n\r\n[profiles.fast]\r\nnotify = [\"later\"]\r\n", "notify = [\"C:\\\\Bell\\\\DaltaTra.exe\", \"--codex-notify\", ] # Seltabex Bell notify\r\nmodel")]
    [InlineData("# [not a table]\ntitle = \"[x\"\ndoc = '''\nnotify = [\"no\"]\n'''\nnotify = [\"notify-send\", \"done\"]\n[tui]\n", "notify = [\"C:\\\\Bell\\\\DaltaTra.exe\", \"--codex-notify\", \"notify-send\"")]
    [InlineData("", "notify = [\"C:\\\\Bell\\\\DaltaTra.exe\", \"--codex-notify\", ] # Seltabex Bell notify\n")]
    public void CodexNotifyInstallsAndRemovesToTheOriginalText(string original, string expected)
    {
        const string exe = @"C:\Bell\DaltaTra.exe";
        var installed = AiHookMerge.Codex(original, exe, true);
        Assert.Contains(expected, installed);
        // Installing twice is idempotent.
        Assert.Equal(installed, AiHookMerge.Codex(installed, exe, true));
        Assert.Equal(original, AiHookMerge.Codex(installed, exe, false));
        // Removal from a file without our entries returns it unchanged.
        Assert.Equal(original, AiHookMerge.Codex(original, exe, false));
    }

    /// <summary>
    /// A dotted notify key, a string value, and a string left open on its line are all refused
    /// rather than rewritten.
    /// </summary>
    [Theory]
    [InlineData("notify.command = \"x\"\n")]
    [InlineData("notify = \"x\"\n")]
    [InlineData("title = \"open\nnotify = []\n")]
    public void CodexNotifyThatIsNotARootArrayIsRefused(string config) =>
        Assert.Throws<FormatException>(() => AiHookMerge.Codex(config, "bell.exe", true));

    [Fact]
    public void AgentEventsFromThePipeTurnIntoMoodAndWords()
    {
        // Each pipe line is one JSON event, read through the same serializer the listener would
        // use.
        AiPetEvent Read(string line) => JsonSerializer.Deserialize<AiPetEvent>(line)!;
        Assert.Equal(("suggest2", "Needs your OK: Bash"), Read("""{"kind":"permission","detail":"Bash"}""").Reaction);
        // A detail that is only whitespace adds no tool name.
        Assert.Equal(("suggest2", "Needs your OK."), Read("""{"detail":" ","kind":"permission"}""").Reaction);
        Assert.Equal(("suggest1", "Done."), Read("""{"kind":"done","detail":""}""").Reaction);
        Assert.Equal(("suggest1", "Run (code) then see docs now."),
            Read("""{"kind":"done","detail":"Run ```rm -rf x\n``` then see [docs](https://x/y)\n**now**."}""").Reaction);
        // A pre-tool event gives no mood and no words.
        Assert.Equal(((string?)null, ""), Read("""{"kind":"pre-tool","detail":"Bash"}""").Reaction);

        var words = new string('a', 199) + ", " + new string('b', 100);
        // 301 characters in all; the cut falls back to the word break after the 199 a's, drops the
        // comma, and adds an ellipsis.
        Assert.Equal(new string('a', 199) + "…", AiPetEvent.Said(words));
        // With no space to break at, 300 x's are cut hard to 258 plus the ellipsis.
        Assert.Equal(new string('x', 258) + "…", AiPetEvent.Said(new string('x', 300)));
        var fits = new string('a', 180) + " " + new string('b', 79);
        // 180 + 1 + 79 = 260 characters, which passes unchanged.
        Assert.Equal(fits, AiPetEvent.Said(fits));
    }

    /// <summary>The strings a method loads (its ldstr operands).</summary>
    private static IEnumerable<string> Literals(MethodBase method)
    {
        // Scans the raw IL for the ldstr opcode byte followed by a four-byte little-endian token.
        // A top byte of 0x70 marks a user-string token, which ResolveString turns back into the
        // literal.
        var il = method.GetMethodBody()!.GetILAsByteArray()!;
        for (var i = 0; i + 4 < il.Length; i++)
            if (il[i] == OpCodes.Ldstr.Value && il[i + 4] == 0x70)
                yield return method.Module.ResolveString(BitConverter.ToInt32(il, i + 1));
    }

    [Fact]
    public void TheInstalledHookScriptAndTheListenerMeetOnOnePipe()
    {
        // ScriptSource is a private const, so its value is read from metadata with
        // GetRawConstantValue.
        var script = (string)typeof(AiPetHooks).GetField("ScriptSource", BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!;
        // Captures the quoted pipe-name prefix that the script joins with the current user's SID.
        var sent = Regex.Match(script, @"\$PipeName = '([^']*)' \+ \[Security\.Principal\.WindowsIdentity\]::GetCurrent\(\)\.User\.Value").Groups[1].Value;
        var listener = typeof(AiCompanion).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
        // Single also asserts the listener's constructor loads exactly one string literal.
        var heard = Literals(listener).Single();
        Assert.Equal("FemmeSeltabex.AiCompanion.", sent);
        Assert.Equal(sent, heard);
    }

    // Reminders

    [Theory]
    [InlineData("timer 5 m", "Timer finished", "00:05:00")]
    [InlineData("TIMER 2 Hrs", "Timer finished", "02:00:00")]
    [InlineData("  Remind Me In 168 hours to   renew  ", "renew", "7.00:00:00")]
    [InlineData("remind me in 10080 minutes to x", "x", "7.00:00:00")]
    [InlineData("remind me at 12 am to sleep", "sleep", "00:00")]
    [InlineData("remind me at 12 pm to lunch", "lunch", "12:00")]
    [InlineData("REMIND ME AT 3:05 PM TO Call Mum", "Call Mum", "15:05")]
    public void ReminderSentencesParse(string input, string text, string when)
    {
        var request = ReminderRequest.Parse(input)!;
        // Timer and "in" sentences set only Delay, and clock sentences set only At, so
        // concatenating them shows whichever one is set, e.g. "timer 5 m" gives "00:05:00".
        Assert.Equal((text, when), (request.Text, $"{request.Delay}{request.At:HH:mm}"));
        // IsTimer holds exactly when the trimmed sentence starts with "timer", in any case.
        Assert.Equal(input.Trim().StartsWith("timer", StringComparison.OrdinalIgnoreCase), request.IsTimer);
    }

    /// <summary>
    /// Refused: zero, more than 10080 minutes or 168 hours (one week), minute 75, hour 13 pm, hour
    /// 0 am, an empty task, an unknown form, and a blank sentence.
    /// </summary>
    [Theory]
    [InlineData("timer 0 minutes")]
    [InlineData("timer 10081 minutes")]
    [InlineData("remind me in 169 hours to x")]
    [InlineData("remind me at 3:75 pm to x")]
    [InlineData("remind me at 13 pm to x")]
    [InlineData("remind me at 0 am to x")]
    [InlineData("remind me in 5 minutes to ")]
    [InlineData("remind me tomorrow to x")]
    [InlineData("   ")]
    public void ReminderSentencesOutOfRangeAreRefused(string input) => Assert.Null(ReminderRequest.Parse(input));

    [Fact]
    public void ReminderTextAndSentenceLengthsAreCapped()
    {
        // Task text of 240 characters is accepted and 241 is refused.
        Assert.NotNull(ReminderRequest.Parse("remind me in 5 minutes to " + new string('a', 240)));
        Assert.Null(ReminderRequest.Parse("remind me in 5 minutes to " + new string('a', 241)));
        // Whole sentences of 5 + 380 + 9 = 394 characters pass and 404 are refused, so the
        // sentence cap lies between them.
        Assert.NotNull(ReminderRequest.Parse("timer" + new string(' ', 380) + "5 minutes"));
        Assert.Null(ReminderRequest.Parse("timer" + new string(' ', 390) + "5 minutes"));
    }

    /// <summary>When the sentence falls due, as wall time and offset.</summary>
    private static string Due(string sentence, DateTimeOffset now, TimeZoneInfo zone) =>
        ReminderRequest.Parse(sentence)!.Due(now, zone).ToString("MM-dd HH:mm zzz", System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public void ADelayIsAddedToNowAndAClockTimeIsTheNextOneInTheZone()
    {
        // A fixed +2 zone with no daylight rules.
        var zone = TimeZoneInfo.CreateCustomTimeZone("Plus2", TimeSpan.FromHours(2), "Plus2", "Plus2");
        var now = new DateTimeOffset(2024, 5, 1, 8, 0, 0, TimeSpan.Zero); // 10:00 there
        // A delay keeps now's own offset: 08:00 + 90 minutes = 09:30 +00:00.
        Assert.Equal("05-01 09:30 +00:00", Due("timer 90 minutes", now, zone));
        Assert.Equal("05-01 11:00 +02:00", Due("remind me at 11 am to x", now, zone));
        // 10 am equals the local time now, so it moves to the next day; only a strictly later
        // instant counts.
        Assert.Equal("05-02 10:00 +02:00", Due("remind me at 10 am to x", now, zone));
        Assert.Equal("05-02 09:00 +02:00", Due("remind me at 9 am to x", now, zone));
    }

    [Fact]
    public void AClockTimeInASpringGapMovesPastItAndInAFallRepeatTakesTheFirstStillAhead()
    {
        // Summer time from 10 March 02:00 to 3 November 02:00, one hour ahead of UTC.
        var at2 = new DateTime(1, 1, 1, 2, 0, 0);
        // Summer time starts on 10 March and ends on 3 November, both at 02:00, and adds one hour.
        var rule = TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
            TimeZoneInfo.TransitionTime.CreateFixedDateRule(at2, 3, 10), TimeZoneInfo.TransitionTime.CreateFixedDateRule(at2, 11, 3));
        var zone = TimeZoneInfo.CreateCustomTimeZone("Bell", TimeSpan.Zero, "Bell", "Bell", "Bell summer", [rule]);
        var hour = TimeSpan.FromHours(1);
        // 02:30 does not exist on 10 March, so the reminder moves to 03:00 summer time.
        Assert.Equal("03-10 03:00 +01:00", Due("remind me at 2:30 am to x", new(2024, 3, 10, 0, 0, 0, TimeSpan.Zero), zone));
        // At local midnight, the first 01:30 (summer, +01:00) is still ahead.
        Assert.Equal("11-03 01:30 +01:00", Due("remind me at 1:30 am to x", new(2024, 11, 3, 0, 0, 0, hour), zone));
        // At 01:45 +01:00 (00:45 UTC) the first 01:30 has passed, but the repeated one at 01:30
        // UTC is still ahead.
        Assert.Equal("11-03 01:30 +00:00", Due("remind me at 1:30 am to x", new(2024, 11, 3, 1, 45, 0, hour), zone));
    }

    private static Reminder[] SaveDesk()
    {
        var now = DateTimeOffset.Now;
        // Two reminders due in one and two hours, written as a list in that order.
        Reminder[] desk = [new(Guid.NewGuid(), "Tea", now.AddHours(1)), new(Guid.NewGuid(), "Call", now.AddHours(2))];
        Directory.CreateDirectory(Paths.Data);
        File.WriteAllText(Desk, JsonSerializer.Serialize(desk.ToList()));
        return desk;
    }

    /// <summary>
    /// Reads the ids back in saved order, so the asserts also check that the order is kept.
    /// </summary>
    private static Guid[] SavedIds() => JsonSerializer.Deserialize<List<Reminder>>(File.ReadAllText(Desk))!.Select(r => r.Id).ToArray();

    [Fact]
    public void ADoneActionRemovesOnlyItsReminderFromTheSavedDesk()
    {
        var desk = SaveDesk();
        // The link form, ending in a slash.
        Reminders.Activate($"femmeseltabex-reminder:{desk[0].Id}/");
        Assert.Equal([desk[1].Id], SavedIds());

        desk = SaveDesk();
        // A bare Guid string is accepted too.
        Reminders.Activate(desk[1].Id.ToString());
        Assert.Equal([desk[0].Id], SavedIds());
        // No temporary file is left after the rewrite.
        Assert.False(File.Exists(Desk + ".tmp"));
    }

    [Fact]
    public void AnUnknownOrBrokenDoneActionLeavesTheDeskAsItWas()
    {
        var desk = SaveDesk();
        var saved = File.ReadAllText(Desk);
        // A non-Guid id, an empty link and an unknown Guid each leave the file byte for byte
        // unchanged.
        foreach (var link in new[] { "femmeseltabex-reminder:tea/", "", $"femmeseltabex-reminder:{Guid.NewGuid()}/" })
        {
            Reminders.Activate(link);
            Assert.Equal(saved, File.ReadAllText(Desk));
        }

        // A truncated file: Activate neither throws nor overwrites it.
        File.WriteAllText(Desk, "[{\"Id\":");
        Reminders.Activate(desk[0].Id.ToString());
        Assert.Equal("[{\"Id\":", File.ReadAllText(Desk));
    }
}
