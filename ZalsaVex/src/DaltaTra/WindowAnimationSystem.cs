/*
 * Connects the minimize policy to Windows by reading the client-area effects flag and reading or
 * setting the native minimize animation through SystemParametersInfo. The original value is kept
 * in a two-line file holding the logon SID and the value. A backup counts only in the logon
 * session that wrote it. Recover wraps Restore so any failure is logged instead of thrown.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DaltaTra;

internal sealed class WindowAnimationSystem(string directory) : IAnimationSystem
{
    internal const string BackupName = "minimize-animation.txt";
    private readonly string path = Path.Combine(directory, BackupName);
    private const uint SPI_GETANIMATION = 0x48, SPI_SETANIMATION = 0x49, SPI_GETCLIENTAREAANIMATION = 0x1042;

    /// <summary>
    /// Both properties query the system on every read and throw Win32Exception if the call fails.
    /// </summary>
    public bool EffectsEnabled => ReadEffects();
    public bool NativeEnabled => Animation(SPI_GETANIMATION, false);

    internal static bool CanAnimate()
    {
        // True only when effects are on and the native animation is already off; any failed query
        // counts as false.
        try { return ReadEffects() && !Animation(SPI_GETANIMATION, false); }
        catch (Win32Exception) { return false; }
    }

    internal static bool ReadEffects()
    {
        if (!SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out bool enabled, 0))
            throw new Win32Exception();
        return enabled;
    }

    public bool? Original
    {
        get
        {
            // A missing file means no backup. A file whose first line is another logon's SID is
            // deleted and treated as missing. A wrong line count or an unparsable value throws.
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            if (lines.Length != 2 || !bool.TryParse(lines[1], out var value))
                throw new InvalidDataException("Unreadable minimize animation backup.");
            if (lines[0] == LogonSid()) return value;
            Forget();
            return null;
        }
    }
    public void Save(bool original)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllLines(path + ".tmp", [LogonSid(), original.ToString()]);
        File.Move(path + ".tmp", path);
    }
    public void Forget() => File.Delete(path);
    public void Set(bool enabled) => Animation(SPI_SETANIMATION, enabled);

    internal static void Recover(string directory, Action<string> log)
    {
        try { MinimizePolicy.Restore(new WindowAnimationSystem(directory)); }
        catch (Exception error) { log("Restore minimize animation: " + error.Message); }
    }

    private static bool Animation(uint action, bool enabled)
    {
        // iMinAnimate carries the value to set; on a get call the system overwrites it, and the
        // result is read back from the same struct.
        var info = new ANIMATIONINFO { cbSize = (uint)Marshal.SizeOf<ANIMATIONINFO>(), iMinAnimate = enabled ? 1 : 0 };
        if (!SystemParametersInfo(action, info.cbSize, ref info, 0)) throw new Win32Exception();
        return info.iMinAnimate != 0;
    }

    private static string LogonSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var buffer = Marshal.AllocHGlobal(256);
        try
        {
            // Fails unless the call succeeds and the first 32-bit value in the buffer is 1; the
            // SID pointer is then read one pointer-width further in.
            if (!GetTokenInformation(identity.AccessToken, 28, buffer, 256, out _) ||
                Marshal.ReadInt32(buffer) != 1)
                throw new Win32Exception();
            return new SecurityIdentifier(Marshal.ReadIntPtr(buffer, IntPtr.Size)).Value;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint size, out bool enabled, uint flags);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint size, ref ANIMATIONINFO info, uint flags);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int type, IntPtr buffer,
                                                    int length, out int used);
    private struct ANIMATIONINFO { public uint cbSize; public int iMinAnimate; }
}
