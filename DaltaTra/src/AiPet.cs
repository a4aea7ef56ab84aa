/*
 * Connects AI coding assistants to the desktop pet. AiPetHooks writes a PowerShell observer script
 * and registers hook commands in the Claude settings.json and the Codex config.toml. When an
 * assistant event fires, the script reads the event JSON from standard input and sends one compact
 * JSON line with a kind and a detail over a per-user named pipe. Notify is the Codex notify entry
 * point: it feeds the observer and then runs any forwarded command. AnimSprite is a WPF Image that
 * plays a numbered PNG sequence once per Kick and raises Finished at the end.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DaltaTra;

static class AiPetHooks
{
    const string ScriptName = "seltabex-ai-hook.ps1";
    static string Script => Path.Combine(Paths.Data, ScriptName);
    static string WindowsPowerShell => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
    /// <summary>
    /// Wraps the script path in single quotes, doubling any embedded quote so PowerShell reads it
    /// as a literal. It then Base64-encodes the command as UTF-16LE, the form -EncodedCommand
    /// expects. Refresh matches this exact string in settings.json, so moving the script changes
    /// the string and stops the match.
    /// </summary>
    static string ClaudeCommand
    {
        get
        {
            string command = "& '" + Script.Replace("'", "''", StringComparison.Ordinal) + "' -Source Claude";
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(command));
            return "powershell.exe -NoProfile -NonInteractive -ExecutionPolicy RemoteSigned -EncodedCommand " + encoded;
        }
    }

    /// <summary>
    /// The script exits 0 on every path it handles and swallows all errors, so a hook never fails
    /// the assistant. Codex input counts only for agent-turn-complete. For Claude, it handles
    /// PermissionRequest, Notification (only when permission_prompt) and Stop. Stop with no message
    /// scans the last 400 transcript lines backwards for assistant text. The detail text has its
    /// whitespace collapsed and control characters removed, and is cut to 1500 characters. The pipe
    /// connect waits 300 ms.
    /// </summary>
    const string ScriptSource =
        "param([string]$Source = 'Claude', [string]$PipeName = '')\r\n" +
        "$ErrorActionPreference = 'Stop'\r\n" +
        "try {\r\n" +
        "    $payload = [Console]::In.ReadToEnd()\r\n" +
        "    if (!$payload -or $payload.Length -gt 4194304) { exit 0 }\r\n" +
        "    $event = ConvertFrom-Json -InputObject $payload\r\n" +
        "    $detail = ''\r\n" +
        "    if ($Source -eq 'Codex') {\r\n" +
        "        if ($event.type -ne 'agent-turn-complete') { exit 0 }\r\n" +
        "        $kind = 'done'\r\n" +
        "        $detail = [string]$event.'last-assistant-message'\r\n" +
        "    } else {\r\n" +
        "        switch ($event.hook_event_name) {\r\n" +
        "            'PermissionRequest' { $kind = 'permission'; $detail = [string]$event.tool_name }\r\n" +
        "            'Notification' {\r\n" +
        "                if ($event.notification_type -ne 'permission_prompt') { exit 0 }\r\n" +
        "                $kind = 'permission'\r\n" +
        "                if ($event.tool_name) { $detail = [string]$event.tool_name }\r\n" +
        "            }\r\n" +
        "            'Stop' {\r\n" +
        "                # what Claude wrote back: the last assistant text of the turn\r\n" +
        "                $kind = 'done'\r\n" +
        "                $detail = [string]$event.last_assistant_message\r\n" +
        "                $path = [string]$event.transcript_path\r\n" +
        "                if (!$detail -and $path -and (Test-Path -LiteralPath $path)) {\r\n" +
        "                    $lines = @(Get-Content -LiteralPath $path -Tail 400 -Encoding UTF8)\r\n" +
        "                    for ($i = $lines.Count - 1; $i -ge 0 -and !$detail; $i--) {\r\n" +
        "                        try { $entry = ConvertFrom-Json -InputObject $lines[$i] } catch { continue }\r\n" +
        "                        if ($entry.type -ne 'assistant') { continue }\r\n" +
        "                        $text = @($entry.message.content | Where-Object { $_.type -eq 'text' } | ForEach-Object { $_.text }) -join ' '\r\n" +
        "                        if ($text.Trim()) { $detail = $text }\r\n" +
        "                    }\r\n" +
        "                }\r\n" +
        "            }\r\n" +
        "            default { exit 0 }\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "    $detail = (($detail -replace '\\s+', ' ') -replace '[\\x00-\\x1f\\x7f]', '').Trim()\r\n" +
        "    if ($detail.Length -gt 1500) { $detail = $detail.Substring(0, 1500) }\r\n" +
        "    if (!$PipeName) {\r\n" +
        "        $PipeName = 'FemmeSeltabex.AiCompanion.' + [Security.Principal.WindowsIdentity]::GetCurrent().User.Value\r\n" +
        "    }\r\n" +
        "    $pipe = New-Object IO.Pipes.NamedPipeClientStream('.', $PipeName, [IO.Pipes.PipeDirection]::Out)\r\n" +
        "    try {\r\n" +
        "        $pipe.Connect(300)\r\n" +
        "        $writer = New-Object IO.StreamWriter($pipe, [Text.UTF8Encoding]::new($false))\r\n" +
        "        try {\r\n" +
        "            $writer.WriteLine((@{ kind = $kind; detail = $detail } | ConvertTo-Json -Compress))\r\n" +
        "        } finally { $writer.Dispose() }\r\n" +
        "    } finally { $pipe.Dispose() }\r\n" +
        "} catch {\r\n" +
        "    # The pet might be off. This observer never blocks or rejects a tool.\r\n" +
        "}\r\n" +
        "exit 0";

    /// <summary>
    /// Computes both merged configs before writing anything, so a merge failure leaves every file
    /// untouched. Only install writes the script; removal leaves the script file in place. Errors
    /// come back as a message string, not an exception, and preview mode returns an empty string.
    /// </summary>
    internal static string Edit(bool install)
    {
        if (Paths.Preview) return "";
        try
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string claude = Path.Combine(profile, ".claude", "settings.json");
            string codex = Path.Combine(profile, ".codex", "config.toml");
            string executable = Environment.ProcessPath ?? throw new InvalidOperationException("Executable path is unavailable.");
            string command = ClaudeCommand;
            string oldClaude = Read(claude), oldCodex = Read(codex);
            string newClaude = AiHookMerge.Claude(oldClaude, command, install);
            string newCodex = AiHookMerge.Codex(oldCodex, executable, install);
            if (install && Read(Script) != ScriptSource)
                Write(Script, ScriptSource);
            Save(claude, oldClaude, newClaude);
            Save(codex, oldCodex, newCodex);
            return install ? "Hooks installed. Start a new Codex session to load its notify command." : "Seltabex Bell hooks removed.";
        }
        catch (Exception exception)
        {
            return "Couldn’t finish editing hooks. " + exception.Message;
        }
    }

    /// <summary>The observer script is rewritten from this file whenever it differs, so hook
    /// improvements reach existing installs without the user toggling anything.</summary>
    internal static void Refresh()
    {
        // Does nothing until Edit(true) has created the script. A failed Edit here reports only
        // through its return value, which is ignored.
        if (Paths.Preview || !File.Exists(Script)) return;
        try
        {
            if (Read(Script) != ScriptSource)
                Write(Script, ScriptSource);
            // While Claude's hook is installed, install again so both configs stay current.
            string claude = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");
            if (Read(claude).Contains(ClaudeCommand, StringComparison.Ordinal))
                Edit(true);
        }
        catch (Exception exception)
        {
            Paths.Log("AI hooks refresh: " + exception.Message);
        }
    }

    /// <summary>
    /// A missing file reads as an empty string, so merges treat it as empty config.
    /// </summary>
    static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";
    /// <summary>
    /// Checks the file against the text the merge was based on. If another program changed it in
    /// between, the edit aborts instead of overwriting those changes. A file that already exists
    /// gets a timestamped backup with a GUID suffix before it is replaced. If nothing changed,
    /// nothing is written.
    /// </summary>
    static void Save(string path, string previous, string next)
    {
        if (previous == next)
            return;
        if (Read(path) != previous)
            throw new IOException(Path.GetFileName(path) + " changed during the edit. Try again.");
        if (File.Exists(path))
            File.Copy(path, $"{path}.seltabex-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.bak");
        Write(path, next);
    }
    /// <summary>
    /// Writes to a uniquely named temporary file, then moves it over the target, so readers see
    /// either the old file or the complete new one. After a successful move the finally block has
    /// no temporary file left to delete.
    /// </summary>
    static void Write(string path, string contents)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, contents);
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// Expects args[1..] to be an optional command to forward, with the Codex JSON payload last;
    /// args[0] is not read. Example: with ["x", "cmd", "a", "{...}"], the payload goes to the
    /// observer, then cmd runs with "a" and the payload. With only two arguments, nothing is
    /// forwarded and the method returns 0.
    /// </summary>
    internal static int Notify(string[] args)
    {
        if (args.Length < 2)
            return 0;
        string payload = args[^1];
        if (File.Exists(Script))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(payload);
                if (document.RootElement.TryGetProperty("type", out JsonElement type) && type.GetString() == "agent-turn-complete")
                {
                    // Rebuilds a minimal payload holding only the two fields the script reads, and
                    // uses an empty message when that field is absent or not a string.
                    string message = document.RootElement.TryGetProperty("last-assistant-message", out JsonElement text) && text.ValueKind == JsonValueKind.String ? text.GetString()! : "";
                    // Blocks until the script exits, so the event is sent before any forwarded
                    // command runs.
                    RunScript(Script, "Codex", JsonSerializer.Serialize(new Dictionary<string, string>
                    {
                        ["type"] = "agent-turn-complete",
                        ["last-assistant-message"] = message
                    })).GetAwaiter().GetResult();
                }
            }
            catch (Exception exception) { Paths.Log("Codex companion event: " + exception.GetType().Name); }
        }
        if (args.Length < 3)
            return 0;
        try
        {
            ProcessStartInfo info = new(args[1]) { UseShellExecute = false };
            foreach (string argument in args.AsSpan(2))
                info.ArgumentList.Add(argument);
            using Process? process = Process.Start(info);
            process?.WaitForExit();
            // Passes the forwarded command's exit code through. If no process started, it returns
            // 1.
            return process?.ExitCode ?? 1;
        }
        catch (Exception exception)
        {
            Paths.Log("Codex notify forwarding: " + exception.GetType().Name);
            return 1;
        }
    }

    /// <summary>
    /// Runs Windows PowerShell from its full system path and can override the pipe name. Standard
    /// input uses UTF-8 without a byte-order mark, so the JSON is the first thing the script reads.
    /// </summary>
    internal static async Task RunScript(string script, string source, string payload, string? pipe = null)
    {
        ProcessStartInfo info = new(WindowsPowerShell) { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true, StandardInputEncoding = new UTF8Encoding(false) };
        foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "RemoteSigned", "-File", script, "-Source", source })
            info.ArgumentList.Add(argument);
        if (pipe != null) { info.ArgumentList.Add("-PipeName"); info.ArgumentList.Add(pipe); }
        using Process process = Process.Start(info) ?? throw new InvalidOperationException("PowerShell did not start.");
        await process.StandardInput.WriteAsync(payload).ConfigureAwait(false);
        // Closing standard input ends the script's ReadToEnd; without it the script would wait
        // forever.
        process.StandardInput.Close();
        await process.WaitForExitAsync().ConfigureAwait(false);
        // Only failures outside the script's own catch give a nonzero code here.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"The companion hook exited with code {process.ExitCode}.");
    }
}

/// <summary>A PNG sequence played once per kick.</summary>
public sealed class AnimSprite : Image
{
    /// <summary>
    /// Holds each decoded frame by index for the life of this sprite, so repeated kicks never
    /// decode a frame twice.
    /// </summary>
    readonly Dictionary<int, BitmapSource> cache = [];
    readonly DispatcherTimer timer = new(DispatcherPriority.Background);
    int index;

    public string Folder { get; set; } = "";
    public int Frames { get; set; }
    public double Fps { get; set; } = 12;
    public event Action? Finished;

    public AnimSprite()
    {
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        timer.Tick += Tick;
        IsVisibleChanged += (_, _) => { if (!IsVisible) Stop(); };
        Unloaded += (_, _) => Stop();
    }

    /// <summary>
    /// Loads, for example, Assets/anim/{Folder}/007.png for i = 7, decoded at 208 pixels tall.
    /// OnLoad reads the whole image during EndInit, and Freeze makes it immutable.
    /// </summary>
    BitmapSource Frame(int i)
    {
        if (cache.TryGetValue(i, out BitmapSource? cached)) return cached;
        BitmapImage image = new();
        image.BeginInit();
        image.UriSource = new Uri($"pack://application:,,,/Assets/anim/{Folder}/{i:000}.png");
        image.DecodePixelHeight = 208;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        cache[i] = image;
        return image;
    }

    /// <summary>
    /// Advances one frame per tick. With Frames = 3, Kick shows frame 0, the next two ticks show
    /// frames 1 and 2, and the third tick stops the timer and raises Finished.
    /// </summary>
    void Tick(object? sender, EventArgs e)
    {
        if (++index < Frames) { Source = Frame(index); return; }
        Stop();
        Finished?.Invoke();
    }

    internal void Stop() => timer.Stop();

    internal void PreviewFrame(int frame) => Source = Frame(frame);

    /// <summary>
    /// Restarts from frame 0 even mid-play. When the sprite is hidden, unloaded or has no frames,
    /// it returns without raising Finished.
    /// </summary>
    public void Kick()
    {
        Stop();
        if (!IsVisible || !IsLoaded || Frames < 1) return;
        index = 0;
        Source = Frame(0);
        // At the default of 12 fps, the interval is 1/12 s, about 83 ms. Any Fps below 1 is
        // treated as 1, giving a one-second interval.
        timer.Interval = TimeSpan.FromSeconds(1 / Math.Max(1, Fps));
        timer.Start();
    }
}
