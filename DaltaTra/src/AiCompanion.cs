/*
 * Runs a background listener on a per-user named pipe. Each connection carries one
 * newline-terminated JSON event, which is checked and handed to a callback. The constructor starts
 * Listen on the thread pool with a token from the shared stop source. Dispose cancels that token
 * and frees the source only after the listener task ends. CheckPreview writes the embedded
 * PowerShell hook script to disk, starts an instance on a random pipe, runs each sample payload
 * through the script, and requires each received event to match the expected one before it writes
 * a summary file.
 */
namespace DaltaTra;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

/// <summary>Listens for Seltabex Bell's local (AI client, hook event) events.</summary>
internal sealed class AiCompanion : IDisposable {
   /// <summary>
   /// Dispose cancels this source. The constructor reads its token once, so the listener never
   /// touches the field itself.
   /// </summary>
   readonly CancellationTokenSource stop = new();
   readonly Task listener;

   /// <summary>
   /// When pipeName is null, the default name ends with the current user's SID, which gives each
   /// account its own pipe. The preview passes a random name, so it does not meet a running
   /// instance.
   /// </summary>
   internal AiCompanion(Action<AiPetEvent> receive, string? pipeName = null) {
      using var owner = System.Security.Principal.WindowsIdentity.GetCurrent();
      var name = pipeName ?? "FemmeSeltabex.AiCompanion." + owner.User!.Value;
      var token = this.stop.Token;
      this.listener = Task.Run(() => Listen(name, receive, token));
   }

   static async Task Listen(string name, Action<AiPetEvent> receive,
      CancellationToken token) {
      // The buffer is reused across connections. A message must stay under 16384 bytes, because a
      // completely filled buffer is rejected as oversize.
      var frame = new byte[16 * 1024];
      // Only one client is served at a time, since the maximum instance count is 1. A new server
      // stream is created for each connection and disposed after it.
      while (!token.IsCancellationRequested) {
         try {
            using var pipe = new System.IO.Pipes.NamedPipeServerStream(
               name, System.IO.Pipes.PipeDirection.In, 1,
               System.IO.Pipes.PipeTransmissionMode.Byte,
               System.IO.Pipes.PipeOptions.Asynchronous |
                  System.IO.Pipes.PipeOptions.CurrentUserOnly);
            await pipe.WaitForConnectionAsync(token).ConfigureAwait(false);
            // Each connection gets a one-second read limit, linked to the stop token so that
            // either one ends the read. On timeout, the OperationCanceledException is swallowed
            // below and the loop waits for the next client.
            using var deadline = CancellationTokenSource
               .CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(1));
            var used = 0;
            // Reading stops at end of stream, once a newline appears anywhere in the bytes so far,
            // or when the buffer fills. The script's single WriteLine normally ends it at the
            // newline.
            while (used < frame.Length) {
               var count = await pipe.ReadAsync(
                  frame.AsMemory(used), deadline.Token).ConfigureAwait(false);
               if (count == 0) break;
               used += count;
               if (Array.IndexOf(frame, (byte)'\n', 0, used) >= 0) break;
            }
            // A message that fills all 16384 bytes is dropped, even if its newline is the last
            // byte.
            if (used == 0 || used == frame.Length) continue; // empty or too big
            // The trailing newline is included here, and the JSON reader treats it as whitespace.
            var item = JsonSerializer.Deserialize<AiPetEvent>(
                        frame.AsSpan(0, used));
            // An event passes only if its detail is non-null and at most 1500 characters, which
            // matches the script's cut, and its Reaction.Words is non-empty. The callback runs on
            // the listener's thread-pool thread.
            if (item?.detail is { Length: <= 1500 } && item.Reaction.Words.Length > 0)
               receive(item);
         } catch (OperationCanceledException) {
         } catch (JsonException) {
            // Malformed JSON is dropped without logging, and the next connection is awaited.
            continue;
         } catch (System.IO.IOException e) {
            // An IO failure during shutdown ends the listener. Any other IO failure is logged and
            // retried after 250 ms, so a lasting failure does not spin.
            if (token.IsCancellationRequested) return;
            Paths.Log("companion pipe: " + e.Message);
            try { await Task.Delay(250, token).ConfigureAwait(false); }
            catch (OperationCanceledException) {
               return;
            }
         }
      }
   }

   /// <summary>
   /// Returns without waiting for the listener. The source is disposed only after Listen ends, so
   /// its token stays valid while Listen still uses it.
   /// </summary>
   public void Dispose() {
      this.stop.Cancel();
      this.listener.ContinueWith(_ => this.stop.Dispose(),
         TaskScheduler.Default);
   }

   /// <summary>
   /// Each case must produce an event within 3 seconds. Otherwise ReadAsync throws a cancellation
   /// exception, or a mismatch throws InvalidDataException.
   /// </summary>
   internal static async Task CheckPreview(string outDir) {
      var pipe = "FemmeSeltabex.Preview." + Guid.NewGuid().ToString("N");
      var script = System.IO.Path.Combine(outDir, "preview-ai-hook.ps1");
      System.IO.File.WriteAllText(script, PreviewScript);
      try {
         // The Stop case traces the script's cleanup: the \n inside the message collapses to one
         // space, giving "All **281** checks pass. Ready when you are."
         var cases = new[] {
            ("Claude", @"{""hook_event_name"":""PermissionRequest"",""tool_name"":""Bash""}",
               new AiPetEvent("permission", "Bash")),
            ("Claude", @"{""hook_event_name"":""Notification"",""notification_type"":""permission_prompt""}",
               new AiPetEvent("permission", "")),
            ("Claude", @"{""hook_event_name"":""Stop"",""last_assistant_message"":""All **281** checks pass.\nReady when you are.""}",
               new AiPetEvent("done", "All **281** checks pass. Ready when you are.")),
            ("Codex", @"{""type"":""agent-turn-complete"",""last-assistant-message"":""Fixed the build.""}",
               new AiPetEvent("done", "Fixed the build."))
         };
         // The channel is unbounded, so the callback's TryWrite on the listener thread never
         // waits.
         var received = Channel.CreateUnbounded<AiPetEvent>();
         using var server = new AiCompanion(value => received.Writer.TryWrite(value), pipe);
         var results = new List<string>();
         foreach (var (source, payload, reaction) in cases) {
            await AiPetHooks.RunScript(script, source, payload, pipe).ConfigureAwait(false);
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var item = await received.Reader.ReadAsync(wait.Token).ConfigureAwait(false);
            if (item != reaction) throw new System.IO.InvalidDataException(
               $"Unexpected hook event for {source} {reaction.kind}.");
            results.Add($"{source} {item.kind}: {item.Reaction.Words}");
         }
         // Writes one summary line per case in the form source, kind, colon, Reaction.Words.
         System.IO.File.WriteAllLines(System.IO.Path.Combine(outDir, "ai-events.txt"), results);
      } finally {
         // The script is removed even when a case throws.
         System.IO.File.Delete(script);
      }
   }

   /// <summary>
   /// The script reads stdin and ignores empty payloads or payloads over 4194304 characters. It
   /// maps the event to a kind and a detail, collapses whitespace runs, strips control characters,
   /// trims, and cuts the detail to 1500 characters. It then writes one compressed JSON line to the
   /// pipe after a connect that waits at most 300 ms. For a Stop event without a message, it scans
   /// the last 400 transcript lines from the end for assistant text. Every error is swallowed, and
   /// the script always exits 0.
   /// </summary>
   const string PreviewScript = @"param([string]$Source = 'Claude', [string]$PipeName = '')
$ErrorActionPreference = 'Stop'
try {
    $payload = [Console]::In.ReadToEnd()
    if (!$payload -or $payload.Length -gt 4194304) { exit 0 }
    $event = ConvertFrom-Json -InputObject $payload
    $detail = ''
    if ($Source -eq 'Codex') {
        if ($event.type -ne 'agent-turn-complete') { exit 0 }
        $kind = 'done'
        $detail = [string]$event.'last-assistant-message'
    } else {
        switch ($event.hook_event_name) {
            'PermissionRequest' { $kind = 'permission'; $detail = [string]$event.tool_name }
            'Notification' {
                if ($event.notification_type -ne 'permission_prompt') { exit 0 }
                $kind = 'permission'
                if ($event.tool_name) { $detail = [string]$event.tool_name }
            }
            'Stop' {
                # what Claude wrote back: the last assistant text of the turn
                $kind = 'done'
                $detail = [string]$event.last_assistant_message
                $path = [string]$event.transcript_path
                if (!$detail -and $path -and (Test-Path -LiteralPath $path)) {
                    $lines = @(Get-Content -LiteralPath $path -Tail 400 -Encoding UTF8)
                    for ($i = $lines.Count - 1; $i -ge 0 -and !$detail; $i--) {
                        try { $entry = ConvertFrom-Json -InputObject $lines[$i] } catch { continue }
                        if ($entry.type -ne 'assistant') { continue }
                        $text = @($entry.message.content | Where-Object { $_.type -eq 'text' } | ForEach-Object { $_.text }) -join ' '
                        if ($text.Trim()) { $detail = $text }
                    }
                }
            }
            default { exit 0 }
        }
    }
    $detail = (($detail -replace '\s+', ' ') -replace '[\x00-\x1f\x7f]', '').Trim()
    if ($detail.Length -gt 1500) { $detail = $detail.Substring(0, 1500) }
    if (!$PipeName) {
        $PipeName = 'FemmeSeltabex.AiCompanion.' + [Security.Principal.WindowsIdentity]::GetCurrent().User.Value
    }
    $pipe = New-Object IO.Pipes.NamedPipeClientStream('.', $PipeName, [IO.Pipes.PipeDirection]::Out)
    try {
        $pipe.Connect(300)
        $writer = New-Object IO.StreamWriter($pipe, [Text.UTF8Encoding]::new($false))
        try {
            $writer.WriteLine((@{ kind = $kind; detail = $detail } | ConvertTo-Json -Compress))
        } finally { $writer.Dispose() }
    } finally { $pipe.Dispose() }
} catch {
    # The pet might be off. This observer never blocks or rejects a tool.
}
exit 0";
}
