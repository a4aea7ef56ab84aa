/*
 * Builds the install set for one normalized choice of options: a map from destination path to an
 * existing source file, and a map from destination path to a deferred byte generator, both filled
 * in the constructor. The joined keys of both maps form the manifest passed to Recipe.Plan, whose
 * steps Describe prints. Install writes every copy and then every generated file under a target
 * folder. Remove later reads that manifest back from a Change and deletes the listed files, then
 * any folders left empty, deepest first.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace ZalsaVex;

internal sealed class Package {
    private readonly Choices selection;
    private readonly Locations locations;
    /// <summary>
    /// Maps each path relative to the install root to its absolute source file. Keys compare
    /// case-insensitively, so two spellings of one path count as one entry.
    /// </summary>
    private readonly Dictionary<string, string> copies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds files with no source on disk. Each value builds its bytes only when called, so images
    /// and icons are rendered during Install, and Describe can call the settings generator again.
    /// </summary>
    private readonly Dictionary<string, Func<byte[]>> designs = new(StringComparer.OrdinalIgnoreCase);
    public static string Base => AppContext.BaseDirectory;
    /// <summary>
    /// True when the opening video is either in the assets or already in the per-user FemmeSeltabex
    /// video folder.
    /// </summary>
    public static bool HasOpening => File.Exists(Studio.Asset("video/opening_en.mp4"))
        || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"FemmeSeltabex\video\opening_en.mp4"));
    public static Locations Paths => new(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), HasPwsh());
    /// <summary>
    /// Looks for PowerShell 7 either as the per-user WindowsApps alias or under Program Files. The
    /// result goes into Locations.
    /// </summary>
    private static bool HasPwsh() => File.Exists(Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\pwsh.exe"))
        || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            @"PowerShell\7\pwsh.exe"));
    public Change[] Plan { get; }
    /// <summary>
    /// Gives source paths relative to the setup folder. An asset resolved outside that folder comes
    /// out with ..\ segments.
    /// </summary>
    public IEnumerable<string> Sources => copies.Values.Select(path => Path.GetRelativePath(Base, path));

    public Package(Choices choices, Locations paths) {
        locations = paths;
        var chosen = selection = choices.Normalize();
        // Registers one copy. A path starting with Assets\ drops that seven-character prefix and
        // resolves through Studio.Asset, so Assets\img\seal.png asks for img\seal.png; any other
        // path is under the setup folder. A missing source aborts the whole constructor, and a
        // repeated key keeps the last source.
        void Copy(string relative) {
            var source = relative.StartsWith(@"Assets\") ? Studio.Asset(relative[7..])
                : Path.Combine(Base, relative);
            if (!File.Exists(source)) {
                throw new FileNotFoundException("Missing kit file", source);
            }
            copies[relative] = source;
        }
        // The text becomes UTF-8 bytes only when the generator runs.
        void Text(string relative, string text) => designs[relative] = () => Encoding.UTF8.GetBytes(text);
        foreach (var file in new[] {
                     "ZalsaVex.exe", "ZalsaVex.dll", "ZalsaVex.deps.json",
                     "ZalsaVex.runtimeconfig.json", "Microsoft.Windows.SDK.NET.dll",
                     "WinRT.Runtime.dll"
                 }) {
            Copy(file);
        }
        Copy("finish-restore.ps1");
        // Picks up every other .dll, plus createdump.exe, from beside the setup. TryAdd keeps the
        // entries registered above. Names starting with ZalsaVex. or DaltaTra. are skipped
        // here, so shell files are taken only when a layout is chosen.
        foreach (var source in Directory.EnumerateFiles(Base).Order()) {
            var name = Path.GetFileName(source);
            if (name.EndsWith(".dll") || name == "createdump.exe") {
                if (!name.StartsWith("ZalsaVex.") && !name.StartsWith("DaltaTra.")) {
                    copies.TryAdd(name, source);
                }
            }
        }
        // The sounds folder is copied only when UI sounds are chosen; the other four folders
        // always are.
        foreach (var folder in chosen.Sounds ? new[] { "fonts", "prints", "terminal", "sfx", "sounds" }
                     : new[] { "fonts", "prints", "terminal", "sfx" }) {
            foreach (var source in Directory.GetFiles(Studio.Asset(folder)).Order()) {
                Copy(Path.Combine("Assets", folder, Path.GetFileName(source)));
            }
        }
        foreach (var image in new[] { "seal", "speech_box", "speech_tape", "speech_wait",
                     "look", "start_ring", "start_spiral", "peek", "heart", "reach", "bell" }) {
            Copy($@"Assets\img\{image}.png");
        }
        for (var i = 0; i < 10; i++) {
            Copy($@"Assets\img\pink{i}.png");
        }
        // Copies every asset the performance lists, turning its forward slashes into backslashes
        // to match the other keys.
        var stage = Performance.Load(Studio.Asset);
        foreach (var relative in stage.Assets()) {
            Copy($@"Assets\{relative.Replace('/', '\\')}");
        }
        if (chosen.Layout != "off") {
            // A midnight.json beside the setup means the shell files sit in the same folder;
            // otherwise they are read from the Shell subfolder.
            var shell = File.Exists(Path.Combine(Base, "midnight.json")) ? Base
                : Path.Combine(Base, "Shell");
            foreach (var source in Directory.EnumerateFiles(shell).Order()) {
                var name = Path.GetFileName(source);
                // Because && binds tighter than ||, this takes any .dll plus any DaltaTra. file
                // that is not a .pdb. TryAdd leaves DLLs already taken from the setup folder in
                // place.
                if (name.EndsWith(".dll") || name.StartsWith("DaltaTra.") && !name.EndsWith(".pdb")) {
                    copies.TryAdd(name, source);
                }
            }
            // Checked after gathering, so a shell folder that lacks one of these files fails
            // before anything is written.
            foreach (var required in new[] { "DaltaTra.exe", "DaltaTra.dll",
                         "DaltaTra.runtimeconfig.json", "DaltaTra.deps.json",
                         "ManagedShell.dll" }) {
                if (!copies.ContainsKey(required)) {
                    throw new FileNotFoundException("Incomplete shell", required);
                }
            }
            foreach (var source in Directory.GetFiles(Studio.Asset("music"), "*.mp3").Order()) {
                Copy(Path.Combine("Assets", "music", Path.GetFileName(source)));
            }
            Copy(@"Assets\music\beats.json");
            if (chosen.Pet) {
                // With the pet on, the four folders are copied whole, subfolders included. Entries
                // come straight from the directory listing, so they skip the existence check in
                // Copy.
                foreach (var folder in new[] { "pet", "voice", "pet_hd", "stage" }) {
                    foreach (var source in Directory.GetFiles(Studio.Asset(folder), "*",
                                 SearchOption.AllDirectories).Order()) {
                        copies[Path.Combine("Assets", folder, Path.GetRelativePath(Studio.Asset(folder), source))] = source;
                    }
                }
            } else {
                // Without the pet, only frames 000 to 011 of the win animation are copied.
                for (var i = 0; i < 12; i++) {
                    Copy($@"Assets\pet\win\{i:000}.png");
                }
            }
            // Settings file for the shell. It is generated only when a layout is chosen, which is
            // why Describe prints it under the same condition.
            Text(@"State\settings.json", JsonSerializer.Serialize(new {
                Mode = chosen.Layout,
                PetEnabled = chosen.Pet,
                Opening = chosen.Opening,
                UiSounds = chosen.Sounds
            }));
            // Checked here rather than left to Copy, so a missing video is skipped instead of
            // failing. A video found only in the user folder is not copied.
            if (chosen.Opening && File.Exists(Studio.Asset("video/opening_en.mp4"))) {
                Copy(@"Assets\video\opening_en.mp4");
            }
        }
        // The normalized choices are always saved, whether or not a layout is chosen.
        Text("midnight.json", JsonSerializer.Serialize(chosen));
        if (chosen.Paper != "off") {
            foreach (var paper in Recipe.Papers) {
                // Each paper is rendered only when its generator runs during Install.
                designs[$@"Studio\{paper}.png"] = () => Studio.Png(Studio.Paper(paper, 2560));
            }
        }
        if (chosen.Pointers) {
            foreach (var cursor in Recipe.Cursors) {
                designs[$@"Studio\{cursor}.cur"] = () => Studio.Icon(cursor, true);
            }
        }
        if (chosen.Folders) {
            foreach (var folder in Recipe.Folders) {
                designs[$@"Studio\{folder}.ico"] = () => Studio.Icon(folder, false);
                // This desktop.ini points two levels up from Gallery\<folder> to the root, where
                // Studio\<folder>.ico is written, so Explorer shows the generated icon on that
                // folder.
                Text($@"Gallery\{folder}\desktop.ini", $"[.ShellClassInfo]\r\nIconResource=..\\..\\Studio\\{folder}.ico,0\r\n");
            }
        }
        if (chosen.Spotify) {
            foreach (var file in Recipe.ThemeFiles) {
                Copy("Assets\\spicetify\\FemmeSeltabex\\" + file);
            }
        }
        // Copies come first, then generated files. Remove later splits this newline-joined list to
        // find the installed files.
        var manifest = string.Join('\n', copies.Keys.Concat(designs.Keys));
        // The last function reads a theme file by name through the copy map.
        Plan = Recipe.Plan(chosen, paths,
            File.ReadAllText(Studio.Asset("terminal/terminal-fragment.json")), manifest,
            name => File.ReadAllText(copies["Assets\\spicetify\\FemmeSeltabex\\" + name]), null);
    }

    /// <summary>
    /// File.Copy without overwrite throws if a destination file already exists, so the target must
    /// not already hold these files. All copies are written first, then all generated files.
    /// </summary>
    public void Install(string target) {
        Directory.CreateDirectory(target);
        foreach (var (relative, source) in copies) {
            var destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(source, destination);
        }
        foreach (var (relative, build) in designs) {
            var destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllBytes(destination, build());
            // Explorer reads a desktop.ini only in a folder marked read-only or system, so the
            // folder gets the read-only flag. Remove clears that flag again before deleting.
            if (relative.EndsWith("desktop.ini")) {
                File.SetAttributes(destination, FileAttributes.Hidden | FileAttributes.System);
                var directory = Path.GetDirectoryName(destination)!;
                File.SetAttributes(directory, File.GetAttributes(directory) | FileAttributes.ReadOnly);
            }
        }
    }

    /// <summary>
    /// The settings line calls the settings generator. That generator exists only when a layout is
    /// chosen, the same condition that guards this line.
    /// </summary>
    public string Describe() =>
        $"Midnight • current user • {JsonSerializer.Serialize(selection)}\n" +
        $"Backup before first write: {locations.Journal}\n" +
        $"{selection.SignInHint()}\n" +
        (selection.Layout != "off" ? $"State\\settings.json = {Encoding.UTF8.GetString(designs[@"State\settings.json"]())}\n" : "") +
        (selection.Folders ? "Gallery folders marked read-only for Explorer icons. desktop.ini files marked hidden and system.\n" : "") +
        (selection.Opening ? "Opening supplied in Assets or read from the existing user video folder. Delays locking until playback ends.\n" : "") +
        string.Join("\n", Plan.Select(step => step.Plan()));

    /// <summary>
    /// package.Target is the install root, and package.Value is the newline-separated manifest
    /// written at install time.
    /// </summary>
    public static void Remove(Change package) {
        var root = Path.GetFullPath(package.Target);
        if (!Directory.Exists(root)) {
            return;
        }
        var levels = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { root };
        var authored = new[] { @"State\minimize-animation.txt", @"State\minimize-animation.txt.tmp",
            @"State\settings.json.tmp", @"State\clean-exit", @"State\taskbar-state.txt",
            @"State\shell.log", @"State\update.log" };
        // Files the shell writes while running, and the update helper's update.log, are added to
        // the manifest entries, so they are removed too.
        foreach (var file in authored.Concat(package.Value.Split('\n'))) {
            var destination = Path.GetFullPath(Path.Combine(root, file));
            // Any entry that resolves outside the root, such as ..\x, aborts the removal. Entries
            // listed before it have already been handled.
            if (!destination.StartsWith(root + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("Invalid file in receipt");
            }
            // Records every folder from the file's parent up to the root: Gallery\A\desktop.ini
            // adds root\Gallery\A, root\Gallery and root. A linked folder anywhere on that chain
            // stops the removal instead of being followed.
            for (var level = Path.GetDirectoryName(destination); level != null
                 && level.Length >= root.Length; level = Path.GetDirectoryName(level)) {
                var info = Directory.Exists(level) ? File.GetAttributes(level) : 0;
                if (Directory.Exists(level) && info.HasFlag(FileAttributes.ReparsePoint)) {
                    throw new IOException("Remove the directory link before restoring: " + level);
                }
                levels.Add(level);
            }
            // This file is not deleted; its folder is handed to MinimizePolicy.Restore instead.
            if (file == @"State\minimize-animation.txt") { DaltaTra.MinimizePolicy.Restore(
                new DaltaTra.WindowAnimationSystem(Path.GetDirectoryName(destination)!)); }
            else if (File.Exists(destination)) { File.Delete(destination); }
        }
        // Rollback and Updates are not in the manifest. They are deleted with all their contents,
        // unless they are links.
        foreach (var saved in new[] { "Rollback", "Updates" }) {
            var path = Path.Combine(root, saved);
            var info = Directory.Exists(path) ? File.GetAttributes(path) : 0;
            if (Directory.Exists(path) && !info.HasFlag(FileAttributes.ReparsePoint)) {
                Directory.Delete(path, true);
            }
        }
        // Longest paths come first, so a child folder is emptied and removed before its parent is
        // checked. Gallery folders lose the read-only flag that Install set, and only empty
        // folders are deleted, so any leftover user files keep their folders and the root.
        foreach (var level in levels.OrderByDescending(d => d.Length)) {
            if (!Directory.Exists(level)) {
                continue;
            }
            if (Recipe.Folders.Contains(Path.GetFileName(level))) {
                File.SetAttributes(level, File.GetAttributes(level) & ~FileAttributes.ReadOnly);
            }
            if (!Directory.EnumerateFileSystemEntries(level).Any()) {
                Directory.Delete(level);
            }
        }
    }
}
