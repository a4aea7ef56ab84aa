/*
 * The shell's saved preferences: one live instance (App.Settings) that every window reads and
 * writes, loaded from Paths.Settings (settings.json, which the setup seeds with Mode, PetEnabled,
 * Opening and UiSounds) and saved back through a temporary file that is then moved over it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DaltaTra;

public sealed class SeltabexSettings
{
    // Layout and look. Defaults follow the setup's own defaults (Choices) where it has one.
    /// <summary>"bar" or "dock".</summary>
    public string Mode { get; set; } = "dock";
    /// <summary>"left" or "center".</summary>
    public string BarAlign { get; set; } = "center";
    /// <summary>"ring", "spiral" or "ringspiral" (Deck.Style).</summary>
    public string StartStyle { get; set; } = "ringspiral";
    public bool ShowSeltabexSprite { get; set; } = true;
    public bool UiSounds { get; set; }
    /// <summary>A MinimizeStyle name; MinimizePolicy.Parse reads it.</summary>
    public string MinimizeAnimation { get; set; } = "Windows";
    public bool WinKeyOpensStart { get; set; } = true;
    public bool GuideOpened { get; set; }
    public bool Opening { get; set; }

    // Pins and order.
    public List<string> Pins { get; set; } = new();
    public List<string> TaskOrder { get; set; } = new();
    public List<string> StartPins { get; set; } = new();
    public bool StartPinsSeeded { get; set; }
    /// <summary>Null until the tray is seeded or a pin is toggled: the tray service keeps its own pins.</summary>
    public List<string>? TrayPins { get; set; }
    public bool TraySeededFromWindows { get; set; }
    /// <summary>Start menu centre as a fraction of the work area's width; null centres it on the start button.</summary>
    public double? StartX { get; set; }

    // Widgets.
    public List<string> EnabledWidgets { get; set; } = new();
    /// <summary>Null keeps the built-in order (WidgetRules.Order).</summary>
    public List<string>? WidgetOrder { get; set; }
    /// <summary>Null until a city is chosen in the weather widget.</summary>
    public WeatherCity? City { get; set; }

    // Updates.
    public bool AutoUpdate { get; set; } = true;
    /// <summary>The version the user chose to skip; null skips none.</summary>
    public string? SkipVersion { get; set; }

    // Music and lyrics. Lyrics send the song's title to lrclib.net, so they start off.
    public bool MusicOn { get; set; }
    public bool MusicAtStartup { get; set; } = true;
    public bool MusicLights { get; set; } = true;
    /// <summary>"all", "one" or "off".</summary>
    public string MusicRepeat { get; set; } = "all";
    public bool MusicShuffle { get; set; }
    public int MusicTrack { get; set; }
    public double MusicVolume { get; set; } = 0.5;
    public bool LyricsEnabled { get; set; }
    public bool PillLyrics { get; set; }

    // The pet.
    public bool PetEnabled { get; set; } = true;
    /// <summary>"s", "m" or "l".</summary>
    public string PetSize { get; set; } = "m";
    /// <summary>"off", "sometimes" or "often".</summary>
    public string PetChatter { get; set; } = "sometimes";
    /// <summary>Her spot as a fraction of the screen's width, 0 to 1.</summary>
    public double PetX { get; set; } = 0.5;
    public bool PetHideInGames { get; set; } = true;
    public bool PetReacts { get; set; } = true;
    public bool PetGoodnight { get; set; } = true;
    public bool PetDance { get; set; } = true;
    public bool PetVoice { get; set; } = true;
    public double PetVolume { get; set; } = 0.8;
    public bool PetSubtitles { get; set; } = true;
    public bool PetSubtitlesJa { get; set; }
    public bool PetQuiet { get; set; }
    public bool PukeyMode { get; set; }
    public string QuickWheelHotkey { get; set; } = "Alt+Q";
    public bool AiCompanionEnabled { get; set; }

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Reads Paths.Settings. A missing, unreadable or broken file gives the defaults; nothing is
    /// thrown and no folder is created.
    /// </summary>
    public static SeltabexSettings Load()
    {
        try
        {
            if (File.Exists(Paths.Settings))
                return JsonSerializer.Deserialize<SeltabexSettings>(File.ReadAllText(Paths.Settings), Json) ?? new();
        }
        catch (Exception ex) { Paths.Log("settings: " + ex.Message); }
        return new();
    }

    /// <summary>
    /// Puts a valid value back in every setting a hand-edited or older file left empty or out of
    /// range. TrayPins, WidgetOrder, StartX, City and SkipVersion stay null, where null has a meaning.
    /// </summary>
    public void EnsureDefaults()
    {
        static string OneOf(string? value, params string[] allowed) => Array.IndexOf(allowed, value) >= 0 ? value! : allowed[0];
        Mode = OneOf(Mode, "dock", "bar");
        BarAlign = OneOf(BarAlign, "center", "left");
        StartStyle = Deck.Style(StartStyle);
        MinimizeAnimation = MinimizePolicy.Parse(MinimizeAnimation).ToString();
        MusicRepeat = OneOf(MusicRepeat, "all", "one", "off");
        PetSize = OneOf(PetSize, "m", "s", "l");
        PetChatter = OneOf(PetChatter, "sometimes", "off", "often");
        QuickWheelHotkey ??= "Alt+Q";
        Pins ??= new();
        TaskOrder ??= new();
        StartPins ??= new();
        EnabledWidgets ??= new();
        MusicVolume = Math.Clamp(MusicVolume, 0, 1);
        PetVolume = Math.Clamp(PetVolume, 0, 1);
        PetX = Math.Clamp(PetX, 0, 1);
    }

    /// <summary>
    /// Writes settings.json.tmp and moves it over settings.json, so a crash never leaves half a
    /// file. Failures are logged, never thrown; preview mode writes nothing.
    /// </summary>
    public void Save()
    {
        if (Paths.Preview) return;
        try
        {
            Directory.CreateDirectory(Paths.Data);
            var temp = Paths.Settings + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Json));
            File.Move(temp, Paths.Settings, true);
        }
        catch (Exception ex) { Paths.Log("settings not saved: " + ex.Message); }
    }
}
