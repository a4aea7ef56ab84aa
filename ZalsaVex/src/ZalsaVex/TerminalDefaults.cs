/*
 * Defines the error raised when Terminal settings change during setup, and a record of Terminal
 * default profile values.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalsaVex;

internal sealed class TerminalWriteConflict(string path) : IOException("Windows Terminal settings changed during setup. Retry after closing Terminal: " + path);
internal sealed record TerminalDefaults(string Profile, string Scheme, string Face, double Size);
