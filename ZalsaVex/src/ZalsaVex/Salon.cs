/*
 * Runs the setup wizard in a single WPF window. Every navigation sets a Scene and redraws a fresh
 * 1060×680 canvas, and the portrait guide is moved onto that new canvas. Scene builders add
 * controls to the shared canvas and set the shared focus and escape fields, which Present then
 * applies. The user's picks live in an immutable Choices value that is replaced with `with`
 * copies. Run executes the install or restore Transaction on a separate STA thread, sends progress
 * back to the UI, and waits for the guide's spoken cue before showing the last scene. Without a
 * window, scenes still draw, so Shoot can render each one to PNG files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ZalsaVex;

internal sealed class Salon
{
    private readonly Window window;
    /// <summary>
    /// Loaded once and shared with the portrait. Its Lines, Fps, Intro and Speech timings drive the
    /// subtitles and the pause in Run.
    /// </summary>
    private readonly Performance show = Performance.Load(Studio.Asset);
    private readonly Portrait portrait;
    /// <summary>
    /// Whether the opening movie option can be chosen. The Opening button is enabled only when this
    /// and Shell are both on, and the All button copies this value into Opening.
    /// </summary>
    private bool opening = true;
    private Scene scene;
    private bool muted;
    private bool musicOn = true;
    /// <summary>
    /// busy cancels window closing, ignores Escape and blocks a second Run while a transaction is
    /// in flight. recovery marks a receipt that is present but incomplete, so the Undo and Error
    /// pages offer to resume.
    /// </summary>
    private bool busy, recovery;
    private TextBlock percent;
    private Border fill;
    /// <summary>
    /// The canvas for the current page. Draw replaces it every time, so any control reference from
    /// an earlier page points at a canvas that is no longer shown.
    /// </summary>
    private Canvas p;
    /// <summary>
    /// Makes ErrorPage show the "no receipt" variant instead of the failure details.
    /// </summary>
    private bool noReceipt;
    /// <summary>
    /// Swaps the guide page in for the Pieces or Settings content without changing the scene, so
    /// the step header and footer logic still see the original scene.
    /// </summary>
    private bool spotifyGuide;
    /// <summary>
    /// Both are cleared at the start of each Draw and set again by the scene builders. Footer binds
    /// escape to its back action, and Present focuses the focus control once it has loaded.
    /// </summary>
    private Action escape;
    private FrameworkElement focus;
    private TextBlock phase, count;
    /// <summary>
    /// The last reported status. The progress page reads it when it is rebuilt, so a redraw in the
    /// middle of a run shows the current numbers instead of blanks.
    /// </summary>
    private SetupStatus status;
    private string error = "";
    /// <summary>
    /// The window's persistent content. PrepareWindow scales it, and Present swaps its child for
    /// each new page.
    /// </summary>
    private readonly Viewbox frame = new();
    /// <summary>
    /// Shows nine tiles and extra buttons. Each tile carries a function that builds the next
    /// Choices from the current one, and every change goes through Change so the page is rebuilt
    /// around it.
    /// </summary>
    private void Pieces()
    {
        if (spotifyGuide) { SpotifyGuide(false); return; }
        Heading("Pick your pieces", "Shell and Wallpaper cycle through styles and Off. Other cards toggle on or off.");
        var tiles = 0;
        // Shell cycles dock → bar → off → dock. Any other layout value also steps to dock.
        var shell = choice.Layout != "off";
        string layout = choice.Layout switch { "dock" => "Floating dock", "bar" => "Full bar", _ => "Keep Windows taskbar" };
        Tile("Shell", layout, shell, () => choice with { Layout = choice.Layout switch { "dock" => "bar", "bar" => "off", _ => "dock" } });
        // The pet tile is disabled while Shell is off, but the Pet value itself is kept.
        Tile("Femme Seltabex", shell ? "Voiced desktop pet" : "Turn on Shell first", choice.Pet, () => choice with { Pet = !choice.Pet }, shell);
        // Wallpaper cycles Rose → Frost → Vigil → off → Rose. An unrecognised value starts the
        // cycle again at Rose.
        Tile("Wallpaper", choice.Paper == "off" ? "Keep current" : choice.Paper + "   /   3 prints", choice.Paper != "off", () => choice with { Paper = choice.Paper switch { "Rose" => "Frost", "Frost" => "Vigil", "Vigil" => "off", _ => "Rose" } });
        Tile("Night Watch", "Clock, music & stats", choice.Widget, () => choice with { Widget = !choice.Widget });
        Tile("Terminal", "Midnight profile, default font and console colors", choice.Terminal, () => choice with { Terminal = !choice.Terminal });
        Tile("Sounds", "27 Windows events", choice.Sounds, () => choice with { Sounds = !choice.Sounds });
        Tile("Cursors", "12 custom shapes", choice.Pointers, () => choice with { Pointers = !choice.Pointers });
        Tile("Gallery", "3 new themed folders", choice.Folders, () => choice with { Folders = !choice.Folders });
        Tile("Dark mode", "Rose window borders", choice.Accent, () => choice with { Accent = !choice.Accent });
        var movie = !shell ? "Turn on Shell first" : Package.HasOpening ? "Delays lock" : "Downloads on first play";
        // The On/Off suffix appears only when Shell is on and the movie is available. This is the
        // same condition that enables the button two lines below.
        var playMovie = Design.Click(p, "Opening   /   " + movie + (shell && opening ? choice.Opening ? "   ·   On" : "   ·   Off" : ""), 460, 510, 275, 40, () => Change(choice with { Opening = !choice.Opening }, "Opening"), choice.Opening, false);
        playMovie.Name = "Opening";
        playMovie.IsEnabled = opening && shell;
        // A disabled button gets the muted ink so it reads as unavailable on the dark page.
        if (!playMovie.IsEnabled) playMovie.Foreground = Studio.Ink("CAB2C4");
        SpotifyCard();
        // Opens the link through the shell. A launch failure is shown in a message box instead of
        // escaping the click handler.
        Design.Click(p, "Marlo’s free cursor pack on Ko-fi  ↗", 460, 557, 275, 28, () => { try { Process.Start(new ProcessStartInfo("https://cursors.example/pack") { UseShellExecute = true }); } catch (Exception x) { MessageBox.Show(x.Message, "Couldn’t open Ko-fi"); } }, false, false);
        Design.Label(p, "Separate download", 748, 560, 14, "CAB2C4");
        Design.Click(p, "Clear", 597, 613, 86, 44, () => Change(Choices.Empty, "Clear"), false, false).Name = "Clear";
        // All copies the current movie availability into Opening, so All never switches the movie
        // on when it cannot be offered.
        Design.Click(p, "All", 693, 613, 86, 44, () => Change(Choices.All with { Opening = opening }, "All"), false, false).Name = "All";
        // The review button stays disabled until at least one piece is picked.
        Footer("Back", () => Go(Scene.Welcome), "Review picks   →", () => Go(Scene.Review), choice.Any);

        // Normalizes the new selection and plays the portrait's approval only when the piece count
        // grows, for example from 3 to 4 after turning Sounds on. It then redraws and gives focus
        // back to the control named key, so keyboard users stay on the control they used.
        void Change(Choices next, string key)
        {
            var normal = next.Normalize();
            if (normal.Pieces().Length > choice.Pieces().Length) portrait.Approve();
            choice = normal;
            Draw(key);
        }

        // The tiles counter gives each tile its grid slot and its art, so the order of the Tile
        // calls above must match the cases below. Index 4 lands in column 1, row 1: x = 460 + 190
        // = 650 and y = 188 + 107 = 295.
        void Tile(string name, string hint, bool on, Func<Choices> pick, bool enabled = true)
        {
            int index = tiles++;
            int x = 460 + index % 3 * 190, y = 188 + index / 3 * 107;
            var tile = Design.Page(180, 99);
            Design.Box(tile, 0, 0, 180, 99, on ? "402036" : "271828", on ? "F26499" : "624054", 8);
            var art = Design.Page(124, 44); Design.At(tile, art, 9, 5);

            switch (index)
            {
                case 0:
                    // A dock is drawn as a narrower, more rounded bar. A full bar spans the whole
                    // art area.
                    bool docked = choice.Layout == "dock";
                    Design.Box(art, docked ? 12 : 0, 8, docked ? 100 : 124, 31, "180D1F", "624054", docked ? 12 : 2);
                    Design.Art(art, Studio.Image("start_spiral"), 23, 13, 21, 21);
                    Design.Art(art, Studio.Image("seal"), 52, 13, 21, 21);
                    Design.Art(art, Studio.Image("look"), 80, 13, 21, 21);
                    break;
                case 1: Design.Art(art, Studio.Image("peek"), 24, 0, 70, 75); break;
                // When Wallpaper is off, the preview still shows the Rose print.
                case 2: Design.Art(art, Print(on ? choice.Paper : "Rose"), 0, 3, 122, 69); break;
                case 3:
                    int clock = 0;
                    // Draws four digit images 26 apart and adds 7 from the third digit on, leaving
                    // a gap for the colon. The x positions are 5, 31, 64 and 90, and the colon is
                    // placed at 56.
                    foreach (var ch in "1014") Design.Art(art, Studio.Image("pink" + ch), 5 + clock * 26 + (clock++ > 1 ? 7 : 0), 6, 25, 33);
                    Design.Label(art, ":", 56, 3, 24, "FF6098", "title"); break;
                case 4:
                    Design.Box(art, 0, 4, 118, 37, "130E1B", "624054", 8);
                    Design.Label(art, "seltabex>", 9, 11, 17, "86E3D8", "mono");
                    Design.Box(art, 76, 13, 9, 18, "FF6098", null, 0); break;
                case 5:
                    for (int i = 0; i < 21; i++)
                    {
                        // Bar heights follow a sine pattern under an envelope that peaks at i = 9.
                        // There the scale is 32, so heights range from 4 to 36; at i = 0 the scale
                        // is 14. Each bar is centred on y = 22.
                        int h = 4 + (int)(Math.Abs(Math.Sin(i * 5)) * (32 - Math.Abs(i - 9) * 2));
                        Design.Box(art, 4 + i * 5, 22 - h / 2, 3, h, i % 4 == 0 ? "F4BE8A" : "FF6098", null, 8);
                    }
                    break;
                case 6:
                case 7:
                    // Index 6 shows the first three cursor symbols and index 7 the first three
                    // folder symbols.
                    for (int i = 0; i < 3; i++) Design.Art(art, Studio.Symbol(index == 6 ? Recipe.Cursors[i] : Recipe.Folders[i], 48), i * 39, 3, 38, 38);
                    break;
                case 8:
                    var colors = new[] { "110A17", "63304C", "FF2D78", "FFC79F" };
                    for (int i = 0; i < colors.Length; i++) Design.Box(art, i * 25, 7, 31, 31, colors[i], "995C76", 16);
                    break;
            }
            Design.Box(tile, 145, 11, 23, 23, on ? "FF6098" : "170F1C", on ? "FF6098" : "996783", 12);
            if (on) Design.Label(tile, "✓", 145, 10, 17, "261225");
            Design.Label(tile, name, 12, 48, 17);
            Design.Label(tile, hint, 12, 74, 13, on ? "FFD7E3" : "CAB2C4");
            // The accessible name carries the name, the hint and the on/off state. pick runs at
            // click time, so it reads the choice that is current then.
            var hit = Design.Click(tile, name + ", " + hint + ", " + (on ? "selected" : "off"), 0, 0, 180, 99, () => Change(pick(), "Tile" + index), false, true);
            hit.Name = "Tile" + index;
            hit.IsEnabled = enabled;
            // The first tile takes the initial keyboard focus.
            if (index == 0) focus = hit;
            if (!enabled) tile.Opacity = 0.4;
            Design.At(p, tile, x, y);
        }
    }
    /// <summary>
    /// The settings hub after install. Each card is enabled from the saved selection and launches
    /// its target through the shell.
    /// </summary>
    private void Hub()
    {
        if (spotifyGuide) { SpotifyGuide(true); return; }
        Heading("Seltabex Bell Settings", "Open your pieces here. To change the selection, restore and run the kit again.");
        int i = 0;
        Locations paths = Package.Paths;

        void Card(string name, string text, string icon, bool enabled, string target, string args = "")
        {
            // Two-column grid. x reads i before the increment in the y expression, so i = 3 gives
            // x = 746 and y = 288, and the next card uses 4.
            int x = 460 + i % 2 * 286, y = 203 + i++ / 2 * 85;
            var card = Design.Page(274, 77);
            Design.Box(card, 0, 0, 274, 77, "2D192B", "624054", 8);
            Design.Art(card, Studio.Image(icon), 12, 16, 44, 44);
            Design.Label(card, name, 68, 10, 18, "FFF1E6", "tall");
            Design.Label(card, enabled ? text : "Not installed", 68, 41, 13, enabled ? "86E3D8" : "CAB2C4");
            if (enabled) Design.Label(card, "›", 251, 19, 23, "FF6098");
            card.Opacity = enabled ? 1 : .72;
            // Shell execution lets one helper open executables, folders and ms-settings URIs
            // alike. Any launch failure is reported in a message box titled with the card name.
            var hit = Design.Click(card, name + ", " + (enabled ? text : "not installed"), 0, 0, 274, 77, () => { try { Process.Start(new ProcessStartInfo(target, args) { UseShellExecute = true }); } catch (Exception x) { MessageBox.Show(x.Message, name); } }, false, true);
            hit.IsEnabled = enabled;
            // The first enabled card takes focus. If none is enabled, Footer picks a default
            // instead.
            if (enabled && focus is null) focus = hit;
            Design.At(p, card, x, y);
        }

        Card("Start Seltabex Bell", "Also starts at sign-in", "start_spiral", choice.Layout != "off", paths.File("DaltaTra.exe"));
        Card("Show Night Watch", "Drag • right-click to close", "start_ring", choice.Widget, paths.File("ZalsaVex.exe"), "--widget");
        Card("Terminal", "Open Midnight profile", "look", choice.Terminal, "wt.exe", "-p \"Femme Seltabex - Midnight\"");
        Card("Sound scheme", "Windows sound events", "bell", choice.Sounds, "control.exe", "mmsys.cpl,,2");
        Card("Prints & cursors", "Browse the studio", "reach", choice.Pointers || choice.Paper != "off" || choice.Folders, paths.File("Studio"));
        Card("Gallery", "Open themed folders", "seal", choice.Folders, paths.File("Gallery"));
        Card("Accent", "Windows colors", "heart", choice.Accent, "ms-settings:colors");
        // Lock screen is always enabled, because it opens a Windows settings page even when no
        // print was installed.
        Card("Lock screen", choice.Paper == "off" ? "Windows settings" : "Choose a Studio print", "peek", true, "ms-settings:lockscreen");
        if (choice.Spotify) SpotifyCard(true);
        else Design.Label(p, choice.Layout == "off" ? "Your Windows taskbar stays in place." : "Right-click the bar or dock for Seltabex Settings and update controls.", 460, 562, 14, "CAB2C4");
        Footer("Close", Close, "Restore & remove…", AskToRestore);
    }
    private void AskToRestore()
    {
        try
        {
            // When a window exists and midnight.json is present in Package.Base, restore is handed
            // to a temporary copy of setup. Otherwise the Undo page opens in this process.
            if (window is not null && File.Exists(Path.Combine(Package.Base, "midnight.json"))) Handoff();
            else Go(Scene.Undo);
        }
        catch (Exception x)
        {
            // Any failure while copying or launching is shown together with a hint to reopen setup
            // from the extracted kit.
            MessageBox.Show(x.Message + "\nReopen setup from the extracted kit to restore.", "Seltabex Bell");
        }
    }
    /// <summary>
    /// Copies the sources of a widget-only kit into a new temporary folder and records their list
    /// in copies.txt. It then starts the copied setup with --uninstall, passes this process id in
    /// SELTABEX_PREVIOUS_UI, and closes this window. The restore therefore runs from files outside
    /// Package.Base.
    /// </summary>
    private void Handoff()
    {
        var directory = Directory.CreateTempSubdirectory("SeltabexRestore-").FullName;
        var kit = new Package(Choices.Empty with { Widget = true }, Package.Paths);
        foreach (var relative in kit.Sources)
        {
            var source = Path.Combine(Package.Base, relative);
            var copy = Path.Combine(directory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            // File.Copy does not overwrite, but the folder was just created, so each destination
            // is new.
            File.Copy(source, copy);
        }
        File.WriteAllLines(Path.Combine(directory, "copies.txt"), kit.Sources);
        Process.Start(new ProcessStartInfo(Path.Combine(directory, "ZalsaVex.exe"), "--uninstall") { Environment = { ["SELTABEX_PREVIOUS_UI"] = Environment.ProcessId.ToString() } });
        Close();
    }
    private readonly Journal journal = new(Package.Paths.Journal);
    /// <summary>
    /// The default selection before any receipt exists. Shoot reuses the same literal for its dock
    /// frames.
    /// </summary>
    private Choices choice = new Choices("dock", true, "Rose", true, true, false, false, false, false, false, false);

    private BitmapSource Print(string name)
    {
        // Renders each print once at width 960 and caches it by name, so later redraws reuse the
        // bitmap.
        return papers.TryGetValue(name, out var print) ? print : papers[name] = Studio.Paper(name, 960);
    }
    private readonly Dictionary<string, BitmapSource> papers = [];
    /// <summary>
    /// Without a window, only the portrait is created and no scene is drawn; Shoot relies on this.
    /// With a window, the saved receipt decides the first scene. No receipt on a restore request
    /// leads to the error page, an incomplete receipt leads to resuming Undo, and otherwise
    /// Settings or Welcome opens.
    /// </summary>
    public Salon(Window window, bool restore = false)
    {
        this.window = window;
        portrait = new Portrait(show);
        if (window is null)
        {
            return;
        }

        PrepareWindow(window);
        // Cancels closing while busy, so the window cannot be shut in the middle of an install or
        // restore.
        window.Closing += (_, e) => e.Cancel = busy;
        window.Closed += (_, _) => portrait.Close();
        var receipt = journal.Load();
        if (restore && receipt is null)
        {
            noReceipt = true;
            Go(Scene.Error);
            portrait.Music(musicOn);
            return;
        }
        // True only when a receipt exists and its Complete flag is false.
        recovery = receipt is { Complete: false };
        // A saved receipt replaces the default picks, so the hub and Undo pages describe what was
        // actually installed.
        if (receipt is not null) choice = receipt.Selection;

        if (recovery || restore) Go(Scene.Undo);
        else Go(receipt is null ? Scene.Welcome : Scene.Settings);
        portrait.Music(musicOn);
    }
    private void Go(Scene next)
    {
        // Changes the scene, redraws with the fade, and plays the scene's cue only when a window
        // exists.
        scene = next;
        Draw(transition: true);
        if (window is not null) portrait.Play(Cue.For(scene), muted);
    }
    private void Draw(string restoreFocus = null, bool transition = false)
    {
        // The portrait is reused across pages, so it is removed from the old canvas before
        // StageHeader adds it to the new one. A WPF element can have only one visual parent.
        if (portrait.Parent is Canvas previous) previous.Children.Remove(portrait);
        p = Design.Page(1060, 680, "170F1C");
        // Cleared so a page that sets no focus or Footer does not inherit stale handlers from the
        // previous page.
        focus = null; escape = null;
        StageHeader(Cue.For(scene));
        switch (scene)
        {
            case Scene.Welcome:
                Heading("The Midnight Pact", "Pick your pieces and review the plan before anything changes.");
                Desktop(460, 207, 560, choice.Paper);
                Design.Label(p, "Only your account changes. Restore & remove brings your settings back.", 460, 546, 15, "86E3D8");
                Footer("Close", Close, "Choose pieces   →", () => Go(Scene.Pieces));
                break;
            case Scene.Pieces:
                Pieces();
                break;
            case Scene.Settings:
                Hub();
                break;
            case Scene.Review:
                Review();
                break;
            case Scene.Details:
                Heading("The exact plan", "Read the paths and values below. Use Ctrl+A and Ctrl+C to copy the plan.");
                {
                    // Without a window, a fixed sample Locations is used so the plan text can
                    // still be built.
                    var text = new Package(choice, window is null ? new Locations(@"C:\Users\Darling\AppData\Local", @"C:\Users\Darling\AppData\Roaming\Microsoft\Windows\Start Menu\Programs", null, null, false) : Package.Paths).Describe();
                    var details = new TextBox { Text = text, Width = 560, Height = 362, Background = Studio.Ink("231727"), Foreground = Studio.Ink("FFF1E6"), FontFamily = new("Consolas"), FontSize = 14, Padding = new(12) };
                    details.IsReadOnly = true;
                    details.TextWrapping = TextWrapping.Wrap;
                    details.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                    details.BorderBrush = Studio.Ink("624054");
                    focus = Design.At(p, details, 460, 208);
                    Footer("Back", () => Go(Scene.Review), "Edit pieces", () => Go(Scene.Pieces));
                }
                break;
            case Scene.Installing:
            case Scene.Restoring:
                ProgressPage(scene == Scene.Restoring);
                break;
            case Scene.Finish:
                {
                    Heading("The night is yours", "Open Seltabex Bell Settings in Start to launch your pieces or restore.");
                    Desktop(460, 202, 560, choice.Paper);
                    Design.Label(p, SetupStatus.RefreshHint(choice), 460, 528, 15, "F4BE8A");
                    Design.Label(p, choice.Layout == "off" ? "Your taskbar stays. Open installed pieces from Settings." : "Starts at sign-in. Right-click the bar or dock and choose Exit Seltabex Bell to leave.", 460, 557, 15, "CAB2C4", "tall");
                    Footer("Close", Close, "Open settings   →", () => Go(Scene.Settings));
                    break;
                }
            case Scene.Undo:
                {
                    Heading(recovery ? "Resume Restore" : "Restore & remove?", SetupStatus.BeforeRestore(choice, recovery));
                    Notes(
                        ("01", "Restore previous values", "Restore puts back the settings and files in your receipt. This replaces later edits to those same items."),
                        ("02", "Remove the kit", "Setup removes its shortcuts, installed files and shell preferences. Your own Gallery files stay in place."),
                        ("03", "After Restore", SetupStatus.RefreshHint(choice) + (choice.Spotify ? " Undo manual Spotify changes separately." : "")));
                    // In recovery, the left button closes the window; otherwise it returns to
                    // Settings. The main action hands off to a temporary copy when the kit marker
                    // file is present, and otherwise restores in place.
                    Footer(recovery ? "Close" : "Cancel", recovery ? Close : (Action)(() => Go(Scene.Settings)), recovery ? "Resume Restore" : "Restore & remove", () => { if (File.Exists(Path.Combine(Package.Base, "midnight.json"))) AskToRestore(); else Run(true); });
                    break;
                }
            case Scene.Restored:
                Heading("Pact released", "The saved settings are back. The installation receipt has been cleared.");
                Design.Art(p, Studio.Image("seal"), 646, 258, 188, 188);
                Design.Label(p, SetupStatus.RefreshHint(choice), 460, 505, 16, "F4BE8A", width: 560, center: true);
                Footer("", Close, "Done", Close);
                break;
            case Scene.Error:
                ErrorPage();
                break;
        }
        // The named control is used only if it exists and is enabled. Otherwise the focus chosen
        // by the builder is kept.
        if (restoreFocus is not null) focus = FindControl(p, restoreFocus) ?? focus;
        Present(transition);
    }
    /// <summary>
    /// Depth-first search through nested canvases, because tiles and cards are canvases inside the
    /// page. A disabled control with the right name is skipped and the search continues.
    /// </summary>
    private static Control FindControl(Canvas page, string key)
    {
        foreach (var child in page.Children)
        {
            if (child is Control control && control.IsEnabled && control.Name == key) return control;
            if (child is Canvas canvas && FindControl(canvas, key) is { } nested) return nested;
        }
        return null;
    }
    private void ErrorPage()
    {
        // Shown when restore was asked for but no journal exists. It offers only Close.
        if (noReceipt)
        {
            Heading("No receipt found", "There’s no saved installation for this Windows account.");
            Notes(("01", "Check the account", "Sign in to the account you used for setup and open Seltabex Bell Settings from Start."),
                ("02", "Keep your files", "If the receipt is missing, Setup can’t safely restore your previous settings. Nothing was removed."));
            Footer("", Close, "Close", Close);
            return;
        }
        Heading("Setup paused", recovery ? "Your receipt is still here. Close any apps using the files, then resume Restore." : "Review your choices or extract a fresh copy of the kit. You can try again from the review screen.");
        Design.Label(p, "WHAT HAPPENED", 460, 225, 15, "F4BE8A", "tall");
        var details = new TextBox { Text = error };
        details.IsReadOnly = true;
        details.Width = 560; details.Height = 245;
        details.TextWrapping = TextWrapping.Wrap;
        details.FontSize = 16;
        details.Background = Studio.Ink("2A182A");
        details.BorderBrush = Studio.Ink("624054");
        details.Foreground = Studio.Ink("FFF1E6");
        details.Padding = new(16);
        details.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Design.At returns the placed box, which gets an accessible name because it has no
        // visible caption of its own.
        AutomationProperties.SetName(Design.At(p, details, 460, 265), "Setup error details");
        Design.Label(p, "Select the details above to copy them.", 460, 527, 15, "CAB2C4");
        Footer("Close", Close, recovery ? "Review restore" : "Edit pieces", () => Go(recovery ? Scene.Undo : Scene.Pieces));
    }
    private void Close() => window?.Close();
    private void Heading(string title, string hint)
    {
        Design.Label(p, title, 458, 95, 40, "FFF1E6", "title");
        Design.Label(p, hint, 460, 151, 15, "CAB2C4", width: 560);
    }
    /// <summary>
    /// Draws the divider and the two footer buttons. Escape is bound to the back action even when
    /// the left label is empty, so Escape still closes pages that show only Done. On Review,
    /// Settings and Undo, the default focus goes to the secondary button rather than the button
    /// that installs or restores.
    /// </summary>
    private void Footer(string left, Action back, string right, Action next, bool enabled = true)
    {
        Design.Box(p, 460, 593, 560, 1, "543147", radius: 8);
        escape = back;
        var secondary = left.Length > 0 ? Design.Click(p, left, 460, 613, 119, 44, back, false, false) : null;
        var action = Design.Click(p, right, 815, 613, 205, 44, next, true, false);
        action.IsEnabled = enabled;
        if (!enabled) action.Opacity = .5;
        if (focus is null) focus = scene is Scene.Review or Scene.Settings or Scene.Undo ? secondary : action;
    }
    private void Desktop(int x, int y, double w, string paper)
    {
        // The preview is laid out at 960×540 and scaled down by a Viewbox to width w.
        var board = Design.Page(960, 540, "28192B");
        if (paper != "off") Design.Art(board, Print(paper), 0, 0, 960, 540);
        else Design.Label(board, "Your wallpaper stays", 0, 233, 36, "CAB2C4", "title", 960, true);
        if (choice.Widget)
        {
            var sample = new Viewbox { Width = 187 };
            sample.Child = NightWatch.Sample();
            Design.At(board, sample, 742, 24);
        }
        if (choice.Pet) Design.Art(board, Studio.Image("pet/idle/000.png"), 531, 352, 262, 147);
        if (choice.Layout != "off")
        {
            bool dock = choice.Layout == "dock";
            Design.Box(board, dock ? 313 : 0, 488, dock ? 334 : 960, 48, "F7150D1B", "624054", dock ? 17 : 0);
            int i = 0;
            // Five taskbar icons, 46 apart, starting at x = 331.
            foreach (var icon in (string[])["start_spiral", "seal", "look", "start_ring", "peek"]) Design.Art(board, Studio.Image(icon), 331 + i++ * 46, 496, 32, 32);
            Design.Label(board, "10:14 pm", 562, 495, 20, "FF6098", "tall");
        }
        var browser = new Viewbox { Width = w };
        browser.Child = board;
        Design.At(p, browser, x, y);
        // The outline height w × 0.5625 matches the 960×540 board; for w = 560 it is 315.
        Design.Box(p, x, y, w, w * .5625, "00000000", "624054", 0);
    }
    /// <summary>
    /// Rows start at y = 215 and sit 116 apart, so three notes are placed at 215, 331 and 447.
    /// </summary>
    private void Notes(params (string Glyph, string Heading, string Text)[] notes)
    {
        int top = 215;
        foreach (var (n, heading, text) in notes)
        {
            Design.Box(p, 460, top, 41, 35, "422038", "8E4768", 8);
            Design.Label(p, n, 460, top + 3, 19, "FF9CBB", "title", 41, true);
            Design.Label(p, heading, 515, top, 21, "FFF1E6", "title");
            Design.Label(p, text, 515, top + 36, 15, "CAB2C4", width: 495);
            top += 116;
        }
    }
    private void Review()
    {
        Heading("Read the pact", "Only your account changes. " + choice.SignInHint());
        Notes(("01", "Your pieces", string.Join("  ·  ", choice.Pieces())),
            ("02", "Your way back", "A local receipt saves the original settings before the first change. Open Seltabex Bell Settings in Start to restore them."),
            ("03", "Before you sign", (choice.Opening ? "The optional movie delays locking until playback ends. " : "") + (choice.Paper != "off" ? "Wallpaper needs one display and a static picture. Keep the original file for restore." : choice.Layout != "off" ? "To leave, right-click the bar or dock and choose Exit Seltabex Bell." : "Keep the extracted kit. You can reopen it to restore your settings.")));
        // Building the exact plan can throw, so a failure here goes to the error page instead of
        // crashing the click handler.
        Design.Click(p, "View exact plan", 514, 549, 160, 32, () => { try { Go(Scene.Details); } catch (Exception x) { error = SetupStatus.Explain(x); Go(Scene.Error); } }, false, false);
        Footer("Edit pieces", () => Go(Scene.Pieces), "Install for me   →", () => Run(false));
    }
    /// <summary>
    /// A small toggle card that opens the guide. On the hub it sits lower (542 instead of 509). Its
    /// name "Spotify" lets the guide's back action return focus to it.
    /// </summary>
    private void SpotifyCard(bool installed = false)
    {
        var y = installed ? 542 : 509;
        var card = Design.Page(275, 42, "00000000");
        Design.Box(card, 0, 0, 275, 42, choice.Spotify ? "402036" : "271828", choice.Spotify ? "FF6098" : "624054", 8);
        Design.Box(card, 10, 7, 28, 28, "150D1B", "FF6098", 14);
        Design.Box(card, 16, 13, 16, 16, "722144", "624054", 8);
        Design.Box(card, 22, 19, 4, 4, "F4BE8A", radius: 8);
        Design.Label(card, "Spotify theme   /   Guide", 46, 9, 15, "FFF1E6", "tall");
        Design.Label(card, installed ? "›" : choice.Spotify ? "✓" : "+", 238, 5, 21, "FF6098", width: 28, center: true);
        var hit = Design.Click(card, "Spotify theme guide, " + (choice.Spotify ? "selected" : "off"), 0, 0, 275, 42, () => { spotifyGuide = true; Draw(); }, false, true);
        hit.Name = "Spotify";
        Design.At(p, card, 745, y);
    }
    /// <summary>
    /// A four-step guide with a Copy button per step. The notice label is a polite live region, so
    /// screen readers announce each copy result.
    /// </summary>
    private void SpotifyGuide(bool installed)
    {
        Heading("Spotify at midnight", installed ? "Setup copied two theme files. Apply them separately with Spicetify." : "Setup can copy two files. It won’t install Spicetify or change Spotify for you.");
        var notice = Design.Label(p, "", 460, 552, 14, "86E3D8", width: 255);
        AutomationProperties.SetLiveSetting(notice, AutomationLiveSetting.Polite);
        void Step(int index, string name, string text)
        {
            // Rows are 76 apart from y = 191, so step 4 sits at 419.
            int y = 191 + (index - 1) * 76;
            Design.Box(p, 460, y, 560, 69, "291728", "624054", 8);
            Design.Label(p, "0" + index, 474, y + 17, 23, "FF6098", "title");
            Design.Label(p, name, 516, y + 6, 15, "FFF1E6", "tall");
            Design.Label(p, text, 516, y + 32, 13, "CAB2C4", "mono", 408);
            AutomationProperties.SetName(Design.Click(p, "Copy", 934, y + 17, 72, 35, () =>
            {
                // Clipboard.SetText throws ExternalException when another process holds the
                // clipboard. The user is asked to try again.
                try { Clipboard.SetText(text); notice.Text = "Step " + index + " copied."; }
                catch (ExternalException) { notice.Text = "Clipboard busy. Try Copy again."; }
            }, false, false), "Copy step " + index);
        }
        Step(1, "Open this site in a browser for Spicetify installation help.", "https://spicetify.app/");
        Step(2, installed ? "Find your theme here in File Explorer." : "Select Copy theme below to put the files here.", @"%APPDATA%\spicetify\Themes\FemmeSeltabex");
        Step(3, "After setup, choose Midnight in PowerShell.", "spicetify config current_theme FemmeSeltabex color_scheme midnight");
        Step(4, "Apply in PowerShell. Repeat after Spotify updates.", "spicetify apply");
        Design.Label(p, "Copy puts text on the clipboard. To undo a manual theme change, switch back in Spicetify before using Restore.", 460, 496, 14, "F4BE8A", width: 560);
        // Both footer buttons leave the guide and put focus back on the card that opened it.
        Footer("", () => { spotifyGuide = false; Draw("Spotify"); }, installed ? "Back to settings" : "Back to pieces", () => { spotifyGuide = false; Draw("Spotify"); });
        // Only the pre-install variant can toggle copying the theme. After install the selection
        // comes from the receipt.
        if (!installed) Design.Click(p, (choice.Spotify ? "✓   Copy theme during setup" : "○   Copy theme during setup"), 727, 542, 293, 40, () => { choice = choice with { Spotify = !choice.Spotify }; Draw("CopyTheme"); }, choice.Spotify, false).Name = "CopyTheme";
    }
    /// <summary>
    /// Wraps the frame in a ScrollViewer, keeps the 1060:680 ratio and never scales below 0.85. At
    /// 800×600 the fit would be 0.755, so 0.85 is used (901×578) and scrollbars appear. Escape runs
    /// the page's back action unless a transaction is busy.
    /// </summary>
    private void PrepareWindow(Window host)
    {
        var scroll = new ScrollViewer { Content = frame, Focusable = false, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        host.Content = scroll;
        scroll.SizeChanged += (_, e) => { double ratio = Math.Max(.85, Math.Min(e.NewSize.Width / 1060, e.NewSize.Height / 680)); frame.Width = 1060 * ratio; frame.Height = 680 * ratio; };
        host.PreviewKeyDown += (_, e) => { if (e.Key != Key.Escape || busy || escape is null) return; e.Handled = true; escape(); };
    }
    private void Present(bool transition)
    {
        if (window is null) return;
        var target = focus;
        // Focus is requested once the control loads, because a control cannot take focus before it
        // is in the visual tree.
        if (target is not null) target.Loaded += (_, _) => { if (target.IsVisible) target.Focus(); };
        frame.Child = p;
        // The fade-in plays only when the system has client-area animation turned on.
        if (transition && SystemParameters.ClientAreaAnimation) p.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.72, 1, TimeSpan.FromMilliseconds(160)));
    }
    /// <summary>
    /// Rendered once for the whole process at twice the 420×680 logical size. The fixed Random seed
    /// puts the stars in the same places every time.
    /// </summary>
    private static readonly Lazy<BitmapSource> Stage = new(() => Studio.Paint(840, 1360, dc =>
    {
        dc.PushTransform(new ScaleTransform(2, 2));
        var board = new Rect(0, 0, 420, 680);
        dc.DrawRectangle(new RadialGradientBrush(Studio.ColorOf("923251"), Studio.ColorOf("240F25")), null, board);
        dc.PushOpacity(.11);
        dc.DrawImage(Studio.Image("prints/Rose.png"), new Rect(-395, 0, 1210, 680));
        dc.Pop();
        dc.DrawRectangle(new LinearGradientBrush(Studio.ColorOf("001F1020"), Studio.ColorOf("F21F1020"), 90), null, board);
        Studio.Dial(dc, new(210, 325), 231, "ED9F85");
        Studio.Dial(dc, new(210, 325), 173, "D67A77");
        var random = new Random(11);
        for (int i = 0; i < 136; i++) Studio.Star(dc, random.Next(420), random.Next(680), i % 11 == 0 ? 9 : 2, "BBFFC897");
        dc.Pop();
    }));
    /// <summary>
    /// Builds the left column: stage art, portrait, subtitle, Replay and the Music and Voice
    /// switches. The right-hand header shows the step and progress bar.
    /// </summary>
    private void StageHeader(Cue cue)
    {
        Design.Art(p, Stage.Value, 0, 0, 420, 680);
        Design.Box(p, 419, 0, 1, 680, "A17168", null, 8);
        Design.Art(p, Studio.Image("seal"), 30, 28, 46, 46);
        Design.Label(p, "Seltabex Bell", 88, 20, 29, "FFF1E6", "title");
        Design.Label(p, "F E M M E   S O U L E   /   S E T U P", 90, 61, 12, "F4BE8A", "tall");
        Design.At(p, portrait, 0, 99);
        Design.Box(p, 24, 484, 372, 117, "F51D1122", "A75672", 14);
        Design.Label(p, "Femme Seltabex", 45, 496, 20, "FF9CBB", "title");
        Design.Label(p, show.Lines[cue.Key].En, 45, 532, 18, width: 330);
        Design.Label(p, "JAPANESE  /  EN SUBS", 258, 499, 13, "CAB2C4", "tall");
        var replay = Design.Click(p, "Replay", 24, 618, 108, 38, () => portrait.Play(cue, muted), false, false);
        replay.TabIndex = 100;
        void Switch(string label, int x, bool on, Action<bool> change)
        {
            // on is a captured copy. Each click flips it and passes the new value to change.
            // TabIndex comes from x, so tab order runs Replay (100), Music (144), Voice (276).
            var button = Design.Click(p, label + (on ? " on" : " off"), x, 618, 120, 38, () => change(on = !on), false, false);
            button.TabIndex = x;
            void Paint() { button.Content = label + (on ? " on" : " off"); button.Foreground = Studio.Ink(on ? "86E3D8" : "CAB2C4"); AutomationProperties.SetName(button, label + (on ? " on" : " off")); }
            Paint();
            button.Click += (_, _) => Paint();
        }
        Switch("Music", 144, musicOn, on => portrait.Music(musicOn = on));
        // Turning Voice off silences the portrait at once; turning it on replays the current cue
        // with sound.
        Switch("Voice", 276, !muted, on => { muted = !on; if (muted) portrait.Silence(); else portrait.Play(cue, false); });
        // Maps scenes to the four wizard steps. Settings, Undo, Restoring, Restored and Error get
        // 0, which shows the plain title and a single divider instead of the segmented bar.
        int step = scene switch
        {
            Scene.Welcome => 1,
            Scene.Pieces => 2,
            Scene.Review or Scene.Details => 3,
            Scene.Installing or Scene.Finish => 4,
            _ => 0
        };
        string page = spotifyGuide ? "SPOTIFY"
            : scene == Scene.Details ? "PLAN"
            : cue.Guide.ToUpperInvariant();
        Design.Label(p, "♦    " + (step > 0 ? "THE MIDNIGHT PACT" : "FEMME SELTABEX") + "     /     " + page, 460, 29, 15, "F4BE8A", "tall");
        if (scene == Scene.Pieces && !spotifyGuide)
        {
            var count = choice.Pieces().Length;
            Design.Label(p, count switch { 1 => "1 piece selected", 0 => "Choose at least one piece", _ => $"{count} pieces selected" }, 790, 29, 15, count == 0 ? "F4BE8A" : "86E3D8", "tall", width: 230).TextAlignment = TextAlignment.Right;
        }
        else if (step > 0) Design.Label(p, $"STEP   0{step}   /   04", 850, 29, 15, "CAB2C4", "tall", width: 170).TextAlignment = TextAlignment.Right;
        if (step == 0) Design.Box(p, 460, 70, 560, 2, "624054", radius: 8);
        else for (int i = 0; i < 4; i++) Design.Box(p, 460 + i * 142, 70, 134, 3, i < step ? "FF6098" : "624054", radius: 1);
    }
    /// <summary>
    /// Rebuilt on every redraw, so it recreates the labels and immediately shows the last stored
    /// status. The wheel turns backwards during restore.
    /// </summary>
    private void ProgressPage(bool undo)
    {
        Heading(undo ? "Returning your keys" : "Sealing the pact", "Keep Setup open. The file step can take longer than the others.");
        Design.Box(p, 550, 189, 380, 260, "00000000", radius: 8).Background = new RadialGradientBrush(Studio.ColorOf("8C9B244C"), Studio.ColorOf("00250E28"));
        Design.Art(p, Studio.Image("start_ring"), 643, 220, 194, 194);
        var wheel = Design.Art(p, Studio.Image("start_spiral"), 668, 245, 144, 144);
        if (window is not null && SystemParameters.ClientAreaAnimation)
        {
            var turn = new System.Windows.Media.RotateTransform();
            wheel.RenderTransformOrigin = new Point(.5, .5);
            wheel.RenderTransform = turn;
            turn.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, new DoubleAnimation(0, undo ? -360 : 360, TimeSpan.FromSeconds(9)) { RepeatBehavior = RepeatBehavior.Forever });
            // The endless rotation is cleared when the wheel unloads, so it does not keep running
            // after the page is replaced.
            wheel.Unloaded += (_, _) => turn.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, null);
        }
        Design.Box(p, 460, 449, 560, 134, "2A182A", "624054", 12);
        count = Design.Label(p, "", 484, 467, 14, "F4BE8A", "tall");
        phase = Design.Label(p, "", 484, 495, 18, width: 405);
        AutomationProperties.SetLiveSetting(phase, AutomationLiveSetting.Polite);
        percent = Design.Label(p, "", 892, 475, 34, "86E3D8", "title", 104, false);
        percent.TextAlignment = TextAlignment.Right;
        Design.Box(p, 484, 545, 512, 9, "624054", radius: 8);
        fill = Design.Box(p, 484, 545, 0, 9, "FF6098", radius: 8);
        fill.Background = new LinearGradientBrush(Studio.ColorOf("DE387A"), Studio.ColorOf("FFBE99"), 0);
        ShowProgress(status);
        Design.Label(p, undo ? "Your own Gallery files stay in place." : "Your receipt keeps the original settings for Restore.", 460, 618, 15, "CAB2C4", width: 560, center: true);
    }
    private void ShowProgress(SetupStatus value)
    {
        count.Text = value.Count;
        phase.Text = value.Action;
        percent.Text = value.Percent + "%";
        // The track is 512 wide, so each percent is 5.12 px; 50% gives 256.
        fill.Width = value.Percent * 5.12;
    }
    /// <summary>
    /// Installs or restores. A restore needs a journal file and refuses to start while the widget
    /// or shell mutex exists. After success it shows 100%, waits for the guide's line to finish,
    /// then moves on. Any failure goes to the error page.
    /// </summary>
    private async void Run(bool remove)
    {
        if (busy || window is null) return;
        try
        {
            if (remove && !File.Exists(Package.Paths.Journal))
            {
                noReceipt = true; Go(Scene.Error); return;
            }
            // The second TryOpenExisting reuses running, so at most one opened handle is disposed.
            if (remove && (Mutex.TryOpenExisting(@"Local\SeltabexMidnightWidget", out var running) || Mutex.TryOpenExisting("FemmeSeltabex.Shell", out running)))
            {
                running?.Dispose();
                MessageBox.Show(window, "Right-click the bar or dock and choose Exit Seltabex Bell. Right-click Night Watch to close it, then try Restore again.", "Close Seltabex Bell first");
                return;
            }
            busy = true;
            status = SetupStatus.Start(remove);
            Go(remove ? Scene.Restoring : Scene.Installing);
            // Created on the UI thread, so reports are posted back to it. Reports that arrive
            // after the scene has changed are ignored.
            IProgress<SetupStatus> updates = new Progress<SetupStatus>(value => { if (busy && scene is Scene.Installing or Scene.Restoring) ShowProgress(value); });
            var cue = Cue.For(scene);
            // Started before the work so the wait overlaps it. Muted, it is the intro frames
            // divided by Fps; otherwise it is speech frames divided by Fps, plus the line's
            // duration, plus 0.25 s. For example, 48 frames at 24 fps with Dur 3 gives 5.25 s.
            var cueTime = Task.Delay(TimeSpan.FromSeconds(muted ? show.Intro(cue) / (double)show.Fps : show.Speech(cue) / (double)show.Fps + show.Lines[cue.Key].Dur + .25));
            await RunOnSta(() =>
            {
                var kit = remove ? null : new Package(choice, Package.Paths);
                var transaction = new Transaction(new WindowsStore(kit), journal);
                var saved = remove ? journal.Load() : null;
                // A restore counts the saved receipt's steps; an install counts the plan's
                // entries.
                int total = remove ? saved!.Count : kit!.Plan.Length;
                // The first report shows a restore starting at total and an install starting at 0.
                Step(remove ? total : 0);
                void Step(int position)
                {
                    // For a restore, position p describes Steps[p − 1], and 0 has no change. For
                    // an install, position p describes Plan[p], and total has none.
                    var change = remove
                        ? position <= 0 ? null : saved!.Steps[position - 1].Change
                        : position >= total ? null : kit!.Plan[position];
                    updates.Report(SetupStatus.Step(remove, total, position, change?.Kind));
                }
                if (remove) transaction.Uninstall(Step);
                else transaction.Install(choice, kit!.Plan, Step);
            });
            ShowProgress(new(100, remove ? "Settings restored" : "Your pieces are ready", "COMPLETE"));
            await cueTime;
            Go(remove ? Scene.Restored : Scene.Finish);
        }
        catch (Exception x)
        {
            // If the journal still exists after a failure, the error page offers to resume
            // restore.
            recovery = File.Exists(Package.Paths.Journal);
            error = SetupStatus.Explain(x);
            Go(Scene.Error);
        }
        finally { busy = false; }
    }
    /// <summary>
    /// Runs the action on a new STA thread and completes the task when it finishes. Exceptions are
    /// stored in the task, so the await in Run rethrows them on the UI thread. Asynchronous
    /// continuations keep the caller from resuming on the worker thread.
    /// </summary>
    private static Task RunOnSta(Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() => { try { action(); done.SetResult(); } catch (Exception x) { done.SetException(x); } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
    /// <summary>
    /// Renders a fixed sequence of pages and assets into directory. Each Frame uses the current
    /// fields, so the assignments between frames decide what each image shows. Some of them, such
    /// as choice and status, carry over to later frames.
    /// </summary>
    public void Shoot(string directory)
    {
        Directory.CreateDirectory(directory);
        string save(string name) => Path.Combine(directory, name + ".png");
        // Switches scene, optionally swaps the cue's gesture, poses the portrait at the given
        // frame, then saves the current canvas.
        void Frame(string name, Scene s, int frame = 12, string reaction = null)
        {
            Go(s);
            var cue = Cue.For(s);
            if (reaction is not null) cue = cue with { Gesture = reaction };
            portrait.Preview(cue, frame, muted, musicOn);
            Design.Save(p, save("setup_" + name));
        }

        Frame("01_welcome", Scene.Welcome, 18);
        Frame("01_welcome_closed", Scene.Welcome, 0);
        Frame("01_welcome_small", Scene.Welcome, 8);
        Frame("02_pieces", Scene.Pieces, 13);
        // The same 901×578 size the window shrinks to at its 0.85 minimum scale.
        var compact = new Viewbox { Width = 901, Height = 578 };
        compact.Child = p;
        Design.Save(compact, save("setup_02_compact"));
        spotifyGuide = true; Frame("02_spotify", Scene.Pieces, 13); spotifyGuide = false;
        Frame("02_invitation", Scene.Pieces, 34);
        // Renders the Pieces page with the movie unavailable, then makes it available again for
        // later frames.
        opening = false; choice = choice with { Paper = "Vigil" }; Frame("02_missing_movie", Scene.Pieces, 12); opening = true;
        choice = Choices.Empty; muted = true; musicOn = false; Frame("02_empty", Scene.Pieces, 12);
        musicOn = true;
        choice = Choices.All;
        Frame("02_all", Scene.Pieces, 7, Cue.Reactions[0]);
        muted = false;
        Frame("03_review", Scene.Review, 17);
        choice = Choices.Empty with { Widget = true }; Frame("03_widget", Scene.Review, 17);
        choice = new Choices("dock", true, "Rose", true, true, false, false, false, false, false, false);
        Frame("03_dock", Scene.Review, 17);
        choice = Choices.All; Frame("03_plan", Scene.Details, 12);

        // status must be set before the frame, because ProgressPage reads it while drawing.
        status = SetupStatus.Start(false);
        Frame("04_preparing", Scene.Installing, 12);
        status = SetupStatus.Step(false, 76, 52, Kind.Registry);
        Frame("04_installing", Scene.Installing, 12);

        Frame("05_finish_windup", Scene.Finish, 14);
        Frame("05_finish_lift", Scene.Finish, 15);
        Frame("05_finish", Scene.Finish, 27);
        if (show.Dance is not null) Frame("05_finish_dance", Scene.Finish, 59);
        Frame("05_finish_idle", Scene.Finish, 108);
        Frame("06_settings", Scene.Settings);
        spotifyGuide = true; Frame("06_spotify", Scene.Settings); spotifyGuide = false;
        choice = Choices.Empty with { Widget = true }; Frame("06_minimal", Scene.Settings);
        Frame("05_widget", Scene.Finish, 108);
        choice = Choices.All;
        Frame("07_uninstall", Scene.Undo, 18);
        status = SetupStatus.Step(true, 76, 1, Kind.Package);
        Frame("08_restoring", Scene.Restoring);
        Frame("09_restored", Scene.Restored, 46);
        error = "The Terminal fragment is in use. Close Windows Terminal and try again.";
        Frame("error", Scene.Error);
        // recovery stays true for the resume frame after it. noReceipt is reset right after its
        // frame.
        recovery = true; Frame("interrupted", Scene.Error);
        Frame("resume", Scene.Undo);
        noReceipt = true; Frame("no_receipt", Scene.Error); noReceipt = false;

        // The assembly version, cut to three parts, labels both restart panels.
        var version = typeof(Program).Assembly.GetName().Version.ToString(3);
        Design.Save(new Midnight.RestartPanel(false, version, Studio.Title, Studio.Tall), save("setup_update"));
        Design.Save(new Midnight.RestartPanel(true, version, Studio.Title, Studio.Tall), save("setup_rollback"));

        Design.Save(Design.Terminal(), save("terminal"));
        Design.Save(Design.Collection(), save("cursors_and_icons"));
        string studio = Directory.CreateDirectory(Path.Combine(directory, "studio")).FullName;
        // Writes the cursor and folder icon files produced by Studio.Icon; the flag chooses the
        // cursor form.
        foreach (var cursor in Recipe.Cursors) File.WriteAllBytes(Path.Combine(studio, cursor + ".cur"), Studio.Icon(cursor, true));
        foreach (var folder in Recipe.Folders) File.WriteAllBytes(Path.Combine(studio, folder + ".ico"), Studio.Icon(folder, false));
        // Each wallpaper is rendered at width 2560 and saved in lower case.
        foreach (var paper in Recipe.Papers) File.WriteAllBytes(save("wallpaper_" + paper.ToLowerInvariant()), Studio.Png(Studio.Paper(paper, 2560)));

        var preview = Design.Page(720, 390, "170F1C");
        Design.Save(NightWatch.Sample(), save("night_watch"));
        File.WriteAllBytes(save("companion"), Studio.Png(Studio.Image("pet/idle/000.png")));
        // Composes a preview that sets the widget sample and an info card over a dimmed Vigil
        // print.
        Design.Art(preview, Print("Vigil"), 0, 0, 720, 405, .48);
        Design.At(preview, NightWatch.Sample(), 40, 39);
        Design.At(preview, NightWatch.Card(new(2026, 12, 13, 7, 8, 0), 27, 73, "No active player", "Now playing"), 380, 39);
        Design.Save(preview, save("widgets"));
    }
}
