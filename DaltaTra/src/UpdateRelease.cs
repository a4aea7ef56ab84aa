/*
 * Checks a release description in JSON, then checks a downloaded archive against it. Parse throws
 * InvalidDataException on any malformed field, and VerifyAsync compares the archive's length and
 * SHA-256 with the values Parse kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace DaltaTra;

sealed record UpdateRelease(Version Version, Uri Url, long Size, string Sha256, string Notes) {
  public static UpdateRelease Parse(string json) {
    FeedEntry? entry;
    try {
      entry = JsonSerializer.Deserialize<FeedEntry>(json);
    } catch (JsonException e) {
      throw new InvalidDataException("invalid release JSON", e);
    }
    if (entry == null || !System.Version.TryParse(entry.version, out var version) || version.Build < 0 || version.Revision >= 0 || version.ToString() != entry.version)
      throw new InvalidDataException("invalid release version");
    if (!Uri.TryCreate(entry.url, UriKind.Absolute, out var url) || url.Scheme != "https" || !url.IsDefaultPort || url.UserInfo.Length != 0
        || url.Host is not ("primary.updates.example" or "mirror.updates.example" or "backup.updates.example"))
      throw new InvalidDataException("invalid update URL");
    // A missing size deserializes as 0 and fails here.
    if (entry.size <= 0 || entry.sha256 is not { Length: 64 } || !entry.sha256.All(Uri.IsHexDigit))
      throw new InvalidDataException("invalid release size or sha256");
    return new UpdateRelease(version, url, entry.size, entry.sha256, entry.notes!);
  }

  public async Task<bool> VerifyAsync(Stream zip) {
    if (zip.Length != Size) return false;
    // Hashing starts at the stream's current position, and case is ignored because ToHexString
    // prints upper case.
    return Convert.ToHexString(await SHA256.HashDataAsync(zip)).Equals(Sha256, StringComparison.OrdinalIgnoreCase);
  }

  sealed record FeedEntry(string? version, string? url, long size, string? sha256, string? notes);
}
