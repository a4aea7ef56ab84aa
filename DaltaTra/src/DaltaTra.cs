/*
 * Declares small shared types for the companion: several enumerations of actions, cues, styles,
 * games and modifier keys, a settings interface for the system animation switch, two COM callback
 * interfaces with a property key struct, and the text of a PowerShell hook script. The script is
 * handed to an AI coding assistant, which runs it on its events to forward permission requests and
 * finished replies to the companion.
 */
using System;
using System.Runtime.InteropServices;

namespace DaltaTra
{
    enum AffectionAction
    {
        Company = 0,
        Pat = 1,
        Toss = 2,
        GamePlayed = 3,
        GameWin = 4,
        Start = 5,
        Music = 6,
        Shuffle = 7,
        ShotRound = 8
    }

    // Hook script run by an AI coding assistant: it forwards permission
    // requests and finished turns to the companion over a named pipe.
    static class AiHookScript
    {
        /// <summary>
        /// Always exits with 0 and swallows every error, so the assistant is never blocked. Input
        /// larger than 4194304 characters is ignored. One source value reacts only to turn-complete
        /// events; the default handles permission requests, permission-prompt notifications and
        /// Stop. On Stop, a missing reply is searched for backwards through the transcript's last
        /// 400 lines until an assistant entry with text turns up. The text is collapsed, stripped
        /// of control characters and cut to 1500 characters, then written as one compact JSON line
        /// to a pipe. By default that pipe's name ends with the current user's SID, and the
        /// connection waits at most 300 ms.
        /// </summary>
        internal const string Text = "param([string]$Source = 'Claude', [string]$PipeName = '')\r\n$ErrorActionPreference = 'Stop'\r\ntry {\r\n    $payload = [Console]::In.ReadToEnd()\r\n    if (!$payload -or $payload.Length -gt 4194304) { exit 0 }\r\n    $event = ConvertFrom-Json -InputObject $payload\r\n    $detail = ''\r\n    if ($Source -eq 'Codex') {\r\n        if ($event.type -ne 'agent-turn-complete') { exit 0 }\r\n        $kind = 'done'\r\n        $detail = [string]$event.'last-assistant-message'\r\n    } else {\r\n        switch ($event.hook_event_name) {\r\n            'PermissionRequest' { $kind = 'permission'; $detail = [string]$event.tool_name }\r\n            'Notification' {\r\n                if ($event.notification_type -ne 'permission_prompt') { exit 0 }\r\n                $kind = 'permission'\r\n                if ($event.tool_name) { $detail = [string]$event.tool_name }\r\n            }\r\n            'Stop' {\r\n                # what Claude wrote back: the last assistant text of the turn\r\n                $kind = 'done'\r\n                $detail = [string]$event.last_assistant_message\r\n                $path = [string]$event.transcript_path\r\n                if (!$detail -and $path -and (Test-Path -LiteralPath $path)) {\r\n                    $lines = @(Get-Content -LiteralPath $path -Tail 400 -Encoding UTF8)\r\n                    for ($i = $lines.Count - 1; $i -ge 0 -and !$detail; $i--) {\r\n                        try { $entry = ConvertFrom-Json -InputObject $lines[$i] } catch { continue }\r\n                        if ($entry.type -ne 'assistant') { continue }\r\n                        $text = @($entry.message.content | Where-Object { $_.type -eq 'text' } | ForEach-Object { $_.text }) -join ' '\r\n                        if ($text.Trim()) { $detail = $text }\r\n                    }\r\n                }\r\n            }\r\n            default { exit 0 }\r\n        }\r\n    }\r\n    $detail = (($detail -replace '\\s+', ' ') -replace '[\\x00-\\x1f\\x7f]', '').Trim()\r\n    if ($detail.Length -gt 1500) { $detail = $detail.Substring(0, 1500) }\r\n    if (!$PipeName) {\r\n        $PipeName = 'FemmeSeltabex.AiCompanion.' + [Security.Principal.WindowsIdentity]::GetCurrent().User.Value\r\n    }\r\n    $pipe = New-Object IO.Pipes.NamedPipeClientStream('.', $PipeName, [IO.Pipes.PipeDirection]::Out)\r\n    try {\r\n        $pipe.Connect(300)\r\n        $writer = New-Object IO.StreamWriter($pipe, [Text.UTF8Encoding]::new($false))\r\n        try {\r\n            $writer.WriteLine((@{ kind = $kind; detail = $detail } | ConvertTo-Json -Compress))\r\n        } finally { $writer.Dispose() }\r\n    } finally { $pipe.Dispose() }\r\n} catch {\r\n    # The pet might be off. This observer never blocks or rejects a tool.\r\n}\r\nexit 0";
    }

    enum Cue
    {
        Open = 0,
        Pin = 1,
        Trick = 2,
        Panel = 3,
        Message = 4
    }

    interface IAnimationSystem
    {
        /// <summary>
        /// Original is a nullable bool, so it can report that no value is held as well as true or
        /// false.
        /// </summary>
        bool EffectsEnabled { get; }
        bool NativeEnabled { get; }
        bool? Original { get; }
        void Save(bool original);
        void Set(bool enabled);
        void Forget();
    }

    /// <summary>
    /// Declared with InterfaceIsIUnknown, so the order of the methods below is their slot order in
    /// the native table and must not change. PreserveSig makes each return its HRESULT as a plain
    /// int.
    /// </summary>
    [ComVisible(true)]
    [Guid("7991EEC9-7E89-4D85-8390-6C703CEC60C0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDeviceSink
    {
        [PreserveSig]
        int OnDeviceStateChanged(IntPtr id, uint state);

        [PreserveSig]
        int OnDeviceAdded(IntPtr id);

        [PreserveSig]
        int OnDeviceRemoved(IntPtr id);

        [PreserveSig]
        int OnDefaultDeviceChanged(int flow, int role, IntPtr id);

        [PreserveSig]
        int OnPropertyValueChanged(IntPtr id, PropertyKey key);
    }

    /// <summary>
    /// Uses the same COM rules as IDeviceSink: one method, called through the native table,
    /// returning its HRESULT directly.
    /// </summary>
    [ComVisible(true)]
    [Guid("657804FA-D6AD-4496-8A60-352752AF4F89")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILevelSink
    {
        [PreserveSig]
        int OnNotify(IntPtr data);
    }

    enum MinimizeStyle
    {
        Windows = 0,
        None = 1,
        Genie = 2,
        Velvet = 3,
        Drift = 4
    }

    enum Perk
    {
        Caption = 0,
        Tint = 1,
        Title = 2,
        Glow = 3
    }

    enum PetGame
    {
        RockPaperScissors = 0,
        TicTacToe = 1,
        ConnectFour = 2
    }

    /// <summary>
    /// Passed by value in OnPropertyValueChanged, so its field order and types set the marshalled
    /// layout.
    /// </summary>
    public struct PropertyKey
    {
        public Guid Id;
        public uint Index;
    }

    enum TrackEnding
    {
        Replay = 0,
        Advance = 1,
        Stop = 2,
        Bow = 3
    }

    enum WheelAction
    {
        Peek = 0,
        Music = 1,
        ShotTrick = 2,
        Timer = 3,
        Quiet = 4,
        Games = 5,
        Toss = 6
    }

    /// <summary>
    /// Each member has its own bit, so modifier combinations are stored as bitwise ORs; Ctrl and
    /// Shift together, for example, are 6.
    /// </summary>
    [Flags]
    enum WheelModifiers : uint
    {
        Alt = 1,
        Ctrl = 2,
        Shift = 4,
        Win = 8
    }
}
