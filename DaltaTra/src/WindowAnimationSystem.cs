/*
 * Reads and changes the system minimize animation for the current user and keeps the value it
 * replaced in a two-line backup file: the logon SID, then the boolean. A backup written under
 * another logon is deleted on read, so only the logon that saved it restores from it. Recover
 * hands an instance to MinimizePolicy.Restore and logs any exception instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DaltaTra;

// One user's window animation setting
internal sealed class WindowAnimationSystem: IAnimationSystem
{
    string folder;
    internal const string BackupName = "minimize-animation.txt";
    readonly string path;

    public WindowAnimationSystem(string directory)
    {
        folder = directory; path = Path.Combine(folder, BackupName);
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool GetTokenInformation(SafeAccessTokenHandle token, int type, nint buffer,
                     int length, out int used);

    [StructLayout(LayoutKind.Sequential)]
    struct ANIMATIONINFO { public uint cbSize; public int iMinAnimate; }
    const uint SPI_GETANIMATION = 72, SPI_SETANIMATION = 73,
               SPI_GETCLIENTAREAANIMATION = 0x1042;
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint size, ref ANIMATIONINFO info, uint flags);
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint size, out bool enabled, uint flags);

    public bool EffectsEnabled => ReadEffects();
    public bool NativeEnabled => Animation(SPI_GETANIMATION, false);
    /// <summary>
    /// True only when client-area effects are on and the native minimize animation is off. A
    /// failing system call gives false.
    /// </summary>
    internal static bool CanAnimate()
    {
        try { return ReadEffects() && !Animation(SPI_GETANIMATION, false); }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    internal static bool ReadEffects()
    {
        if (!SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out bool result, 0))
            throw new System.ComponentModel.Win32Exception();
        return result;
    }

    public bool? Original
    {
        get
        {
            if (!File.Exists(path)) return null;
            var record = File.ReadAllLines(path);
            // A missing file means there is no backup. A file with other than two lines, or with a
            // non-boolean second line, throws rather than being guessed at.
            if (record.Length != 2 || !bool.TryParse(record[1], out bool original))
                throw new InvalidDataException("Unreadable minimize animation backup.");
            if (record[0] == LogonSid()) return original;
            // discard a backup left from another logon
            Forget();
            return null;
        }
    }

    public void Save(bool original)
    {
        Directory.CreateDirectory(folder);
        // The backup is written to a .tmp file and then moved onto the final name, so the file at
        // path only appears once fully written.
        File.WriteAllLines(path + ".tmp", new[] { LogonSid(), original.ToString() });
        File.Move(path + ".tmp", path);
    }

    public void Forget() => File.Delete(path);

    public void Set(bool enabled) => Animation(SPI_SETANIMATION, enabled);

    internal static void Recover(string directory, Action<string> log)
    {
        try { MinimizePolicy.Restore(new WindowAnimationSystem(directory)); }
        catch (Exception e) { log("Restore minimize animation: " + e.Message); }
    }

    /// <summary>
    /// One struct serves both get and set. For a get, the call overwrites the value put in; for a
    /// set, the returned value is the one passed. A false return throws with the last Win32 error.
    /// </summary>
    static bool Animation(uint action, bool enabled)
    {
        var info = new ANIMATIONINFO
        {
            cbSize = (uint)Marshal.SizeOf<ANIMATIONINFO>(), iMinAnimate = enabled ? 1 : 0,
        };
        if (!SystemParametersInfo(action, info.cbSize, ref info, 0))
            throw new System.ComponentModel.Win32Exception();
        return info.iMinAnimate != 0;
    }

    static string LogonSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var buffer = Marshal.AllocHGlobal(256);
        try
        {
            // The call must succeed and the first 32-bit value in the buffer must be 1. The SID is
            // then read through the pointer stored one pointer-width further in.
            if (!GetTokenInformation(identity.AccessToken, 28, buffer, 256, out _) ||
                Marshal.ReadInt32(buffer) != 1)
                throw new System.ComponentModel.Win32Exception();
            return new SecurityIdentifier(Marshal.ReadIntPtr(buffer, IntPtr.Size)).Value;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
