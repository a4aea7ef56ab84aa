/*
 * Runs the setup's own non-WPF jobs on Linux: install and restore through Transaction and the real
 * Journal in a temporary folder, with a double only where Windows' registry, shortcuts or wallpaper
 * would be touched; the Terminal settings edit; Package.Remove; the update rollback; and the
 * guide's performance tables, both small ones written here and the kit's own Assets.
 */
using System.Text.Json;
using Xunit;
using ZalsaVex;

namespace Seltabex.Tests;

/// <summary>
/// Runs the setup's install, restore, update and guide code against temporary folders; each test
/// builds its own folder, so no test depends on another's files.
/// </summary>
public sealed class SetupTests
{
    /// <summary>
    /// The install choices shared by the transaction tests: layout "off", paper "off", the Widget
    /// and the Terminal step on.
    /// </summary>
    private static readonly Choices Terminal = new("off", false, "off", Widget: true, Terminal: true);

    /// <summary>
    /// A JSONC file with comments and a trailing comma, so the edit tests can check that comments
    /// survive; its defaults font carries a weight that the edit must keep next to the face and
    /// size it sets.
    /// </summary>
    private const string UserSettings = """
        // Windows Terminal settings, as the user left them
        {
            "defaultProfile": "{61c54bbd-c2c6-5271-96e7-009a87ff44bf}",
            "profiles":
            {
                "defaults": { "font": { "face": "Consolas", "weight": "bold" } },
                "list":
                [
                    { "guid": "{61c54bbd-c2c6-5271-96e7-009a87ff44bf}", "colorScheme": "Campbell" }, // mine
                    { "guid": "{0caa0dad-35be-5f56-a8ff-afceeeaa6101}", "fontFace": "Lucida Console", },
                ]
            },
            "schemes": []
        }
        """;

    /// <summary>
    /// Holds registry values, shortcuts and the wallpaper in memory, and writes the manifest's files
    /// in place of Package.Install, whose kit is read from beside a Windows build of the setup.
    /// Everything else goes to the real WindowsStore. The hook runs before each apply.
    /// </summary>
    private sealed class Desktop(Action<Change>? before = null) : IStore
    {
        /// <summary>
        /// Keyed by Key(change); the tests count its "Console|" keys, look for the shortcut's key,
        /// and expect it empty after uninstall or a rollback.
        /// </summary>
        public readonly Dictionary<string, string> Values = [];
        /// <summary>
        /// Files, Terminal settings and every other non-Windows kind go through this store, so they
        /// really touch the temporary folder.
        /// </summary>
        private readonly WindowsStore real = new(null!);
        /// <summary>
        /// A change with target "Console" and name "FaceName" is stored under "Console|FaceName".
        /// </summary>
        private static string Key(Change c) => c.Target + "|" + c.Name;
        private static bool Windows(Change c) => c.Kind is Kind.Registry or Kind.Shortcut or Kind.Wallpaper;
        /// <summary>
        /// For the in-memory kinds the backup holds the current value, or null when none was set,
        /// which Restore below treats as "remove".
        /// </summary>
        public Backup Read(Change c) => Windows(c) ? new(Values.GetValueOrDefault(Key(c))) : real.Read(c);
        /// <summary>
        /// A Package change writes each newline-separated manifest entry as a file holding "x"
        /// under its target, so the manifest's files exist without a built kit.
        /// </summary>
        public void Apply(Change c, Backup b)
        {
            // The hook runs before anything is applied, so a hook that throws leaves this change
            // undone and only the earlier steps need rolling back.
            before?.Invoke(c);
            if (Windows(c)) Values[Key(c)] = c.Value;
            else if (c.Kind == Kind.Package) foreach (var file in c.Value.Split('\n')) Write(Path.Combine(c.Target, file));
            else real.Apply(c, b);
        }
        /// <summary>
        /// A null backup means the value did not exist before install, so it is removed rather than
        /// set, leaving Values empty once every step is restored.
        /// </summary>
        public void Restore(Change c, Backup b)
        {
            if (!Windows(c)) real.Restore(c, b);
            else if (b.Value is null) Values.Remove(Key(c));
            else Values[Key(c)] = b.Value;
        }
        /// <summary>
        /// Nothing on Windows needs refreshing here, so this does nothing.
        /// </summary>
        public void Refresh(Choices choices) { }
    }

    /// <summary>Lets the first commits through, then fails every one, as a crash would.</summary>
    private sealed class Crashing(IJournal real, int commits) : IJournal
    {
        /// <summary>
        /// The number of commits still allowed to pass.
        /// </summary>
        private int left = commits;
        public Receipt Load() => real.Load();
        public void Commit(Receipt state)
        {
            // The post-decrement compares first: with commits 3, left goes 3, 2, 1 and those
            // commits pass, then 0 throws, and every later commit throws too, since left only
            // falls.
            if (left-- <= 0) throw new IOException("power cut");
            real.Commit(state);
        }
    }

    /// <summary>
    /// Bundles the temporary root, its locations, the user's settings file, the plan and the
    /// journal, so each test starts from an identical fresh layout.
    /// </summary>
    private sealed record Kit(string Root, Locations Paths, string Settings, Change[] Plan, Journal Journal);

    /// <summary>A user with Terminal installed and their own settings, and the plan for them.</summary>
    private static Kit Prepare()
    {
        var root = Directory.CreateTempSubdirectory("setup").FullName;
        // Pwsh is set, which is why the Terminal profile's command line is expected to start with
        // pwsh.exe.
        var paths = new Locations(Path.Combine(root, "Local"), Path.Combine(root, "Programs"),
            Path.Combine(root, "Roaming"), Path.Combine(root, "Documents"), Pwsh: true);
        // The last of the candidate settings paths gets the user's settings, and the plan below is
        // told only that path's folder exists.
        var settings = TerminalSettings.Paths(paths.Local)[^1];
        Write(settings, UserSettings);
        // Three manifest entries, one per line; Desktop.Apply turns each into a file under the
        // home folder.
        var manifest = string.Join('\n', "ZalsaVex.exe", "midnight.json", Path.Combine("Assets", "img", "seal.png"));
        // Names pass through unchanged, and the folder check accepts only the settings file's
        // folder, so the plan edits that one Terminal settings file.
        var plan = Recipe.Plan(Terminal, paths, File.ReadAllText(Studio.Asset("terminal/terminal-fragment.json")),
            manifest, name => name, directory => directory == Path.GetDirectoryName(settings));
        // The journal is the real one at paths.Journal, so receipts are truly written to and read
        // from disk.
        return new(root, paths, settings, plan, new Journal(paths.Journal));
    }

    /// <summary>
    /// Creates missing parent folders first; the default text "x" is enough where only a file's
    /// presence matters.
    /// </summary>
    private static void Write(string path, string text = "x")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Lists every file and folder under root in sorted order, each file with its text appended
    /// after "=", so comparing two snapshots catches any added, removed or changed entry.
    /// </summary>
    private static string[] Snapshot(string root) => Directory
        .GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Order()
        .Select(e => File.Exists(e) ? e + "=" + File.ReadAllText(e) : e).ToArray();

    /// <summary>
    /// Skips comments and accepts trailing commas, as UserSettings and the edited settings contain
    /// both.
    /// </summary>
    private static JsonElement Jsonc(string text) => JsonDocument.Parse(text,
        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }).RootElement;

    [Fact]
    public void InstallsThePlanThenRestoresTheDesktopAsItFoundIt()
    {
        var kit = Prepare();
        var before = Snapshot(kit.Root);
        var desktop = new Desktop();
        var transaction = new Transaction(desktop, kit.Journal);
        var reported = new List<int>();
        // The callback gets one number per applied step; the test expects 1 through the plan's
        // length, in order.
        transaction.Install(Terminal, kit.Plan, reported.Add);

        var receipt = kit.Journal.Load()!;
        Assert.True(receipt.Complete);
        Assert.Equal(Enumerable.Range(1, kit.Plan.Length), reported);
        Assert.True(File.Exists(kit.Paths.File("midnight.json")));
        var profile = Jsonc(File.ReadAllText(kit.Paths.Fragment)).GetProperty("profiles")[0];
        Assert.StartsWith("pwsh.exe ", profile.GetProperty("commandline").GetString());
        Assert.Contains(kit.Paths.Home, profile.GetProperty("commandline").GetString());
        Assert.Contains(Recipe.MidnightMark, File.ReadAllText(kit.Paths.PwshProfile!));
        var settings = File.ReadAllText(kit.Settings);
        Assert.Contains("// mine", settings);
        // Install makes the fragment's profile the user's default while keeping the user's "//
        // mine" comment.
        Assert.Equal(profile.GetProperty("guid").GetString(), Jsonc(settings).GetProperty("defaultProfile").GetString());
        Assert.Equal(18, desktop.Values.Keys.Count(k => k.StartsWith("Console|")));
        Assert.Contains(kit.Paths.Link + "|", desktop.Values.Keys);

        // Uninstall must delete the receipt, empty the in-memory values and bring every file back
        // to the first snapshot.
        transaction.Uninstall();
        Assert.Null(kit.Journal.Load());
        Assert.Empty(desktop.Values);
        Assert.Equal(before, Snapshot(kit.Root));
    }

    [Fact]
    public void AFailedStepRollsBackEveryStepBeforeIt()
    {
        var kit = Prepare();
        var before = Snapshot(kit.Root);
        // Throws on the first shortcut change, so every step applied before it must be restored
        // and the receipt removed.
        var desktop = new Desktop(c => { if (c.Kind == Kind.Shortcut) throw new UnauthorizedAccessException("denied"); });
        Assert.Throws<UnauthorizedAccessException>(() => new Transaction(desktop, kit.Journal).Install(Terminal, kit.Plan));
        Assert.Null(kit.Journal.Load());
        Assert.Empty(desktop.Values);
        Assert.Equal(before, Snapshot(kit.Root));
    }

    [Fact]
    public void ATerminalEditedDuringSetupKeepsTheUsersEdit()
    {
        var kit = Prepare();
        // Appends a newline to the settings file just before any change that targets it, as if the
        // user saved Terminal mid-setup; the write must then refuse rather than overwrite.
        var desktop = new Desktop(c => { if (c.Target == kit.Settings) File.AppendAllText(kit.Settings, "\n"); });
        Assert.Throws<TerminalWriteConflict>(() => new Transaction(desktop, kit.Journal).Install(Terminal, kit.Plan));
        // The user's text, with their appended newline, is what remains, and the home folder was
        // never left behind.
        Assert.Equal(UserSettings + "\n", File.ReadAllText(kit.Settings));
        Assert.False(Directory.Exists(kit.Paths.Home));
        Assert.Null(kit.Journal.Load());
    }

    [Fact]
    public void AJournalLeftByACrashBlocksInstallUntilRestoreUndoesTheCountedSteps()
    {
        var kit = Prepare();
        var before = Snapshot(kit.Root);
        var desktop = new Desktop();
        // Three steps are counted and applied; the fourth commit and the cleanup's both fail.
        Assert.Throws<AggregateException>(() => new Transaction(desktop, new Crashing(kit.Journal, 3)).Install(Terminal, kit.Plan));
        // The receipt on disk counts the three committed steps, and the profile file from the plan
        // is still there.
        Assert.Equal(3, kit.Journal.Load()!.Count);
        Assert.True(File.Exists(kit.Paths.PwshProfile));

        var transaction = new Transaction(desktop, kit.Journal);
        // A second install over the real journal is refused while an unfinished receipt remains.
        Assert.Equal("Restore the previous installation first.", Assert.Throws<IOException>(() => transaction.Install(Terminal, kit.Plan)).Message);
        // Uninstall undoes the three counted steps and removes the receipt, returning the folder
        // to the first snapshot.
        transaction.Uninstall();
        Assert.Null(kit.Journal.Load());
        Assert.Equal(before, Snapshot(kit.Root));
    }

    /// <summary>
    /// "null" parses but yields no receipt, giving InvalidDataException; the truncated object gives
    /// JsonException; in both cases the journal file must stay byte for byte.
    /// </summary>
    [Theory]
    [InlineData("null", typeof(InvalidDataException))]
    [InlineData("{\"Selection\":", typeof(JsonException))]
    public void AMalformedReceiptStopsRestoreAndIsKept(string text, Type error)
    {
        var kit = Prepare();
        File.WriteAllText(kit.Paths.Journal, text);
        Assert.Throws(error, () => new Transaction(new Desktop(), kit.Journal).Uninstall());
        Assert.Equal(text, File.ReadAllText(kit.Paths.Journal));
    }

    [Fact]
    public void TerminalEditPatchesOnlyTheThemeAndKeepsTheRest()
    {
        // Profile guid, scheme name, font face and size.
        var theme = new TerminalDefaults("{6b0f3c52-4a8e-4d1b-9f27-31c5e8a9d740}", "Midnight", "Cascadia Mono", 12);
        var text = System.Text.Encoding.UTF8.GetString(TerminalSettings.Edit(System.Text.Encoding.UTF8.GetBytes(UserSettings), theme));
        Assert.Contains("// Windows Terminal settings, as the user left them", text);
        Assert.Contains("// mine", text);
        var root = Jsonc(text);
        Assert.Equal(theme.Profile, root.GetProperty("defaultProfile").GetString());
        var defaults = root.GetProperty("profiles").GetProperty("defaults");
        Assert.Equal("Midnight", defaults.GetProperty("colorScheme").GetString());
        // Sorting the font's properties by name makes the check independent of their order: the
        // user's bold weight stays, the face is replaced and size is added.
        Assert.Equal("face=Cascadia Mono,size=12,weight=bold", string.Join(",", defaults.GetProperty("font")
            .EnumerateObject().OrderBy(p => p.Name).Select(p => p.Name + "=" + p.Value)));
        var list = root.GetProperty("profiles").GetProperty("list");
        // The first list entry had its own Campbell scheme, which is replaced; it gets no font of
        // its own.
        Assert.Equal("Midnight", list[0].GetProperty("colorScheme").GetString());
        Assert.False(list[0].TryGetProperty("font", out _));
        // The second entry keeps its own fontFace and gains no colorScheme, so entries are patched
        // only where they already set a scheme.
        Assert.Equal("Cascadia Mono", list[1].GetProperty("fontFace").GetString());
        Assert.False(list[1].TryGetProperty("colorScheme", out _));

    }

    [Theory]
    [InlineData("")]
    [InlineData("{\"profiles\": [ {\"guid\": \"a\"} ]}")]
    public void TerminalEditGivesEmptyAndLegacySettingsTheObjectForm(string settings)
    {
        // Empty input gets a profiles object with an empty list; the legacy form with profiles as
        // an array keeps its one entry, moved into list.
        var text = System.Text.Encoding.UTF8.GetString(TerminalSettings.Edit(System.Text.Encoding.UTF8.GetBytes(settings),
            new TerminalDefaults("p", "Midnight", "Cascadia Mono", 12)));
        var profiles = Jsonc(text).GetProperty("profiles");
        Assert.Equal("Midnight", profiles.GetProperty("defaults").GetProperty("colorScheme").GetString());
        Assert.Equal(settings.Length == 0 ? 0 : 1, profiles.GetProperty("list").GetArrayLength());
    }

    /// <summary>
    /// A top-level array, a non-string defaultProfile and a list that is not an array are each
    /// rejected with InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("{\"defaultProfile\": {}}")]
    [InlineData("{\"profiles\": {\"list\": {}}}")]
    public void TerminalEditRefusesSettingsOfTheWrongShape(string settings) =>
        Assert.Throws<InvalidDataException>(() => TerminalSettings.Edit(System.Text.Encoding.UTF8.GetBytes(settings),
            new TerminalDefaults("p", "Midnight", "Cascadia Mono", 12)));

    [Fact]
    public void RemoveDeletesTheManifestAndWhatTheShellWroteButKeepsTheUsersFiles()
    {
        var root = Directory.CreateTempSubdirectory("home").FullName;
        // The manifest's entries; mine.txt sits in a listed file's folder but is not listed.
        var listed = new[] { "ZalsaVex.exe", Path.Combine("Assets", "img", "seal.png"), Path.Combine("Gallery", "Letters", "desktop.ini") };
        var mine = Path.Combine(root, "Gallery", "Letters", "mine.txt");
        foreach (var file in listed.Concat([@"State\shell.log", @"State\update.log", @"State\settings.json.tmp"]))
            Write(Path.Combine(root, file));
        Write(Path.Combine(root, "Rollback", "replaced.txt"));
        Write(Path.Combine(root, "Updates", "1.1.0", "ZalsaVex.exe"));
        Write(mine);

        Package.Remove(new Change(Kind.Package, root, string.Join('\n', listed)));
        // Only the user's file and the two folders above it remain: listed files, the State files,
        // Rollback and Updates are all gone.
        Assert.Equal([Path.Combine(root, "Gallery"), Path.GetDirectoryName(mine)!, mine], Snapshot(root).Select(e => e.Split('=')[0]));

        File.Delete(mine);
        // With the user's file gone, a second Remove leaves nothing and deletes the home folder
        // itself.
        Package.Remove(new Change(Kind.Package, root, string.Join('\n', listed)));
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void RemoveRefusesAReceiptEntryOutsideTheHomeFolder()
    {
        var parent = Directory.CreateTempSubdirectory("outside").FullName;
        var root = Path.Combine(parent, "home");
        Write(Path.Combine(root, "ZalsaVex.exe"));
        Write(Path.Combine(parent, "keep.txt"));
        // "../keep.txt" resolves outside home, so Remove throws and the file beside home is left
        // alone.
        Assert.Throws<InvalidDataException>(() => Package.Remove(new Change(Kind.Package, root, Path.Combine("..", "keep.txt"))));
        Assert.True(File.Exists(Path.Combine(parent, "keep.txt")));
    }

    [Fact]
    public void RollbackPutsBackWhatTheUpdateReplacedAndDeletesWhatItAdded()
    {
        var home = Directory.CreateTempSubdirectory("home").FullName;
        var added = Path.Combine("Themes", "added.json");
        Write(Path.Combine(home, "DaltaTra.dll"), "new");
        Write(Path.Combine(home, "Rollback", "DaltaTra.dll"), "old");
        Write(Path.Combine(home, added), "new");
        Write(Path.Combine(home, "Extra.dll"), "new");
        // A plain line names a replaced file whose old copy is in Rollback, "+" marks a file the
        // update added, and Lost.dll is listed with no copy at all.
        File.WriteAllLines(Path.Combine(home, "Rollback", "replaced.txt"), ["DaltaTra.dll", "+" + added, "Lost.dll"]);

        // After a failed update only the list it kept in memory is undone.
        Update.Restore(home, ["+Extra.dll"]);
        Assert.False(File.Exists(Path.Combine(home, "Extra.dll")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(home, "DaltaTra.dll")));

        // The shell starts the rollback helper with the install folder and its own process id.
        Assert.Equal(0, Program.Main(["--rollback", home, "0"]));
        // The replaced file gets its old text back, the added one is deleted, and the Rollback
        // folder is removed.
        Assert.Equal("old", File.ReadAllText(Path.Combine(home, "DaltaTra.dll")));
        Assert.False(File.Exists(Path.Combine(home, added)));
        Assert.False(File.Exists(Path.Combine(home, "Lost.dll")));
        Assert.False(Directory.Exists(Path.Combine(home, "Rollback")));
    }

    /// <summary>
    /// An unknown switch and an --update whose process id is not a number both exit with 2.
    /// </summary>
    [Theory]
    [InlineData("--repair")]
    [InlineData("--update", "C:\\Seltabex", "soon")]
    public void AnyOtherArgumentsExitWithTwo(params string[] args) => Assert.Equal(2, Program.Main(args));

    [Fact]
    public void PerformancePosesTheCueAndMovesTheLipsWithTheVoice()
    {
        var folder = Directory.CreateTempSubdirectory("show").FullName;
        // 24 frames a second; idle01 has 4 frames, idle02 2, win 10, cheers2 3 and dance2 2.
        Write(Path.Combine(folder, "pet/pet.json"), """{"fps": 24, "width": 100, "height": 50, "anims": {"idle01": 4, "idle02": 2, "win": 10, "cheers2": 3, "dance2": 2}}""");
        Write(Path.Combine(folder, "pet/mouth.json"), """
            {"idle01": {"small": {"tex": ["s0.png", "s1.png"], "x": 40, "w": 20, "h": 5, "y": [30, 31, 32], "v": [1]},
                        "large": {"tex": ["l0.png"], "x": 38, "w": 24, "h": 9, "y": [28], "v": [0]}}}
            """);
        Write(Path.Combine(folder, "voice/voice.json"), """{"lines": {"K": {"en": "Hello", "dur": 1.5, "mouth": "0120"}}}""");
        var show = Performance.Load(path => Path.Combine(folder, path));

        var win = new Cue("G", "K", "idle01", "win", 5);
        // Intro and speech both start at frame 15 for this cue, and speech moves to frame 12 once
        // SayAt is 12.
        Assert.Equal((15, 15, 12), (show.Intro(win), show.Speech(win), show.Speech(win with { SayAt = 12 })));
        Assert.Equal(new Pose("win", 3), show.At(win, 3));
        // At frame 12 win has run past its 10 frames, so it holds its last frame, 9.
        Assert.Equal(new Pose("win", 9), show.At(win, 12));
        // Five frames into the idle: 5 mod 4 gives idle01 frame 1.
        Assert.Equal(new Pose("idle01", 1), show.At(win, 15 + 5));
        // After three rounds of the cue's idle comes the loop of all idles, three rounds each.
        Assert.Equal(new Pose("idle01", 0), show.At(win, 15 + 12));
        // The loop plays idle01 three times (12 frames), then idle02, so one frame further is
        // idle02 frame 1.
        Assert.Equal(new Pose("idle02", 1), show.At(win, 15 + 12 + 12 + 1));
        // idle02 three times is 6 frames, so 12 + 6 frames into the loop it starts over at idle01.
        Assert.Equal(new Pose("idle01", 0), show.At(win, 15 + 12 + 18));
        var cheers = new Cue("G", "K", "idle02", "cheers2");
        // With music on, dance2 follows cheers2's 3 frames: 47 mod 2 gives frame 1, and at 48 the
        // idle begins.
        Assert.Equal(new Pose("dance2", 1), show.At(cheers, 3 + 47, musicOn: true));
        Assert.Equal(new Pose("idle02", 0), show.At(cheers, 3 + 48, musicOn: true));
        Assert.Equal(new Pose("idle02", 0), show.At(cheers, 3));
        Assert.Equal(new Pose("idle02", 1), show.At(new Cue("G", "K", "idle02"), 1));

        var line = show.Lines["K"];
        // Each digit of "0120" is the level at that index; indexes before or past the string give
        // 0.
        Assert.Equal([0, 0, 1, 2, 0, 0], new[] { -1, 0, 1, 2, 3, 4 }.Select(line.Level));
        // Level 0 draws no lip, and win has no mouth entry at all.
        Assert.Null(show.Overlay(new Pose("idle01", 0), 0));
        Assert.Null(show.Overlay(new Pose("win", 0), 2));
        // Level 1 uses the small mouth: frame 0 gives s1.png at y 30, frame 3 gives s0.png at y
        // 32.
        Assert.Equal(new Lip("s1.png", 40, 30, 20, 5), show.Overlay(new Pose("idle01", 0), 1));
        Assert.Equal(new Lip("s0.png", 40, 32, 20, 5), show.Overlay(new Pose("idle01", 3), 1));
        Assert.Equal(new Lip("l0.png", 38, 28, 24, 9), show.Overlay(new Pose("idle01", 2), 2));
    }

    [Fact]
    public void TheKitsAssetsHoldEveryFileTheSetupNames()
    {
        // Loads the guide from the kit's real Assets rather than a test folder.
        var show = Performance.Load(Studio.Asset);
        var named = show.Assets().ToHashSet();
        Assert.All(named, path => Assert.True(File.Exists(Studio.Asset(path)), path));
        foreach (var cue in Enum.GetValues<Scene>().Select(Cue.For))
        {
            Assert.NotEmpty(show.Lines[cue.Key].En);
            // Each picture and lip a scene shows is among the files the setup names.
            for (var frame = 0; frame < 120; frame++)
            {
                var pose = show.At(cue, frame, true);
                Assert.Contains(pose.Path, named);
                if (show.Overlay(pose, show.Lines[cue.Key].Level(frame)) is { } lip) Assert.Contains("pet/mouth/" + lip.Texture, named);
            }
        }
        // Every paper, sound and theme file the recipe names must exist among the kit's assets.
        Assert.All(Recipe.Papers, paper => Assert.True(File.Exists(Studio.Asset($"prints/{paper}.png"))));
        Assert.All(Recipe.Sounds.Values, wav => Assert.True(File.Exists(Studio.Asset($"sounds/{wav}.wav")), wav));
        Assert.All(Recipe.ThemeFiles, file => Assert.True(File.Exists(Studio.Asset("spicetify/FemmeSeltabex/" + file))));
    }
}
