/*
 * Lays out the download with the README's kit command and checks that the launcher sits beside the
 * setup folder and that the setup's Package, loaded from the kit itself, accepts that folder for
 * every choice and takes the shell and the sounds only when chosen; and runs the setup's --update
 * job on an installed home. Package reads its kit from the program's base directory, so these
 * tests point the base directory at a setup folder and run alone.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;
using ZalsaVex;

namespace Seltabex.Tests;

[CollectionDefinition("Kit", DisableParallelization = true)]
public sealed class KitCollection;

[Collection("Kit")]
public sealed class KitTests
{
    private static string Root([System.Runtime.CompilerServices.CallerFilePath] string here = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    [Fact]
    public void TheKitCommandLaysOutADownloadThatPackageAcceptsForEveryChoice()
    {
        var kit = Directory.CreateTempSubdirectory("kit").FullName;
        var psi = new ProcessStartInfo("bash") { UseShellExecute = false, RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(Root(), "kit.sh"));
        psi.ArgumentList.Add(kit);
        using (var build = Process.Start(psi)!)
        {
            var log = build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            Assert.True(build.ExitCode == 0, log);
        }
        Assert.True(File.Exists(Path.Combine(kit, "Install Seltabex Bell.exe")));
        var setup = Path.Combine(kit, "Seltabex Bell setup files") + Path.DirectorySeparatorChar;

        var original = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", setup);
        try
        {
            var zalsa = new AssemblyLoadContext("kit", isCollectible: true).LoadFromAssemblyPath(Path.Combine(setup, "ZalsaVex.dll"));
            var choices = zalsa.GetType("ZalsaVex.Choices", true)!;
            var locations = Activator.CreateInstance(zalsa.GetType("ZalsaVex.Locations", true)!, kit, kit, null, null, false);
            var package = zalsa.GetType("ZalsaVex.Package", true)!;
            foreach (var layout in new[] { "off", "bar", "dock" })
            for (var flags = 0; flags < 16; flags++)
            {
                // Layout, Pet, Paper, Widget, Terminal, Sounds, Pointers, Folders, Accent, Opening, Spotify.
                object[] picks = { layout, (flags & 1) != 0, "Rose", true, true, (flags & 2) != 0, true, true, true, (flags & 4) != 0, (flags & 8) != 0 };
                var choice = Activator.CreateInstance(choices, picks);
                try
                {
                    var plan = (Array)package.GetProperty("Plan")!.GetValue(Activator.CreateInstance(package, choice, locations))!;
                    // The package step comes first; its manifest holds the shell only with a layout
                    // and the sound scheme only with Sounds.
                    var manifest = (string)choices.Assembly.GetType("ZalsaVex.Change", true)!.GetProperty("Value")!.GetValue(plan.GetValue(0))!;
                    Assert.Equal(layout != "off", manifest.Split('\n').Contains("DaltaTra.exe"));
                    Assert.Equal((flags & 2) != 0, manifest.Contains(Path.Combine("Assets", "sounds")));
                }
                catch (TargetInvocationException e)
                {
                    Assert.Fail($"{choice}: {e.InnerException}");
                }
            }
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", original);
            Directory.Delete(kit, true);
        }
    }

    [Fact]
    public void TheUpdateReplacesOnlyChangedFilesAndKeepsTheReplacedOnesForRollback()
    {
        // Studio keeps the asset folder it first resolves: the tests' own. The setup's files and
        // the asset folders Package names by path are laid out here; the assets it takes through
        // Studio lie outside this setup folder, so the update leaves them out.
        _ = Studio.Library;
        var setup = Directory.CreateTempSubdirectory("setup").FullName + Path.DirectorySeparatorChar;
        foreach (var file in new[] { "ZalsaVex.exe", "ZalsaVex.dll", "ZalsaVex.deps.json", "ZalsaVex.runtimeconfig.json",
                     "Microsoft.Windows.SDK.NET.dll", "WinRT.Runtime.dll", "finish-restore.ps1" })
            File.WriteAllText(Path.Combine(setup, file), file);
        Directory.CreateSymbolicLink(Path.Combine(setup, "Assets"), Studio.Asset(""));
        var home = Path.Combine(Directory.CreateTempSubdirectory("home").FullName, "SeltabexMidnight");

        var original = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", setup);
        try
        {
            new Package(new Choices("off", false, "off", Widget: true, Terminal: false), Package.Paths).Install(home);
            File.WriteAllText(Path.Combine(setup, "ZalsaVex.dll"), "new");
            // Pid 0 leaves out waiting for the shell and the Windows-only end, starting it again;
            // no receipt lies in this user's local data, so extending it is left out too.
            Assert.Equal(0, Program.Main(["--update", home, "0"]));
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", original);
        }
        Assert.Equal("new", File.ReadAllText(Path.Combine(home, "ZalsaVex.dll")));
        Assert.Equal("ZalsaVex.dll", File.ReadAllText(Path.Combine(home, "Rollback", "ZalsaVex.dll")));
        Assert.Equal(["ZalsaVex.dll"], File.ReadAllLines(Path.Combine(home, "Rollback", "replaced.txt")));
    }
}
