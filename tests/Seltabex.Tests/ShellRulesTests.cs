/*
 * Runs the shell's pure rules on Linux: the minimize animation policy against an in-memory system
 * setting, task order and identity keys, widget order and clip keeping, the tray pin gesture,
 * LRC lyrics and their word fill, the notes feed, the date deck's calendar page, the
 * record light's accent, the volume wheel, and the pet's three games.
 */
extern alias shell;
using System.Text.Json;
using DaltaTra;
using Xunit;
// The setup compiles its own DaltaTra.IAnimationSystem, MinimizeStyle and MinimizePolicy, so the
// shell's are named through its alias.
using IAnimationSystem = shell::DaltaTra.IAnimationSystem;
using MinimizePolicy = shell::DaltaTra.MinimizePolicy;
using MinimizeStyle = shell::DaltaTra.MinimizeStyle;

namespace Seltabex.Tests;

public sealed class ShellRulesTests
{
    /// <summary>The system's minimize animation switch, recording each change made to it.</summary>
    private sealed class Animations(bool effects, bool native, bool? original = null) : IAnimationSystem
    {
        /// <summary>
        /// Every Save, Set and Forget is logged in order, so tests can check exactly which changes
        /// a policy made.
        /// </summary>
        public readonly List<string> Calls = [];
        public bool EffectsEnabled => effects;
        public bool NativeEnabled => native;
        public bool? Original => original;
        /// <summary>
        /// Save fills Original and Forget clears it, so the policy's later steps can depend on what
        /// was saved.
        /// </summary>
        public void Save(bool value) { original = value; Calls.Add($"Save {value}"); }
        public void Set(bool enabled) { native = enabled; Calls.Add($"Set {enabled}"); }
        public void Forget() { original = null; Calls.Add("Forget"); }
    }

    [Fact]
    public void StylesSwitchTheNativeAnimationOffOnceAndWindowsRestoresItOnce()
    {
        var system = new Animations(effects: true, native: true);
        // With effects on, None needs no change and logs nothing. Genie then saves the current
        // true setting and turns the native animation off.
        Assert.Equal(MinimizeStyle.None, MinimizePolicy.Apply(system, MinimizeStyle.None));
        Assert.Equal(MinimizeStyle.Genie, MinimizePolicy.Apply(system, MinimizeStyle.Genie));
        Assert.Equal(["Save True", "Set False"], system.Calls);
        // Of these three styles, only Genie counts as custom.
        Assert.Equal([false, true, false], new[] { MinimizeStyle.None, MinimizeStyle.Genie, MinimizeStyle.Windows }.Select(MinimizePolicy.Custom));

        // Windows turns the native animation back on and forgets the saved value. The second
        // Windows call logs nothing because nothing is saved any more.
        Assert.Equal(MinimizeStyle.Windows, MinimizePolicy.Apply(system, MinimizeStyle.Windows));
        MinimizePolicy.Apply(system, MinimizeStyle.Windows);
        Assert.Equal(["Save True", "Set False", "Set True", "Forget"], system.Calls);
        Assert.True(system.NativeEnabled);
    }

    [Fact]
    public void EffectsOffOrANativeAnimationAlreadyOffChangeNothing()
    {
        var off = new Animations(effects: false, native: true);
        // With effects off, even a custom style resolves to None and the switch is left untouched.
        Assert.Equal(MinimizeStyle.None, MinimizePolicy.Apply(off, MinimizeStyle.Velvet));
        Assert.Empty(off.Calls);

        var saved = new Animations(effects: false, native: false, original: true);
        // With effects off, Restore only forgets the saved value and never sets the switch.
        MinimizePolicy.Restore(saved);
        Assert.Equal(["Forget"], saved.Calls);

        var already = new Animations(effects: true, native: false);
        // With the native animation already off, the saved value is false and no Set is logged, so
        // restoring only forgets.
        MinimizePolicy.Apply(already, MinimizeStyle.Drift);
        MinimizePolicy.Apply(already, MinimizeStyle.Windows);
        Assert.Equal(["Save False", "Forget"], already.Calls);
    }

    [Fact]
    public void PlacingATaskKeepsTheOthersAndTheSavedOrderBehindThem()
    {
        // Moving B to index 3 gives A C B, and saved keys not yet present follow once each. "a"
        // matches A ignoring case and the second X is a repeat, so only X is added.
        Assert.Equal(["A", "C", "B", "X"], TaskOrder.Place(["A", "B", "C"], ["B"], 3, ["X", "a", "X"]));
        // The index counts every child, the moved one too; keys match whatever their case.
        Assert.Equal(["b", "A", "c", "d"], TaskOrder.Place(["a", "b", "c", "d"], ["A", "a"], 2, []));
        // 300 saved keys with no children come back as only the first 200.
        var saved = Enumerable.Range(0, 300).Select(i => "k" + i).ToArray();
        Assert.Equal(saved[..200], TaskOrder.Place([], [], 0, saved));
    }

    [Fact]
    public void AShortcutAndTheWindowItStartsShareAKey()
    {
        var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        // The File Explorer shortcut, even read with no target, must key the same as a window
        // running explorer.exe from the Windows folder.
        Assert.Equal(TaskIdentity.Window(explorer, null, false, 2), TaskIdentity.Pin("/menu/File Explorer.lnk", _ => (null, "")));
    }

    /// <summary>
    /// The cases cover several rules. An AppsFolder pin keeps its text, and an app-1.2.3 version
    /// folder is dropped from an exe path. A folder pin keys by its own path. An Update.exe target
    /// keys the exe named by --processStart beside it, while other arguments keep Update.exe. Any
    /// case of .lnk counts, and a blank target falls back to a link: key.
    /// </summary>
    [Theory]
    [InlineData(@"shell:AppsFolder\Maker.App!Main", null, "", false, @"shell:AppsFolder\Maker.App!Main")]
    [InlineData("/apps/Foo/app-1.2.3/Foo.exe", null, "", false, "exe:/apps/Foo/Foo.exe")]
    [InlineData("/menu/Tools.lnk", null, "", true, "exe:/menu/Tools.lnk")]
    [InlineData("/menu/Foo.lnk", "/apps/Foo/Update.exe", "--processStart=Foo.exe --x", false, "exe:/apps/Foo/Foo.exe")]
    [InlineData("/menu/Foo.LNK", "/apps/Foo/Update.exe", "--update", false, "exe:/apps/Foo/Update.exe")]
    [InlineData("/menu/Bar.lnk", "/apps/Bar/1/Bar.exe", "", false, "exe:/apps/Bar/1/Bar.exe")]
    [InlineData("/menu/Gone.lnk", " ", "", false, "link:/menu/Gone.lnk")]
    public void PinKeysReadOnlyShortcuts(string pin, string? target, string arguments, bool folder, string key)
    {
        // The reader counts its calls. Rows with a null target get their key from the pin alone
        // and must not read the shortcut, while every other row reads it exactly once.
        var reads = 0;
        Assert.Equal(key, TaskIdentity.Pin(pin, _ => { reads++; return (target, arguments); }, folder));
        Assert.Equal(target is null ? 0 : 1, reads);
    }

    /// <summary>
    /// The package id wins only when the app is packaged; otherwise the path with its version
    /// folder dropped comes next, then a non-blank id. With a blank path and id, the handle in hex
    /// is used, so 0x1A2B gives hwnd:1A2B.
    /// </summary>
    [Theory]
    [InlineData("/apps/Foo/app-1.2.3/Foo.exe", "Maker.Foo", true, @"shell:AppsFolder\Maker.Foo")]
    [InlineData("/apps/Foo/app-1.2.3/Foo.exe", "Maker.Foo", false, "exe:/apps/Foo/Foo.exe")]
    [InlineData(null, "Maker.Foo", false, @"shell:AppsFolder\Maker.Foo")]
    [InlineData("", " ", true, "hwnd:1A2B")]
    public void WindowKeysPreferThePackageThenThePathThenTheHandle(string? path, string? id, bool packaged, string key)
        => Assert.Equal(key, TaskIdentity.Window(path, id, packaged, 0x1A2B));

    [Fact]
    public void WidgetsFollowTheSavedOrderThenTheRest()
    {
        string[] ids = ["weather", "stats", "clipboard", "usb"];
        // Saved ids come first in saved order, and unknown ones like bogus and repeats are
        // dropped. The unsaved ids then follow in their given order, and a null saved list keeps
        // that order.
        Assert.Equal(["usb", "weather", "stats", "clipboard"], WidgetRules.Order(["usb", "weather", "bogus", "usb"], ids));
        Assert.Equal(ids, WidgetRules.Order(null, ids));
    }

    /// <summary>
    /// An excluded clip is never kept, and a clip with no flag is kept. A present flag keeps the
    /// clip only when its value is 1, so a flag with no value drops it.
    /// </summary>
    [Theory]
    [InlineData(false, false, null, true)]
    [InlineData(true, false, null, false)]
    [InlineData(false, true, 1, true)]
    [InlineData(false, true, 0, false)]
    [InlineData(false, true, null, false)]
    public void AClipIsKeptUnlessExcludedOrFlaggedOtherThanOne(bool excluded, bool hasFlag, int? flag, bool kept)
        => Assert.Equal(kept, WidgetRules.CanKeep(excluded, hasFlag, flag));

    /// <summary>
    /// Only a right click can toggle a pin, and only inside the overflow or with Shift held.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, true)]
    [InlineData(true, false, false, false)]
    [InlineData(true, false, true, true)]
    [InlineData(false, true, true, false)]
    public void OnlyARightClickInTheOverflowOrWithShiftTogglesATrayPin(bool right, bool overflow, bool shift, bool toggles)
        => Assert.Equal(toggles, TrayGesture.TogglePin(right, overflow, shift));

    [Fact]
    public void LrcLinesAreShiftedSortedRepeatedAndSplitIntoTimedWords()
    {
        // The final 30 is the song length, which closes the last line. Tag lines are not lyrics,
        // and untimed text goes to Plain. The +500 offset moves every time 0.5 s earlier, so 10.50
        // becomes 10.0. [00:20:00] reads as 20 s, and a line with two stamps appears twice, sorted
        // by start.
        var lrc = Lrc.Parse("[ar:Someone]\r\n[offset:+500]\nSung by the sea\n" +
            "[00:10.50]<00:10.50>Hello <00:11.50>big world\n[00:05.00][00:20:00]Chorus line", 30);
        Assert.Equal("Sung by the sea", lrc.Plain);
        Assert.Equal([(4.5, "Chorus line"), (10.0, "Hello big world"), (19.5, "Chorus line")],
            lrc.Lines.Select(l => (l.Start, l.Text)));
        // Untagged words split their span by letter count, leaving out the trailing space.
        // "Chorus" (6 letters) and "line" (4) share 4.5..10.0, giving 4.5 + 5.5 × 0.6 = 7.8. "big"
        // (3) and "world" (5) share 11.0..19.5, giving 11 + 8.5 × 3/8 = 14.1875.
        Assert.Equal([("Chorus ", 4.5, 7.8), ("line", 7.8, 10.0), ("Hello ", 10.0, 11.0), ("big ", 11.0, 14.1875),
                ("world", 14.1875, 19.5), ("Chorus ", 19.5, 25.8), ("line", 25.8, 30.0)],
            lrc.Lines.SelectMany(l => l.Words).Select(w => (w.Text, Math.Round(w.Start, 6), Math.Round(w.End, 6))));
        // At gives the index of the playing line, or -1 before the first line at 4.5.
        Assert.Equal([-1, 1, 2], new[] { 4.4, 10.0, 29.0 }.Select(lrc.At));

        var hello = lrc.Lines[1].Words[0];
        // Fill is the clamped share of a word's time that has passed: "Hello" runs 10.0 to 11.0,
        // so 10.25 gives 0.25.
        Assert.Equal([0, 0.25, 1, 1], new[] { 9.9, 10.25, 11.0, 12.0 }.Select(hello.Fill));
    }

    [Fact]
    public void AWordTagOutOfOrderGivesAZeroLengthWordThatFillsAllAtOnce()
    {
        // Two lines at the same time keep only the later text. The 2.00 tag falls before 3.00, so
        // "two" shrinks to zero length at 3.0 and "three" starts there as well.
        var line = Assert.Single(Lrc.Parse("[00:01.00]first try\n[00:01.00]one <00:03.00>two <00:02.00>three").Lines);
        Assert.Equal([("one ", 1.0, 3.0), ("two ", 3.0, 3.0), ("three", 3.0, 6.0)], line.Words.Select(w => (w.Text, w.Start, w.End)));
        Assert.Equal([0, 1], new[] { 2.9, 3.0 }.Select(line.Words[1].Fill));
    }

    [Fact]
    public void TheDueNoteIsTheFirstUnseenOneInsideItsWindow()
    {
        // Each early entry tests one skip: a non-object, an empty id, text that is blank once the
        // control character goes, a seen id, an after time still ahead and an until time already
        // passed.
        var json = JsonSerializer.Serialize(new
        {
            notes = new object[]
            {
                5, new { id = "", text = "no id" }, new { id = "blank", text = "\u0007 " }, new { id = "seen", text = "old" },
                new { id = "early", text = "later", after = "2030-01-01T00:00:00Z" },
                new { id = "late", text = "gone", until = "2020-01-01T00:00:00Z" },
                new { id = "now", text = "Hi\u0007\nthere ", after = "soon", until = "2026-01-01T00:00:00Z" },
                new { id = "long", text = new string('a', 238) + " " + new string('b', 100) },
            },
        });
        var now = new DateTimeOffset(2025, 6, 1, 0, 0, 0, TimeSpan.Zero);
        var seen = new HashSet<string> { "seen" };
        // An after value that does not parse does not hold the note back. The control character is
        // stripped, the newline kept and the trailing space trimmed.
        Assert.Equal(new NoteFeed.Note("now", "Hi\nthere"), NoteFeed.Due(json, seen, now));
        seen.Add("now");
        // The long note keeps its first 238 letters, before the space, and ends with an ellipsis.
        Assert.Equal(new string('a', 238) + "…", NoteFeed.Due(json, seen, now)!.Text);
        seen.Add("long");
        Assert.Null(NoteFeed.Due(json, seen, now));
        // A notes object instead of an array yields no note, while truncated JSON throws.
        Assert.Null(NoteFeed.Due("""{"notes":{}}""", seen, now));
        Assert.ThrowsAny<JsonException>(() => NoteFeed.Due("{\"notes\":[", seen, now));
    }

    [Fact]
    public void AMonthPageHoldsSixWeeksFromTheChosenWeekday()
    {
        // October 2025 opens on a Wednesday, so a Monday-first page of 42 days runs from 29
        // September to 9 November.
        var october = MonthPage.Days(new DateOnly(2025, 10, 15), DayOfWeek.Monday);
        Assert.Equal(42, october.Length);
        Assert.Equal(new DateOnly?[] { new(2025, 9, 29), new(2025, 10, 1), new(2025, 11, 9) }, [october[0], october[2], october[41]]);
        Assert.Equal(new DateOnly(2025, 9, 28), MonthPage.Days(new DateOnly(2025, 10, 1), DayOfWeek.Sunday)[0]);
        // DateOnly.MinValue is a Monday, so on a Sunday-first page cell 0 would fall before the
        // range and is null; the last cell after MaxValue is null the same way.
        var first = MonthPage.Days(DateOnly.MinValue, DayOfWeek.Sunday);
        Assert.Null(first[0]);
        Assert.Equal(DateOnly.MinValue, first[1]);
        Assert.Null(MonthPage.Days(DateOnly.MaxValue, DayOfWeek.Monday)[41]);
    }

    [Fact]
    public void MovingStepsOneMonthByTheSignAndStopsAtTheEnds()
    {
        // Only the sign of the step counts, one month either way, and a day past the new month's
        // end clamps, so 31 January becomes 28 February. At either end of the range the date stays
        // put.
        Assert.Equal(new DateOnly(2025, 2, 28), MonthPage.Move(new DateOnly(2025, 1, 31), 5));
        Assert.Equal(new DateOnly(2025, 2, 15), MonthPage.Move(new DateOnly(2025, 3, 15), -3));
        Assert.Equal(new DateOnly(1, 1, 9), MonthPage.Move(new DateOnly(1, 1, 9), -1));
        Assert.Equal(DateOnly.MaxValue, MonthPage.Move(DateOnly.MaxValue, 1));
        // Stamp writes yyyy-MM-dd with four year digits, even for year 1.
        Assert.Equal(["2025-03-07", "0001-01-01"], new[] { new DateOnly(2025, 3, 7), DateOnly.MinValue }.Select(MonthPage.Stamp));
    }

    [Fact]
    public void TheRecordLightTakesTheHeaviestColourfulCellOrPink()
    {
        // With no bytes, or no pixel that qualifies, the light falls back to Pink.
        Assert.Equal(RecordLight.Pink, RecordLight.Pick([]));
        // Too transparent, too dark, too grey, and a partial pixel.
        Assert.Equal(RecordLight.Pink, RecordLight.Pick([255, 0, 0, 100, 40, 0, 0, 255, 200, 190, 180, 255, 255, 0, 0]));
        Assert.Equal(new RecordLight(171, 80, 250), RecordLight.Pick([255, 0, 0, 255]));
        // Two identical pixels outweigh the single first one, so their colour wins.
        Assert.Equal(new RecordLight(255, 52, 100), RecordLight.Pick([255, 0, 0, 255, 0, 0, 200, 255, 0, 0, 200, 255]));
        // Pulse clamps to 0 below zero and is 1 at 2, then decays to e^-1 by 2.2.
        Assert.Equal((0.0, 1.0), (RecordLight.Pulse(-0.5), RecordLight.Pulse(2)));
        Assert.Equal(Math.Exp(-1), RecordLight.Pulse(2.2), 9);
    }

    [Fact]
    public void TheVolumeWheelStepsTwoPercentANotchWithinTheRange()
    {
        var level = 0.0;
        // Each 120-unit notch adds 2 percent, so 49 notches make 98 and one more makes 100.
        for (var notch = 0; notch < 49; notch++) level = VolumeWheel.Level(level, 120);
        Assert.Equal(98, VolumeWheel.Percent(level));
        Assert.Equal(100, VolumeWheel.Percent(VolumeWheel.Level(level, 120)));
        // A delta of 600 is five notches and stops at the top level of 1, and one notch down from
        // 0.01 stops at 0.
        Assert.Equal(1, VolumeWheel.Level(level, 600));
        Assert.Equal(0, VolumeWheel.Level(0.01, -120));
    }

    /// <summary>
    /// The player wins with 1 against 0 and with 0 against 2, loses with 2 against 0, and equal
    /// choices tie.
    /// </summary>
    [Theory]
    [InlineData(1, 0, CompanionGameRules.Player)]
    [InlineData(0, 2, CompanionGameRules.Player)]
    [InlineData(2, 0, CompanionGameRules.Seltabex)]
    [InlineData(2, 2, CompanionGameRules.Tie)]
    public void RockPaperScissors(int player, int seltabex, int result)
        => Assert.Equal(result, CompanionGameRules.Rps(player, seltabex));

    [Fact]
    public void TicTacToeWinsBeforeBlockingBlocksElsePlaysAFreeCell()
    {
        // Her marks are -1 and the player's are 1. She completes her own row 0 instead of blocking
        // row 1, while the next board has only a threat to block, at the same cell.
        Assert.Equal((0, 2), CompanionGameRules.TicTacToe(new[,] { { -1, -1, 0 }, { 1, 1, 0 }, { 0, 0, 1 } }, new Random(1)));
        Assert.Equal((0, 2), CompanionGameRules.TicTacToe(new[,] { { 1, 1, 0 }, { -1, 0, 0 }, { 0, 0, 0 } }, new Random(1)));

        var open = new[,] { { 1, 0, 0 }, { 0, -1, 0 }, { 0, 0, 0 } };
        // Fifty seeds on an open board must give more than one move, each onto an empty cell, and
        // must leave the board unchanged.
        var moves = Enumerable.Range(0, 50).Select(seed => CompanionGameRules.TicTacToe(open, new Random(seed))).ToHashSet();
        Assert.True(moves.Count > 1);
        Assert.All(moves, m => Assert.Equal(0, open[m.Row, m.Col]));
        Assert.Equal(new[,] { { 1, 0, 0 }, { 0, -1, 0 }, { 0, 0, 0 } }, open);

        var full = new[,] { { 1, -1, 1 }, { 1, -1, -1 }, { -1, 1, 1 } };
        // Result reads the full board as a tie, and with no cell left TicTacToe returns (-1, -1).
        Assert.Equal(CompanionGameRules.Tie, CompanionGameRules.Result(full, 3));
        Assert.Equal((-1, -1), CompanionGameRules.TicTacToe(full, new Random(1)));
    }

    [Fact]
    public void ConnectFourWinsBeforeBlockingAndBlocksAThreat()
    {
        var board = new int[6, 7];
        foreach (var col in new[] { 0, 1, 2, 4 }) board[5, col] = 1;
        foreach (var row in new[] { 5, 4, 3 }) board[row, 6] = -1;
        var before = (int[,])board.Clone();
        // Three of hers stand in column 6, so she drops there to win although the player threatens
        // column 3. The clone shows that the search leaves the board untouched.
        Assert.Equal(6, CompanionGameRules.ConnectFour(board));
        Assert.Equal(before, board);

        board = new int[6, 7];
        foreach (var row in new[] { 5, 4, 3 }) board[row, 0] = 1;
        board[5, 3] = board[5, 4] = -1;
        // Three of the player's stacked in column 0 are blocked by playing on top of them.
        Assert.Equal(0, CompanionGameRules.ConnectFour(board));

        // The pattern fills all 42 cells, so no column is playable and -1 comes back. Emptying the
        // top of column 5 then makes 5 the only choice.
        for (var i = 0; i < 42; i++) board[i / 7, i % 7] = (i / 7 + i % 7 / 2) % 2 == 0 ? 1 : -1;
        Assert.Equal(-1, CompanionGameRules.ConnectFour(board));
        board[0, 5] = 0;
        Assert.Equal(5, CompanionGameRules.ConnectFour(board));

        board = new int[6, 7];
        foreach (var (row, col) in new[] { (2, 3), (3, 2), (4, 1), (5, 0) }) board[row, col] = 1;
        // Four of the player's marks on a rising diagonal count as a player win.
        Assert.Equal(CompanionGameRules.Player, CompanionGameRules.Result(board, 4));
    }
}
