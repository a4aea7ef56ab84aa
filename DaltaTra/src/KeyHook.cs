/*
 * A low-level keyboard hook on its own background thread, installed and removed as
 * MinimizeButtonWatch does its mouse hook. Decide makes every choice and touches no Windows type:
 * keys the shell injected itself (marked Native.Ours) pass untouched; between HoldTyping and
 * ReleaseTyping (or a short timeout) typed keys are held and then replayed, marked as ours, into
 * the start menu that has just taken the foreground; Alt, Tab and Escape go to the app's
 * Switcher.Handle, which claims what belongs to its chord; and a lone tap of a Windows key opens
 * Seltabex Start while Settings.WinKeyOpensStart is on. For that tap the key's release is
 * swallowed and sent again behind a masking key, so the system sees a chord and keeps its own
 * Start menu shut while the key still comes up.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace DaltaTra;

internal sealed class KeyHook : IDisposable
{
    const int WH_KEYBOARD_LL = 13;
    const uint Extended = 0x01, AltDown = 0x20, Up = 0x80, KEYEVENTF_EXTENDEDKEY = 0x0001;
    /// <summary>An unassigned virtual key: pressed between the Windows key's down and up, it
    /// makes a chord that nothing answers.</summary>
    const byte Mask = 0xE8;
    /// <summary>Held keys are replayed after this long even if the start menu never activates.</summary>
    const int HoldLimit = 750;

    /// <summary>What the hook does with one key.</summary>
    internal enum Verdict { Pass, Swallow, Hold, OpenStart }

    /// <summary>Whether a Windows key is down, and whether no other key went down since.</summary>
    internal struct WinTap { internal bool Down, Alone; }

    /// <summary>KBDLLHOOKSTRUCT, field for field.</summary>
    [StructLayout(LayoutKind.Sequential)] struct KeyInfo { public uint Vk, Scan, Flags, Time; public nuint Extra; }

    delegate nint Proc(int code, nint w, nint l);
    [DllImport("user32.dll")] static extern nint SetWindowsHookEx(int id, Proc fn, nint mod, uint tid);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint h);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint h, int code, nint w, nint l);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);

    /// <summary>
    /// Typing held for the opening start menu is shared by the static HoldTyping and ReleaseTyping
    /// and the live hook's thread, under one lock.
    /// </summary>
    static readonly object gate = new();
    static readonly List<KeyInfo> held = [];
    static readonly HashSet<int> heldDowns = [];
    static bool holding;
    static Timer? holdLimit;
    static KeyHook? live;

    /// <summary>
    /// The delegate is kept in a field so it is not collected while native code still holds it.
    /// </summary>
    readonly Proc proc;
    readonly Dispatcher ui;
    readonly Action start;
    readonly App? app;
    WinTap win;
    nint hook;
    uint threadId;
    bool disposed;

    /// <summary>Built on the UI thread; start runs there when a lone Windows-key tap asks for it.</summary>
    internal KeyHook(Action start)
    {
        this.start = start;
        ui = Dispatcher.CurrentDispatcher;
        app = System.Windows.Application.Current as App;
        proc = Callback;
        using var started = new ManualResetEventSlim();
        new Thread(() =>
        {
            // The hook needs a message loop on the installing thread; the WM_QUIT that Dispose
            // posts ends it and removes the hook.
            threadId = Native.GetCurrentThreadId();
            hook = SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(null), 0);
            started.Set();
            while (Native.GetMessage(out _, 0, 0, 0) > 0) { }
            if (hook != 0) UnhookWindowsHookEx(hook);
        }) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "Key hook" }.Start();
        started.Wait(2000);
        if (hook == 0) { Paths.Log("key hook unavailable"); return; }
        lock (gate) live = this;
    }

    /// <summary>
    /// The choice for one key, in order: ours passes; while typing is held, key downs and the ups
    /// of held downs are held (a Windows key never is); a Windows-key release after a press with
    /// no other key between opens Start when the setting is on; any other key first tells a held
    /// Windows key it is not alone, then is swallowed when the switcher claims it.
    /// </summary>
    internal static Verdict Decide(ref WinTap win, int vk, bool down, bool ours, bool holding,
        bool heldDown, bool winOpensStart, Func<bool> switcherClaims)
    {
        if (ours) return Verdict.Pass;
        if (vk is Native.LeftWin or Native.RightWin)
        {
            if (down)
            {
                // Auto-repeat sends more downs: only the first one starts a tap.
                if (!win.Down) win = new WinTap { Down = true, Alone = true };
                return Verdict.Pass;
            }
            bool tap = win.Down && win.Alone && winOpensStart;
            win = default;
            return tap ? Verdict.OpenStart : Verdict.Pass;
        }
        if (down) win.Alone = false;
        if (holding && (down || heldDown)) return Verdict.Hold;
        return switcherClaims() ? Verdict.Swallow : Verdict.Pass;
    }

    nint Callback(int code, nint w, nint l)
    {
        // Negative codes must be passed on untouched.
        if (code < 0) return CallNextHookEx(hook, code, w, l);
        var key = Marshal.PtrToStructure<KeyInfo>(l);
        int vk = (int)key.Vk;
        bool down = (key.Flags & Up) == 0, alt = (key.Flags & AltDown) != 0;
        Verdict verdict;
        lock (gate)
        {
            verdict = Decide(ref win, vk, down, key.Extra == Native.Ours, holding, heldDowns.Contains(vk),
                app?.Settings?.WinKeyOpensStart == true,
                () => app?.WindowSwitcher?.Handle(vk, down, alt) == true);
            if (verdict == Verdict.Hold)
            {
                held.Add(key);
                if (down) heldDowns.Add(vk); else heldDowns.Remove(vk);
            }
        }
        switch (verdict)
        {
            case Verdict.Hold or Verdict.Swallow:
                return 1;
            case Verdict.OpenStart:
                // Injected input joins the queue after this key, so the swallowed release is sent
                // again behind the mask.
                Native.keybd_event(Mask, 0, 0, Native.Ours);
                Native.keybd_event(Mask, 0, Native.KEYEVENTF_KEYUP, Native.Ours);
                Native.keybd_event((byte)vk, (byte)key.Scan, Native.KEYEVENTF_KEYUP | KEYEVENTF_EXTENDEDKEY, Native.Ours);
                ui.BeginInvoke(start);
                return 1;
        }
        return CallNextHookEx(hook, code, w, l);
    }

    /// <summary>
    /// Called as the start menu opens: from now on typed keys wait for ReleaseTyping, or at most
    /// HoldLimit milliseconds. Does nothing while no hook is live.
    /// </summary>
    internal static void HoldTyping()
    {
        lock (gate)
        {
            if (live == null) return;
            holding = true;
            holdLimit ??= new Timer(_ => ReleaseTyping());
            holdLimit.Change(HoldLimit, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Replays the held keys in their order, marked as ours so the hook lets them through. The
    /// replay runs outside the lock: keybd_event waits until the hook thread has seen each key,
    /// and that thread's callback takes the same lock.
    /// </summary>
    internal static void ReleaseTyping()
    {
        KeyInfo[] keys;
        lock (gate)
        {
            if (!holding) return;
            holding = false;
            holdLimit?.Change(Timeout.Infinite, Timeout.Infinite);
            keys = [.. held];
            held.Clear();
            heldDowns.Clear();
        }
        foreach (var key in keys)
            Native.keybd_event((byte)key.Vk, (byte)key.Scan,
                ((key.Flags & Up) != 0 ? Native.KEYEVENTF_KEYUP : 0) | ((key.Flags & Extended) != 0 ? KEYEVENTF_EXTENDEDKEY : 0),
                Native.Ours);
    }

    /// <summary>Safe twice; keys still held are replayed first so none is lost.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lock (gate) if (live == this) live = null;
        ReleaseTyping();
        // If the thread never recorded its id, nothing is posted.
        if (threadId != 0) Native.PostThreadMessage(threadId, Native.WM_QUIT, 0, 0);
    }
}
