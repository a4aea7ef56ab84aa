/*
 * Runs the shell's settings file as the shell does at start (Load, EnsureDefaults, Save) through
 * Paths.Settings in the State folder beside the tests: the file the setup seeds, a later change
 * saved over it, a broken file, hand-edited values repaired, and preview mode writing nothing.
 * Paths.Preview is process-wide, so these tests run apart from the others.
 */
using System.Text.Json;
using DaltaTra;
using Xunit;

namespace Seltabex.Tests;

/// <summary>
/// DisableParallelization stops this collection from running alongside any other collection, and
/// the class stays empty because xUnit only reads the attribute on it.
/// </summary>
[CollectionDefinition("Shell settings", DisableParallelization = true)]
public sealed class ShellSettingsCollection { }

[Collection("Shell settings")]
public sealed class ShellSettingsTests : IDisposable
{
    /// <summary>
    /// Four values as the setup writes them, reused as the byte-for-byte baseline in the preview
    /// test.
    /// </summary>
    private const string Seeded = """{"Mode":"bar","PetEnabled":false,"Opening":true,"UiSounds":true}""";

    public ShellSettingsTests()
    {
        Directory.CreateDirectory(Paths.Data);
        // xUnit builds a new instance per test, so calling Dispose here clears files a crashed
        // earlier run left behind, and each test starts with no settings file.
        Dispose();
    }

    public void Dispose()
    {
        File.Delete(Paths.Settings);
        // A leftover temp file would make the later File.Exists checks fail for reasons that have
        // nothing to do with the Save under test.
        File.Delete(Paths.Settings + ".tmp");
    }

    [Fact]
    public void TheSetupsFileLoadsIsCompletedAndLaterChangesSaveOverIt()
    {
        File.WriteAllText(Paths.Settings, Seeded);
        var settings = SeltabexSettings.Load();
        settings.EnsureDefaults();
        settings.Save();

        var loaded = SeltabexSettings.Load();
        // The four seeded values must come through EnsureDefaults and the first Save unchanged.
        Assert.Equal(("bar", false, true, true), (loaded.Mode, loaded.PetEnabled, loaded.Opening, loaded.UiSounds));
        loaded.TrayPins = ["volume"];
        loaded.StartX = 0.25;
        loaded.City = new WeatherCity("Oslo", 59.91, 10.75);
        loaded.Save();
        Assert.False(File.Exists(Paths.Settings + ".tmp"));

        var again = SeltabexSettings.Load();
        Assert.Equal(["volume"], again.TrayPins);
        Assert.Equal(0.25, again.StartX);
        Assert.Equal(new WeatherCity("Oslo", 59.91, 10.75), again.City);
        // Mode was never touched after loading, so this shows the second Save kept existing values
        // next to the new ones.
        Assert.Equal("bar", again.Mode);
    }

    /// <summary>
    /// Truncated JSON must be logged, while the literal null parses and gives the defaults without
    /// a log line.
    /// </summary>
    [Theory]
    [InlineData("{\"Mode\":\"bar\",", true)]
    [InlineData("null", false)]
    public void ABrokenFileGivesTheDefaults(string text, bool logged)
    {
        File.WriteAllText(Paths.Settings, text);
        // Only text appended during this Load counts, so the log's current length is taken first;
        // a missing log counts as length 0.
        var log = File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : "";
        var settings = SeltabexSettings.Load();
        // Comparing the serialized JSON checks every serialized property against a fresh instance
        // at once.
        Assert.Equal(JsonSerializer.Serialize(new SeltabexSettings()), JsonSerializer.Serialize(settings));
        var added = (File.Exists(Paths.LogFile) ? File.ReadAllText(Paths.LogFile) : "")[log.Length..];
        Assert.Equal(logged, added.Contains("settings: "));
        // Load must not overwrite or delete the broken file.
        Assert.Equal(text, File.ReadAllText(Paths.Settings));
    }

    [Fact]
    public void EnsureDefaultsRepairsHandEditedValuesAndKeepsValidOnes()
    {
        File.WriteAllText(Paths.Settings, """
            {"Mode":"tower","BarAlign":null,"StartStyle":"swirl","MinimizeAnimation":"genie","MusicRepeat":"",
             "PetSize":"xl","PetChatter":null,"QuickWheelHotkey":null,"Pins":null,"TaskOrder":null,
             "StartPins":null,"EnabledWidgets":null,"MusicVolume":3,"PetVolume":-1,"PetX":1.5,
             "TrayPins":null,"WidgetOrder":null,"StartX":null,"City":null,"SkipVersion":null}
            """);
        var s = SeltabexSettings.Load();
        s.EnsureDefaults();
        Assert.Equal(["dock", "center", "ringspiral", "Windows", "all", "m", "sometimes", "Alt+Q"],
            [s.Mode, s.BarAlign, s.StartStyle, s.MinimizeAnimation, s.MusicRepeat, s.PetSize, s.PetChatter, s.QuickWheelHotkey]);
        Assert.All(new[] { s.Pins, s.TaskOrder, s.StartPins, s.EnabledWidgets }, Assert.Empty);
        // Out-of-range numbers are pulled back into 0 to 1, so 3 becomes 1.0, -1 becomes 0.0 and
        // 1.5 becomes 1.0.
        Assert.Equal((1.0, 0.0, 1.0), (s.MusicVolume, s.PetVolume, s.PetX));
        // For these five, null is a valid stored value, so repair leaves them null.
        Assert.True(s.TrayPins is null && s.WidgetOrder is null && s.StartX is null && s.City is null && s.SkipVersion is null);

        // Each value is one EnsureDefaults accepts, including PetX at the lower bound 0 and the
        // mixed-case "Velvet".
        var valid = new SeltabexSettings
        {
            Mode = "bar", BarAlign = "left", StartStyle = "spiral", MinimizeAnimation = "Velvet", MusicRepeat = "one",
            PetSize = "s", PetChatter = "often", QuickWheelHotkey = "Ctrl+Shift+W", MusicVolume = 0.25, PetX = 0,
        };
        var before = JsonSerializer.Serialize(valid);
        valid.EnsureDefaults();
        Assert.Equal(before, JsonSerializer.Serialize(valid));
    }

    [Fact]
    public void PreviewModeSavesNothing()
    {
        File.WriteAllText(Paths.Settings, Seeded);
        Paths.Preview = true;
        // The finally resets the process-wide flag even if Save throws, so later tests do not run
        // in preview mode.
        try { new SeltabexSettings { Mode = "dock" }.Save(); }
        finally { Paths.Preview = false; }
        Assert.Equal(Seeded, File.ReadAllText(Paths.Settings));
        Assert.False(File.Exists(Paths.Settings + ".tmp"));
    }
}
