/*
 * Runs a WMI event subscription for monitor brightness changes on its own background thread and
 * passes each reported level to the callback given at construction. Start launches the listener,
 * and Dispose only sets a flag that the loop checks after each bounded wait, so the thread ends
 * within one wait period. Setup or query failures are logged through Paths.Log unless shutdown has
 * already begun.
 */
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace DaltaTra;

/// <summary>Listens for WmiMonitorBrightnessEvent on a background thread and reports each new
/// brightness level, clamped to 0–100.</summary>
internal sealed class PanelBrightness : IDisposable {
    private readonly Action<int> changed;
    /// <summary>
    /// Volatile so the listener thread sees the write made by Dispose on another thread.
    /// </summary>
    private volatile bool stopped;
    public PanelBrightness(Action<int> changed) => this.changed = changed;

    /// <summary>
    /// A background thread does not keep the process alive at exit; each call starts another
    /// listener.
    /// </summary>
    public void Start() => new Thread(Listen) { IsBackground = true, Name = "Panel brightness" }.Start();
    public void Dispose() => stopped = true;

    private void Listen() {
        dynamic? locator = null, services = null, watcher = null;
        try {
            locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator", true)!);
            services = locator!.ConnectServer(".", @"root\WMI");
            watcher = services.ExecNotificationQuery("SELECT * FROM WmiMonitorBrightnessEvent");
            while (!stopped) {
                dynamic? evt = null;
                try {
                    // The wait is bounded to 2500 milliseconds so the stopped flag is rechecked
                    // regularly.
                    evt = watcher!.NextEvent(2500);
                    // The callback runs on the listener thread, and a reported 130 reaches it as
                    // 100.
                    if (!stopped) changed(System.Math.Clamp((int)evt.Properties_.Item("Brightness").Value, 0, 100));
                } catch (COMException c) when (c.HResult == unchecked((int)0x80043001)) {
                    // timeout; loop again so shutdown is noticed
                } finally {
                    if (evt is not null) Marshal.ReleaseComObject(evt);
                }
            }
        } catch (Exception e) {
            if (!stopped) Paths.Log("Brightness unavailable: " + e.Message);
        } finally {
            // Released in reverse order of creation.
            if (watcher is not null) Marshal.ReleaseComObject(watcher);
            if (services is not null) Marshal.ReleaseComObject(services);
            if (locator is not null) Marshal.ReleaseComObject(locator);
        }
    }
}
