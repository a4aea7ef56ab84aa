/*
 * Runs the desktop pet's non-WPF rules on Linux: the bond record saved and loaded through Affection
 * in the shell's State folder and rolled to the next day, the drinking loop and what counts as her
 * being on the floor, PetPlayback's frame order, start rule, toss flight, timing and lips,
 * the desktop events' pure rules, and the lunch cards AskHer deals.
 */
using System.Text.Json;
using DaltaTra;
using Xunit;

namespace Seltabex.Tests;

/// <summary>
/// xUnit builds a fresh instance for each test and calls Dispose after it, so the bond file written
/// under the real data folder is removed between tests.
/// </summary>
public sealed class ShellPetTests : IDisposable
{
    /// <summary>
    /// The tests write and delete the record at this path, so they share state only through this
    /// file.
    /// </summary>
    private static readonly string Bond = Path.Combine(Paths.Data, "affection.json");

    public void Dispose()
    {
        // File.Delete throws when the folder itself is missing, but not when only the file is,
        // hence the early return before any delete.
        if (!Directory.Exists(Paths.Data)) return;
        File.Delete(Bond);
        // The temporary sibling is deleted as well, so a leftover one cannot carry into the next
        // test.
        File.Delete(Bond + ".tmp");
    }

    /// <summary>Hands out the given rolls in order, doubles to NextDouble and whole numbers to Next(max); any roll more fails.</summary>
    private sealed class Rolls(params double[] values) : Random
    {
        /// <summary>
        /// One cursor serves both overrides, so rolls are used strictly in call order whatever kind
        /// of draw asks for them, and a draw past the end throws.
        /// </summary>
        private int at;
        public override double NextDouble() => values[at++];
        /// <summary>
        /// The roll is truncated to a whole number and maxValue is ignored, so each case must
        /// supply an index that suits the call.
        /// </summary>
        public override int Next(int maxValue) => (int)values[at++];
    }

    /// <summary>
    /// Joins clip names with spaces so a whole routine compares as one string, such as "queasy puke
    /// puke_splash rise".
    /// </summary>
    private static string Clips(IEnumerable<PetStep> steps) => string.Join(" ", steps.Select(s => s.Clip));

    // Affection

    [Fact]
    public void TheBondRecordSurvivesSaveAndLoadAndTheNextDayStartsFreshCounters()
    {
        // A day whose pet job is three pats (day number divisible by three): 3 points, and an hour
        // of company 5 more, which pays for the Rose caption.
        var day = DateOnly.FromDayNumber(739002);
        var bond = new AffectionProgress();
        for (var i = 0; i < 3; i++) bond.Record(day, AffectionAction.Pat);
        // 3700 seconds is past the hour, so Company returns true and adds 5 points to the 3 from
        // the pats, giving the 8 checked below.
        Assert.True(bond.Company(day, 3700));
        Assert.True(bond.Equip(Perk.Caption, "Rose"));
        Affection.Save(bond, Bond);
        Assert.False(File.Exists(Bond + ".tmp"));

        var loaded = Affection.Load(Bond);
        // Comparing the serialized forms checks that every saved property round-trips, not only
        // the ones named on the next line.
        Assert.Equal(JsonSerializer.Serialize(bond), JsonSerializer.Serialize(loaded));
        Assert.Equal((8, 3, 3700, "Rose", day), (loaded.Points, loaded.Pats, loaded.CompanySeconds, loaded.Equipped(Perk.Caption), loaded.LastMission));

        // The first action on the next day rolls the record. Today's pats restart at 1 and company
        // at 0, while all-time pats reach 4. Points stay 8, so this pat pays nothing. The streak
        // is 1, and the equipped caption carries over.
        Assert.True(loaded.Record(day.AddDays(1), AffectionAction.Pat));
        Assert.Equal((1, 4, 0, 8, 1), (loaded.Pats, loaded.TotalPats, loaded.CompanySeconds, loaded.Points, loaded.Streak));
        Assert.Equal("Rose", loaded.Equipped(Perk.Caption));

        // A stored record that was never rolled keeps today's games and seeds the all-time totals
        // from them.
        File.WriteAllText(Bond, $"{{\"Day\":\"{day:yyyy-MM-dd}\",\"Wins\":1,\"GamesPlayed\":3,\"Tosses\":2}}");
        // Only Day, Wins, GamesPlayed and Tosses are stored, so every other member takes its
        // default.
        var stored = Affection.Load(Bond);
        // RollTo returns true even for the stored day itself, and it fills the totals from the
        // day's counts: 3 games, 1 win and 2 tosses.
        Assert.True(stored.RollTo(day));
        Assert.Equal((3, 3, 1, 2), (stored.GamesPlayed, stored.TotalGames, stored.TotalWins, stored.TotalTosses));
    }

    [Fact]
    public void AMissingOrBrokenBondFileGivesAFreshRecord()
    {
        // A path that does not exist gives a fresh record instead of throwing.
        Assert.Null(Affection.Load(Bond + ".none").FirstMet);
        // Writing the broken files needs the folder, which the load above did not.
        Directory.CreateDirectory(Paths.Data);
        // A truncated object and the literal null cover both a parse failure and a document that
        // parses to null; each must give the defaults of 0 points, no FirstMet and the "Classic"
        // caption.
        foreach (var broken in new[] { "{\"Points\": 40", "null" })
        {
            File.WriteAllText(Bond, broken);
            var fresh = Affection.Load(Bond);
            Assert.Equal((0, (DateOnly?)null, "Classic"), (fresh.Points, fresh.FirstMet, fresh.Caption));
        }
    }

    // Drinks

    [Fact]
    public void DrinksComeOutByTheRollsAndTheCountFollowsTheResult()
    {
        // Under three drinks the heavy roll is never drawn: 0.4 is the dud roll and she likes it.
        var (good, result) = PetRoutines.Drink(new Rolls(0.4, 0, 4), 2, true);
        Assert.Equal((PetRoutines.DrinkResult.Good, "drinka2"), (result, Clips(good)));
        // With no drinks yet, a low first roll is a dud and only two rolls are used.
        Assert.Equal(PetRoutines.DrinkResult.Dud, PetRoutines.Drink(new Rolls(0.2, 1), 0, true).result);
        // At three drinks a dud uses one roll more than at zero drinks, because the heavy roll is
        // drawn too.
        Assert.Equal(PetRoutines.DrinkResult.Dud, PetRoutines.Drink(new Rolls(0.6, 0.2, 1), 3, true).result);
        var (sick, heavy) = PetRoutines.Drink(new Rolls(0.4, 0, 0, 1), 3, true);
        Assert.Equal((PetRoutines.DrinkResult.Sick, "drinkb1 queasy puke_duck down_arm rise"), (heavy, Clips(sick)));
        // With the flag false and a last roll of 0, the heavy drink comes out TooStrong and ends
        // in the ko3 knockout rather than the vomiting routine.
        var (ko, strong) = PetRoutines.Drink(new Rolls(0.4, 0, 0, 0), 3, false);
        Assert.Equal((PetRoutines.DrinkResult.TooStrong, "ko3"), (strong, Clips(ko)));

        // The count rises only on Good and stays on Dud, and either heavy result, Sick or
        // TooStrong, resets it to 0.
        Assert.Equal(3, PetRoutines.DrinksAfter(2, PetRoutines.DrinkResult.Good));
        Assert.Equal(2, PetRoutines.DrinksAfter(2, PetRoutines.DrinkResult.Dud));
        Assert.Equal(0, PetRoutines.DrinksAfter(4, PetRoutines.DrinkResult.Sick));
        Assert.Equal(0, PetRoutines.DrinksAfter(4, PetRoutines.DrinkResult.TooStrong));

        // A Rolls with no values throws on any draw, so this proves that nothing is drawn below
        // three drinks.
        Assert.Empty(PetRoutines.AfterDrink(2, true, new Rolls()));
        Assert.Empty(PetRoutines.AfterDrink(3, true, new Rolls(0.6)));
        Assert.Equal("ko3", Clips(PetRoutines.AfterDrink(3, false, new Rolls(0.5, 0))));
        // A low roll of 0.1 with the flag true plays the full vomiting sequence, ending in rise.
        Assert.Equal("queasy puke puke_splash rise", Clips(PetRoutines.AfterDrink(3, true, new Rolls(0.1, 0, 0))));
    }

    /// <summary>
    /// Lurk, the ko and down_ clips, puke_splash and queasy count as being on the floor; rise and
    /// the drinking clips do not.
    /// </summary>
    [Theory]
    [InlineData("lurk", true)]
    [InlineData("ko2", true)]
    [InlineData("down_head", true)]
    [InlineData("puke_splash", true)]
    [InlineData("queasy", true)]
    [InlineData("rise", false)]
    [InlineData("drinka1", false)]
    public void OnlyFloorClipsCountAsDown(string clip, bool down) => Assert.Equal(down, PetRoutines.IsDown(clip));

    // Playback

    [Fact]
    public void StepsPlayTheirFramesInOrder()
    {
        // The list fits two ping-pong passes over four frames (0 1 2 3 2 1 twice) and a closing 0,
        // followed by the step's 0.1 s at 20 per second held as two more 0s.
        Assert.Equal([0, 1, 2, 3, 2, 1, 0, 1, 2, 3, 2, 1, 0, 0, 0], PetPlayback.Order(new PetStep("a", 2, 0.1, PingPong: true), 4, 20));
        // A start of 2 bounces off the last frame and returns to 2.
        Assert.Equal([2, 3, 4, 3, 2], PetPlayback.Order(new PetStep("a", 1, PingPong: true, From: 2), 5, 20));
        // A start past the last frame clamps to frame 3 and plays only that frame.
        Assert.Equal([3], PetPlayback.Order(new PetStep("a", From: 9), 4, 20));
        Assert.Equal([0, 1, 2], PetPlayback.Order(new PetStep("a", 0, From: -2), 3, 20));
        // A clip with no frames gives no entries, whatever the step asks for.
        Assert.Empty(PetPlayback.Order(new PetStep("a", 3, 1), 0, 20));

        var anims = new Dictionary<string, int> { ["a"] = 5 };
        // Two passes of five frames at 10 per second make 1.0 s, and the step's 0.5 brings it to
        // 1.5; the unknown clip "gone" adds nothing.
        Assert.Equal(1.5, PetPlayback.Seconds([new PetStep("a", 2, 0.5), new PetStep("gone", 4)], anims, 10));
    }

    /// <summary>
    /// A priority request always starts. Otherwise a take in progress or her lurk clip blocks it,
    /// while any other clip or none lets it start.
    /// </summary>
    [Theory]
    [InlineData(true, true, "lurk", true)]
    [InlineData(false, true, null, false)]
    [InlineData(false, false, "lurk", false)]
    [InlineData(false, false, "idle07", true)]
    [InlineData(false, false, null, true)]
    public void OnlyPriorityPlaysOverATakeOrHerLurk(bool priority, bool take, string? showing, bool starts) =>
        Assert.Equal(starts, PetPlayback.MayStart(priority, take, showing));

    [Fact]
    public void ATossFallsToTheFloorAndBouncesOffTheWallsInsideTheScreen()
    {
        // This fall starts still at the top, and y grows downward to the floor at 500.
        var fall = new PetPlayback.Fall(100, 0, 0, 0, false);
        for (var i = 0; i < 600 && !fall.Landed; i++)
        {
            fall = PetPlayback.Fly(fall, 1 / 60.0, 0, 800, 0, 500);
            Assert.InRange(fall.Y, 0, 500);
        }
        // Landing pins her to the floor with both velocities zero and x unchanged.
        Assert.Equal(new PetPlayback.Fall(100, 500, 0, 0, true), fall);
        // A landed fall comes back unchanged, even after a whole second.
        Assert.Equal(fall, PetPlayback.Fly(fall, 1, 0, 800, 0, 500));

        // 790 + 600 × 0.05 = 820 passes the right wall, so x clamps to 800 and the speed reverses,
        // scaled by WallBounce; the left case clamps -20 to 0 in the same way.
        var right = PetPlayback.Fly(new PetPlayback.Fall(790, 100, 600, 0, false), 0.05, 0, 800, 0, 500);
        Assert.Equal((800.0, -600 * PetPlayback.WallBounce), (right.X, right.Vx));
        var left = PetPlayback.Fly(new PetPlayback.Fall(10, 100, -600, 0, false), 0.05, 0, 800, 0, 500);
        Assert.Equal((0.0, 600 * PetPlayback.WallBounce), (left.X, left.Vx));
        // 5 − 1000 × 0.05 passes the top, so y clamps to 0 and the vertical speed turns downward.
        var top = PetPlayback.Fly(new PetPlayback.Fall(10, 5, 0, -1000, false), 0.05, 0, 800, 0, 500);
        Assert.Equal(0, top.Y);
        Assert.True(top.Vy > 0);
    }

    [Fact]
    public void HerLipsFollowTheMouthLevelAndTheClipsFrameTable()
    {
        // Each shape has two lip pictures, x 195, width 30, the given height, a top table [150,
        // 152] and a one-entry picture table [1].
        PetPlayback.MouthShape Shape(string tex, double h) => new([tex + "0", tex + "1"], 195, 30, h, [150, 152], [1]);
        var mouths = new Dictionary<string, PetPlayback.MouthPair> { ["idle01"] = new(Shape("s", 8), Shape("l", 16)) };
        Assert.Null(PetPlayback.Overlay(mouths, "idle01", 0, 0));
        Assert.Null(PetPlayback.Overlay(mouths, "win", 0, 2));
        // Level 1 picks the small shape, and frame 0 takes top 150 and picture 1 from the tables.
        Assert.Equal(new PetPlayback.Lip("s1", 195, 150, 30, 8), PetPlayback.Overlay(mouths, "idle01", 0, 1));
        // Past the Y table the last top holds, and past V lip picture 0 shows.
        Assert.Equal(new PetPlayback.Lip("l0", 195, 152, 30, 16), PetPlayback.Overlay(mouths, "idle01", 9, 2));
    }

    // Desktop events

    [Theory]
    [InlineData("a.zip.crdownload", "a.zip", true)]
    [InlineData("b.PART", "b.iso", true)]
    [InlineData("a.zip", "b.zip", false)]
    [InlineData("a.zip.crdownload", "a.zip.part", false)]
    [InlineData("a.part", null, false)]
    public void ADownloadIsDoneWhenAPartialFileGetsItsFinalName(string? oldName, string? newName, bool done) =>
        Assert.Equal(done, DesktopEvents.DownloadDone(oldName, newName));

    [Fact]
    public void DrivesAndBatteryRules()
    {
        Assert.Equal("", DesktopEvents.Drives(0));
        Assert.Equal("A:", DesktopEvents.Drives(1));
        // Bit n names drive letter A plus n. Bit 26 lies past Z and is dropped, and an empty mask
        // gives "".
        Assert.Equal("E: F: Z:", DesktopEvents.Drives((1u << 4) | (1u << 5) | (1u << 25) | (1u << 26)));

        // A battery counts as low only when the first argument is 0 and the level is 15 or less,
        // and 255 is not low.
        Assert.True(DesktopEvents.LowBattery(0, 15));
        Assert.False(DesktopEvents.LowBattery(0, 16));
        Assert.False(DesktopEvents.LowBattery(1, 5));
        Assert.False(DesktopEvents.LowBattery(0, 255));
    }

    // Ask her

    [Fact]
    public void SheIsDealtThreeDifferentLunchesAndPicksOne()
    {
        var picks = new HashSet<int>();
        // Over 40 seeds, every deal must hold three different cards and a pick from 0 to 2, and
        // each of the three picks must occur at least once.
        for (var seed = 0; seed < 40; seed++)
        {
            var (cards, pick) = AskHer.Deal(new Random(seed));
            Assert.Equal(3, cards.Distinct().Count());
            Assert.InRange(pick, 0, 2);
            picks.Add(pick);
        }
        Assert.Equal(3, picks.Count);
    }
}
