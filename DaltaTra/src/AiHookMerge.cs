/*
 * Edits two settings formats as text in and text out: a JSON hooks object and a TOML root-level
 * notify array. The JSON merge parses with comments and trailing commas allowed, adds or removes
 * entries whose command equals the given string for each event in a fixed table, and re-serializes
 * only when something changed. The TOML merge never parses the whole file. FindNotify locates a
 * root-level notify key, using SkipString to step over strings, and a fixed argument prefix is
 * inserted or removed in place. Both merges return the original string when nothing needs doing.
 */
namespace DaltaTra;

using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// Merges the pet observer into the user's existing Claude/Codex settings without
/// changing their other keys or owning their comments and ordering.
/// </summary>
internal static class AiHookMerge {
   /// <summary>
   /// This flag marks the argument list as added here, and the wrapped pattern looks for it right
   /// after the executable path.
   /// </summary>
   internal const string CodexFlag = "--codex-notify";

   /// <summary>
   /// Matches a notify key at the start of a line, bare or quoted, followed by "=" or by a dot for
   /// a dotted key. The separator group tells these two cases apart.
   /// </summary>
   static readonly Regex notifyKey = new(
      @"^[ \t]*(?:notify|""notify""|'notify')[ \t]*(?<separator>[=.])[ \t]*",
      RegexOptions.Multiline);

   /// <summary>
   /// Matches the exact prefix inserted here: a quoted string with backslash escapes, then ", "
   /// followed by the quoted flag and ", ".
   /// </summary>
   static readonly Regex wrapped = new("^\"(?:[^\"\\\\]|\\\\.)*\", \"" +
      CodexFlag + @""", ");

   /// <summary>
   /// When this comment ends a notify line, the whole line was written here and may be deleted on
   /// removal.
   /// </summary>
   const string Added = " # Seltabex Bell notify";
   // Permission and turn-end hooks only: Post*/Pre* events
   // fire per tool call and would drown any mean appetite. PermissionRequest needs
   // no matcher — the old Bash/Edit/Write/MultiEdit one would miss MCP tools.
   static readonly (string, string?, bool)[] events = [
      ("UserPromptSubmit", null, false),
      ("PreToolUse", null, false),
      ("PostToolUseFailure", null, false),
      ("PermissionRequest", null, true),
      ("Notification", "permission_prompt", true),
      ("Stop", null, true)];

   /// <summary>Any superseded event entries from earlier releases are removed.</summary>
   internal static string Claude(string original, string command, bool install) {
      // Empty or whitespace-only text starts from a new object, and a root that is not an object
      // throws.
      var root = original.Trim().Length == 0
         ? new JsonObject()
         : JsonNode.Parse(original, new JsonNodeOptions(),
            new JsonDocumentOptions { AllowTrailingCommas = true,
               CommentHandling = JsonCommentHandling.Skip })
            as JsonObject
            ?? throw new FormatException("Claude settings must be a JSON object.");
      if (root["hooks"] == null && install) root["hooks"] = new JsonObject();
      // Uninstalling with no hooks key returns the input unchanged, byte for byte.
      if (root["hooks"] == null) return original;
      if (root["hooks"] is not JsonObject hooks)
         throw new FormatException("Claude hooks must be a JSON object.");
      var changed = false;
      foreach (var (eventName, matcher, wanted) in events) {
         var desired = install && wanted;
         // Absent events that are not wanted are skipped, so uninstall never creates keys.
         if (hooks[eventName] == null && !desired) continue;
         if (hooks[eventName] == null) hooks[eventName] = new JsonArray();
         if (hooks[eventName] is not JsonArray groups)
            throw new FormatException(
               "Claude " + eventName + " hooks must be a JSON array.");
         var found = false;
         var pruned = false;
         // ToArray takes a snapshot because groups may be removed inside the loop. Only items
         // whose command is exactly equal are touched, and other hooks in the same group are kept.
         foreach (var group in groups.OfType<JsonObject>().ToArray()) {
            if (group["hooks"] is not JsonArray items) continue;
            var ours = items.OfType<JsonObject>().Where(h =>
               h["command"] is JsonValue value && value.TryGetValue<string>(
                  out var text) && text == command).ToArray();
            if (ours.Length == 0) continue;
            found = true;
            // An entry that is already present is left alone, so installing twice changes nothing.
            if (desired) continue;
            foreach (var item in ours) items.Remove(item);
            changed = pruned = true;
            // A group is removed only when this removal emptied its hooks array.
            if (items.Count == 0) groups.Remove(group);
         }
         if (desired && !found) {
            var group = new JsonObject {
               ["hooks"] = new JsonArray {
                  new JsonObject {
                     ["type"] = "command",
                     ["command"] = command,
                     ["timeout"] = 5,
                     ["async"] = true
                  }
               }
            };
            if (matcher != null) group["matcher"] = matcher;
            groups.Add(group);
            changed = true;
         }
         // The event key is removed only if this call pruned it down to empty. An empty array that
         // was already there is left as it was.
         if (pruned && groups.Count == 0) hooks.Remove(eventName);
      }
      // Unchanged input is returned as given, so its formatting and comments survive. Changed
      // input is rewritten indented, with a final newline.
      return changed ? root.ToJsonString(new JsonSerializerOptions {
         WriteIndented = true
      }) + "\n" : original;
   }

   /// <summary>Adds only the text replayed by Codex after its own completion.</summary>
   internal static string Codex(string original, string exe, bool install) {
      var index = FindNotify(original);
      // Serializing the path as a JSON string escapes backslashes and quotes the same way a TOML
      // basic string does, so C:\a.exe becomes "C:\\a.exe". The trailing ", " lets the prefix sit
      // before any existing elements.
      var arguments = JsonSerializer.Serialize(exe) + ", \"" + CodexFlag + "\", ";
      if (index < 0) {
         if (!install) return original;
         var eol = original.Contains("\r\n", StringComparison.Ordinal)
            ? "\r\n" : "\n";
         // With no notify key, the new line goes at the very top of the file, so it lands in the
         // root table before any header. It uses the file's own line ending.
         return "notify = [" + arguments + "]" + Added + eol + original;
      }
      var match = notifyKey.Match(original, index);
      // start points at the first character after the separator and its spaces.
      var start = match.Index + match.Length;
      // Dotted definitions belong to a table they may complete after this line.
      if (match.Groups["separator"].Value != "=" || start >= original.Length ||
         original[start] != '[')
         throw new FormatException("Codex notify must be a root-level array.");
      var wrap = wrapped.Match(original.Substring(start + 1));
      // Install changes nothing when the prefix is already there with this path. A prefix naming
      // an older path is replaced; otherwise the prefix goes right after "[", ahead of the user's
      // elements. A failed match has length 0, so it removes nothing.
      if (install) return wrap.Value == arguments ? original
         : original.Remove(start + 1, wrap.Length).Insert(start + 1, arguments);
      if (!wrap.Success) return original;
      // Its added line comment goes with it; any scalar tail after it stays.
      var end = start + 1 + wrap.Length;
      // When the array holds only the prefix and closes with the added comment, the whole line is
      // deleted through its newline, or to the end of the text on the last line.
      if (original.AsSpan(end).StartsWith("]" + Added,
         StringComparison.Ordinal)) {
         var newline = original.IndexOf('\n', end);
         return original.Remove(index, (newline < 0 ? original.Length
            : newline + 1) - index);
      }
      // Otherwise only the prefix is cut, and the user's elements stay.
      return original.Remove(start + 1, wrap.Length);
   }

   /// <summary>
   /// Returns the start of the line holding a root-level notify key, or -1. depth counts brackets
   /// and braces outside strings and comments. rootTable is true only at the start of a line while
   /// depth is 0, so keys inside multi-line arrays or inline tables are never matched.
   /// </summary>
   static int FindNotify(string source) {
      var depth = 0;
      var rootTable = true;
      for (var start = 0; start < source.Length; start++) {
         var c = source[start];
         if (rootTable && depth == 0) {
            // A "[" opening a line at depth 0 is a table header, and every key after it belongs to
            // that table.
            if (c == '[') return -1;
            if (c is not ('#' or '\n' or '\r' or ' ' or '\t')) {
               var line = start;
               // Steps back over indentation, so the pattern's leading-whitespace part starts at
               // the line start.
               for (; line > 0 && source[line - 1] is '\t' or ' '; line--) ;
               var match = notifyKey.Match(source, line);
               if (match.Success && match.Index == line) return line;
               // Only the first token of a line can be a key, so the rest of the line is not
               // tested.
               rootTable = false;
            }
         }
         if (c == '#') {
            start = source.IndexOf('\n', start);
            // A comment with no newline after it ends the file.
            if (start < 0) return -1;
            rootTable = depth == 0;
         } else if (c == '\n') rootTable = depth == 0;
         else if (c is '"' or '\'') start = SkipString(source, start, c);
         else if (c is '[' or '{') depth++;
         else if (c is ']' or '}') depth--;
      }
      return -1;
   }

   /// <summary>
   /// Returns the index of the last character of the closing delimiter. Backslash escapes apply
   /// only to double-quoted strings, and a tripled delimiter opens a multi-line string.
   /// </summary>
   static int SkipString(string source, int start, char delimiter) {
      var multiline = start + 2 < source.Length && source[start + 1] == delimiter
         && source[start + 2] == delimiter;
      for (var index = start + (multiline ? 3 : 1); index < source.Length;
         index++) {
         // A backslash skips the escaped character, so \" does not close the string.
         if (delimiter == '"' && source[index] == '\\') index++;
         else if (source[index] == delimiter) {
            if (!multiline) return index;
            var more = index + 1;
            while (more < source.Length && source[more] == delimiter) more++;
            // Up to two extra quotes before the real closing delimiter are content.
            if (more >= index + 3) return more - 1;
            index = more - 1;
         }
      }
      // Reaching the end of the text inside a string throws.
      throw new FormatException("Unclosed string in the Codex config.");
   }
}
