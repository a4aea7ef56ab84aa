/*
 * Runs the built launcher under Mono from a temporary folder whose setup is a script that records
 * the folder it ran in and each argument it received, and checks that every argument arrives intact.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Xunit;

namespace Seltabex.Tests;

public sealed class LauncherTests
{
    private static string Launcher => typeof(LauncherTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "Launcher").Value!;

    [Fact]
    public void StartsTheSetupBesideItWithEachArgumentIntact()
    {
        var root = Directory.CreateTempSubdirectory("launcher").FullName;
        var setupDir = Path.Combine(root, "Seltabex Bell setup files");
        Directory.CreateDirectory(setupDir);
        File.Copy(Launcher, Path.Combine(root, "Install Seltabex Bell.exe"));
        var setup = Path.Combine(setupDir, "ZalsaVex.exe");
        // Stands in for the setup: writes its working directory, then each argument ending in a NUL.
        File.WriteAllText(setup, "#!/bin/sh\npwd > cwd.txt\nprintf '%s\\0' \"$@\" > args.tmp\nmv args.tmp args.txt\n");
        File.SetUnixFileMode(setup, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        string[] args = { "--mode", "say \"hi", "", "two words", @"C:\setup files\" };
        var psi = new ProcessStartInfo("mono") { WorkingDirectory = root, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(root, "Install Seltabex Bell.exe"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var launcher = Process.Start(psi)!;
        Assert.True(launcher.WaitForExit(60_000));
        Assert.Equal(0, launcher.ExitCode);

        var record = Path.Combine(setupDir, "args.txt");
        for (var i = 0; i < 300 && !File.Exists(record); i++) Thread.Sleep(100);
        var received = File.ReadAllText(record, Encoding.UTF8).Split('\0');
        Assert.Equal(args, received[..^1]);
        Assert.Equal(setupDir, File.ReadAllText(Path.Combine(setupDir, "cwd.txt")).Trim());
    }
}
