/*
 * Parses a JSONC settings document into a tree of byte ranges, records each change as a span
 * against the original bytes, then splices the spans in start order so every untouched byte is
 * copied verbatim. Edit builds the tree with ReadNode, sets the default profile through Add, and
 * sends the profile defaults and each listed profile through PatchProfile, which in turn uses Add
 * and Replace. All of these share one ByteEditState holding the original bytes, the detected
 * newline, the pre-serialised scheme, face and size text and the growing edit list. Every span
 * points into the original buffer, so recording one edit never shifts another's offsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ZalsaVex;

/// <summary>
/// Incremental edits against an existing `settings.json`. Unknown fields and
/// hand-tuned layout are preserved byte-for-byte; only the default profile,
/// the colour scheme and the font are overridden. Windows Terminal reads
/// settings.json as JSONC, so comments and trailing commas are part of the
/// input language.
/// </summary>
internal static class TerminalSettings
{
    /// <summary>The shipping Terminal flavours: packaged stable, preview,
    /// canary, then the unpackaged LocalAppData build.</summary>
    internal static string[] Paths(string local) => new[]
    {
        Path.Combine(local, @"Packages\Microsoft.WindowsTerminal_8wekyb3d8bbwe\LocalState\settings.json"),
        Path.Combine(local, @"Packages\Microsoft.WindowsTerminalPreview_8wekyb3d8bbwe\LocalState\settings.json"),
        Path.Combine(local, @"Packages\Microsoft.WindowsTerminalCanary_8wekyb3d8bbwe\LocalState\settings.json"),
        Path.Combine(local, @"Microsoft\Windows Terminal\settings.json"),
    };

    /// <summary>
    /// Sixteen scheme keys in the console's colour-index order, where blue is index 1 and red is
    /// index 4, unlike the ANSI order that puts red first.
    /// </summary>
    internal static readonly string[] ColorNames =
    {
        "black", "blue", "green", "cyan", "red", "purple", "yellow", "white",
        "brightBlack", "brightBlue", "brightGreen", "brightCyan",
        "brightRed", "brightPurple", "brightYellow", "brightWhite",
    };

    /// <summary>Converts "#RRGGBB" to the console's 00-blue-green-red hex order.</summary>
    internal static string ConsoleColor(string rgb) =>
        $"00{rgb.Substring(5, 2)}{rgb.Substring(3, 2)}{rgb.Substring(1, 2)}".ToUpperInvariant();

    /// <summary>Edit the curated theme into one settings document without
    /// reserialising unrelated sections.</summary>
    internal static byte[] Edit(byte[] original, TerminalDefaults theme)
    {
        var source = original.AsSpan();
        // A UTF-8 byte order mark is skipped for parsing, but offset is added back to every node
        // position so spans still index the untouched original array.
        var offset = source.StartsWith(Encoding.UTF8.GetPreamble()) ? 3 : 0;
        var content = source[offset..];
        // An empty or whitespace-only file is treated as an empty object: "{}" is appended after
        // the existing bytes, any BOM included, and the call repeats, so the new keys land inside
        // that object.
        if (content.Trim(" \t\r\n"u8).IsEmpty)
            return Edit([.. original, (byte)'{', (byte)'}'], theme);

        // Skipping comments lets token positions step over them while the comments stay in the
        // original bytes, which are copied through unchanged.
        var reader = new Utf8JsonReader(content, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        reader.Read();
        var root = ReadNode(ref reader, offset);
        // The root must be an object, and nothing may follow it; a second successful Read means
        // there is trailing content.
        if (root.Properties is null || reader.Read()) throw new InvalidDataException(
            "Windows Terminal settings must be a JSONC object.");
        // The newline style comes from the file: a single CRLF anywhere makes all inserted lines
        // use CRLF.
        var edit = new ByteEditState
        {
            original = original,
            newline = content.IndexOf("\r\n"u8) >= 0 ? "\r\n" : "\n",
            edits = [],
        };
        // Each theme value is serialised once into JSON literal text, which is pasted verbatim
        // into every span that needs it.
        var profile = JsonSerializer.Serialize(theme.Profile);
        edit.scheme = JsonSerializer.Serialize(theme.Scheme);
        edit.face = JsonSerializer.Serialize(theme.Face);
        edit.size = JsonSerializer.Serialize(theme.Size);
        // With scheme "X", face "F" and size 12 this yields {"colorScheme": "X", "font": {"face":
        // "F", "size": 12}}.
        var appearance = $"{{\"colorScheme\": {edit.scheme}, \"font\": {{\"face\": {edit.face}, \"size\": {edit.size}}}}}";
        var profiles = root.Get("profiles");
        if (profiles is null)
        {
            // Without a profiles section, both keys go through one Add, so they share a single
            // insertion after the root's opening brace.
            Add(root, [("defaultProfile", profile), ("profiles", $"{{\"defaults\": {appearance}, \"list\": []}}")], ref edit);
        }
        else
        {
            Add(root, [("defaultProfile", profile)], ref edit);
            var list = profiles.Get("list");
            if (profiles.Items is not null)
            {
                // Terminal accepts this legacy profiles-array shape. Normalize
                // to the object form and retain every existing profile item.
                list = profiles;
                // Two zero-width insertions at the array's start and end wrap it as the list
                // value, so the array's own bytes stay as written.
                edit.edits.Add(new EditSpan(list.Start, list.Start, $"{{\"defaults\": {appearance}, \"list\": "));
                edit.edits.Add(new EditSpan(list.End, list.End, "}"));
            }
            else if (profiles.Get("defaults") is { } defaults)
            {
                PatchProfile(defaults, setDefaults: true, ref edit);
            }
            else
            {
                Add(profiles, [("defaults", appearance)], ref edit);
            }
            if (list is not null)
            {
                // A list that is present but not an array is rejected rather than patched.
                if (list.Items is null)
                    throw new InvalidDataException("Windows Terminal's profile list must be an array.");
                // Listed profiles only get colorScheme and font overwritten where they already set
                // them, so profiles without their own values keep inheriting from defaults.
                foreach (var existing in list.Items) PatchProfile(existing, setDefaults: false, ref edit);
            }
        }
        using var bytes = new MemoryStream();
        var cursor = 0;
        // OrderBy is stable, so edits with the same start keep their recorded order; cursor jumps
        // to End, so replaced bytes are dropped while zero-width inserts drop nothing. For
        // "{"a":1}" with an insert at 1, the output is "{", the insert, then "a":1}.
        foreach (var e in edit.edits.OrderBy(e => e.Start))
        {
            bytes.Write(original.AsSpan(cursor, e.Start - cursor));
            bytes.Write(Encoding.UTF8.GetBytes(e.Json));
            cursor = e.End;
        }
        bytes.Write(original.AsSpan(cursor));
        return bytes.ToArray();
    }

    /// <summary>
    /// Start and End are byte offsets of a value in the original array, with End exclusive;
    /// Properties is set only for objects and Items only for arrays, so both null means a scalar.
    /// </summary>
    private sealed record Node(
        int Start,
        int End,
        Dictionary<string, Node>? Properties = null,
        List<Node>? Items = null)
    {
        /// <summary>
        /// Returns null both when the key is absent and when the node is not an object.
        /// </summary>
        public Node? Get(string key) => Properties?.GetValueOrDefault(key);
    }

    /// <summary>Raw source bounds keep comments and formatting where no edit
    /// is needed.</summary>
    private sealed record EditSpan(int Start, int End, string Json);

    /// <summary>
    /// Shared by every helper through ref; scheme, face and size hold ready-to-paste JSON literal
    /// text.
    /// </summary>
    private struct ByteEditState
    {
        public List<EditSpan> edits;
        public byte[] original;
        public string newline, scheme, face, size;
    }

    private static Node ReadNode(ref Utf8JsonReader reader, int offset)
    {
        // Reader positions are relative to the BOM-stripped span, so offset converts them to
        // positions in the original array.
        var start = (int)reader.TokenStartIndex + offset;
        Dictionary<string, Node>? properties = null;
        List<Node>? items = null;
        if (reader.TokenType == JsonTokenType.StartObject)
        {
            properties = new(StringComparer.Ordinal);
            // Each loop step reads a property name, advances to its value and recurses; a repeated
            // key keeps only its last node, so edits target the last occurrence.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                var name = reader.GetString()!;
                reader.Read();
                properties[name] = ReadNode(ref reader, offset);
            }
        }
        else if (reader.TokenType == JsonTokenType.StartArray)
        {
            items = [];
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                items.Add(ReadNode(ref reader, offset));
        }
        // After recursion the reader sits on the value's last token, either the closing brace or
        // bracket or the scalar itself, so BytesConsumed marks the exclusive end of the whole
        // value.
        return new(start, (int)reader.BytesConsumed + offset, properties, items);
    }
    private static string Indent(byte[] source, int position)
    {
        // Leading whitespace of the line that holds position; new keys are
        // indented one level deeper than this.
        var start = source.AsSpan(0, position).LastIndexOf((byte)'\n') + 1;
        // Scanning stops at the first non-blank character or at position, so for a line "  {" the
        // result is two spaces.
        var end = start;
        while (end < position && (source[end] is (byte)'\t' or (byte)' ')) end++;
        return Encoding.UTF8.GetString(source, start, end - start);
    }

    /// <summary>
    /// Overwrites the value's full byte range, nested content included, with the new text.
    /// </summary>
    private static void Replace(Node node, string value, ref ByteEditState edit) =>
        edit.edits.Add(new EditSpan(node.Start, node.End, value));

    /// <summary>
    /// Existing scalar keys are replaced in place; missing keys are gathered and inserted together
    /// just after the object's opening brace, one per line.
    /// </summary>
    private static void Add(
        Node node,
        (string Key, string Value)[] fields,
        ref ByteEditState edit)
    {
        if (node.Properties is null) throw new InvalidDataException(
            "A Windows Terminal setting that should be an object has a different type.");
        var additions = new List<string>();
        foreach (var (key, value) in fields)
        {
            if (node.Properties.TryGetValue(key, out var current))
            {
                // Replace only scalar settings. Nested colour/font objects can be edited recursively.
                if (current.Properties is not null || current.Items is not null)
                    throw new InvalidDataException($"Windows Terminal setting {key} should be a scalar.");
                Replace(current, value, ref edit);
            }
            else additions.Add($"{JsonSerializer.Serialize(key)}: {value}");
        }
        if (additions.Count == 0) return;
        // For an object whose brace sits at column 0, the indent is four spaces, and the insertion
        // is a newline, four spaces, then the new keys joined by comma, newline and indent.
        var indent = Indent(edit.original, node.Start) + "    ";
        var text = edit.newline + indent + string.Join("," + edit.newline + indent, additions);
        // The comma is added only when the object already has members, so an empty {} gets no
        // dangling comma.
        if (node.Properties.Count > 0) text += ",";
        edit.edits.Add(new EditSpan(node.Start + 1, node.Start + 1, text + edit.newline));
    }

    /// <summary>
    /// With setDefaults true, a missing colorScheme and font are added; with false, only keys the
    /// profile already sets are overwritten.
    /// </summary>
    private static void PatchProfile(Node profile, bool setDefaults, ref ByteEditState edit)
    {
        if (profile.Properties is null) throw new InvalidDataException(
            "A Windows Terminal profile must be an object.");
        var colorScheme = profile.Get("colorScheme");
        var font = profile.Get("font");
        var additions = new List<(string Key, string Value)>();
        if (colorScheme?.Properties is not null)
        {
            // An object-valued colorScheme is the light/dark form, so both variants receive the
            // same scheme.
            Add(colorScheme, [("light", edit.scheme), ("dark", edit.scheme)], ref edit);
        }
        else if (colorScheme is not null || setDefaults)
            additions.Add(("colorScheme", edit.scheme));
        if (font?.Properties is not null)
        {
            // A font object is patched key by key, which keeps its other font settings.
            Add(font, [("face", edit.face), ("size", edit.size)], ref edit);
        }
        else if (font is not null || setDefaults)
            additions.Add(("font", $"{{\"face\": {edit.face}, \"size\": {edit.size}}}"));
        // fontFace/fontSize are scalar legacy keys; update them where present.
        if (profile.Get("fontFace") is not null) additions.Add(("fontFace", edit.face));
        if (profile.Get("fontSize") is not null) additions.Add(("fontSize", edit.size));
        // One Add call for all scalar changes puts every missing key into a single insertion span.
        Add(profile, additions.ToArray(), ref edit);
    }
}
