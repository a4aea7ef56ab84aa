/*
 * Lays out the download with the README's kit command and checks that the launcher sits beside the
 * setup folder and that the setup's Package, loaded from the kit itself, accepts that folder for
 * every choice. Package reads its kit from the program's base directory, so this test points the
 * base directory at the kit's setup folder and runs alone.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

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
                    Assert.NotEmpty(plan.Cast<object>());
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
}
