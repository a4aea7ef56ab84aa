/*
 * Finds the processes behind windows and ends them. FindTargets records each accepted window with
 * its process id and the process creation time. EndAsync groups the targets per process instance,
 * posts a close message to that instance's windows, waits three seconds, and terminates it only if
 * it is still running and still passes CheckProcess. The creation time, rechecked on the second
 * open, tells a process apart from a later one given the same id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace DaltaTra;

internal static class TaskTermination
{
    private const uint ProcessAccess = 0x00100000 | 0x00001000 | 0x0001;
    private const uint WmClose = 0x0010, WaitTimeout = 258;
    private const uint TokenQuery = 0x0008;
    private const int TokenElevation = 20;

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("kernel32.dll")]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")]
    private static extern bool IsProcessCritical(SafeProcessHandle process, out bool critical);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder image, ref int size);
    [DllImport("kernel32.dll")]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(SafeProcessHandle process, uint milliseconds);
    [DllImport("kernel32.dll")]
    private static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);
    [DllImport("advapi32.dll")]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll")]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int infoClass, out int info, int length, out int returned);

    internal readonly record struct Target(nint Window, uint ProcessId, long CreationTime);

    internal static Target[] FindTargets(IEnumerable<nint> windows)
    {
        // When Paths.Preview is set, nothing is ever found, so nothing is ended.
        if (Paths.Preview) return [];
        var targets = new List<Target>();
        // Distinct keeps a window listed twice to a single target.
        foreach (nint window in windows.Distinct())
        {
            GetWindowThreadProcessId(window, out uint pid);
            using SafeProcessHandle process = OpenProcess(ProcessAccess, false, pid);
            if (!CheckProcess(process, pid)) continue;
            // The creation time is read while the handle is open, so it belongs to the process
            // CheckProcess just accepted.
            if (!GetProcessTimes(process, out long creation, out _, out _, out _)) continue;
            // the window must still belong to the process that was opened
            if (GetWindowThreadProcessId(window, out uint current) == 0 || current != pid) continue;
            targets.Add(new(window, pid, creation));
        }
        return [.. targets];
    }

    /// <summary>
    /// Two windows with pid 40 and the same creation time form one group and one EndProcessAsync;
    /// separate groups run concurrently.
    /// </summary>
    internal static Task EndAsync(Target[] targets) =>
        Task.WhenAll(targets.GroupBy(target => (target.ProcessId, target.CreationTime)).Select(EndProcessAsync));

    private static async Task EndProcessAsync(IEnumerable<Target> windows)
    {
        Target first = windows.First();
        using SafeProcessHandle process = OpenProcess(ProcessAccess, false, first.ProcessId);
        // A different creation time means the id now names another process, so nothing is done.
        if (!CheckProcess(process, first.ProcessId) || !GetProcessTimes(process, out long creation, out _, out _, out _) ||
            creation != first.CreationTime) return;

        bool requested = false;
        // Posts only to windows still owned by the process; if no post succeeds, the process is
        // never terminated.
        foreach (var (window, _, _) in windows)
        {
            if (GetWindowThreadProcessId(window, out uint current) != 0 && current == first.ProcessId)
                requested |= Native.PostMessage(window, WmClose, 0, 0);
        }
        if (!requested) return;

        // The handle stays open across the wait, so the checks below still refer to the same
        // process.
        await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        // CheckProcess repeats every condition, and a zero-timeout wait that doesn't time out
        // means the process has already exited, so it is left alone.
        if (CheckProcess(process, first.ProcessId)) TerminateProcess(process, 1);
    }

    private static bool CheckProcess(SafeProcessHandle process, uint pid)
    {
        // Rejects an invalid handle, this process itself, a process already exited, a failed
        // critical query, and a critical process.
        if (process.IsInvalid || pid == Environment.ProcessId ||
            WaitForSingleObject(process, 0) != WaitTimeout ||
            !IsProcessCritical(process, out bool critical) || critical) return false;

        // The buffer holds 32768 characters; size goes in as that capacity and comes back as the
        // length written.
        var image = new StringBuilder(32768);
        int size = image.Capacity;
        if (!QueryFullProcessImageName(process, 0, image, ref size) ||
            !OpenProcessToken(process, TokenQuery, out SafeAccessTokenHandle token)) return false;

        using (token)
        {
            if (!GetTokenInformation(token, TokenElevation, out int elevation, sizeof(int), out _)) return false;
            try
            {
                using var processUser = new WindowsIdentity(token.DangerousGetHandle());
                using var currentUser = WindowsIdentity.GetCurrent();
                // False for SYSTEM, or when either SID is unavailable.
                bool sameUser = !processUser.IsSystem && processUser.User is { } processSid && currentUser.User is { } currentSid && processSid.Equals(currentSid);
                // Every gathered fact goes to TaskIdentity.CanEnd, which makes the final decision.
                return TaskIdentity.CanEnd(pid, (uint)Environment.ProcessId, image.ToString(), critical, elevation != 0, sameUser);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or ArgumentException)
            {
                // Identity failures count as "can't end", never as a throw to the caller.
                return false;
            }
        }
    }
}
