/*
 * Keeps crash-recovery copies of open documents in one folder, each as a markdown text file plus a
 * JSON sidecar holding title, source path and an encrypted-source flag. FileToken first reduces
 * every document id to a filesystem-safe token, and TextPath and SidecarPath turn that token into
 * file names; the legacy "current" name is kept as it is. Writes go to a ".tmp" file that is then
 * moved over the target, text first and sidecar second. Tokens lists every stem with any file in
 * the folder, and reading, counting and pruning all walk that list. Failures while reading or
 * deleting are swallowed, so a damaged entry is skipped.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Markdly.Services;

public static class RecoverySnapshotStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    /// <summary>
    /// Matching property names without regard to case lets a sidecar still load when its keys
    /// differ from the property names only in case.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public sealed class Sidecar
    {
        /// <summary>
        /// Write stores the file token here, not the raw document id.
        /// </summary>
        public string Id { get; set; } = "";
        public string Title { get; set; } = "Untitled";
        public string OriginalPath { get; set; } = "";
        /// <summary>
        /// The source behind this recovery entry is encrypted at rest, so no
        /// text was written. Counted for the unlock screen, never reopened.
        /// </summary>
        public bool EncryptedSource { get; set; }
    }

    /// <summary>An older layout wrote one document to this single name; per-document files are stem-prefixed with <see cref="NewPrefix"/>.</summary>
    public const string LegacyId = "current";
    private const string NewPrefix = "doc-";
    private const string TextExtension = ".md";
    private const string SidecarExtension = ".json";
    /// <summary>
    /// An id longer than this, or one that lost characters in FileToken, is cut short and suffixed
    /// with a hash.
    /// </summary>
    private const int MaxTokenLength = 40;

    public static void Write(string directory, string id, string title, string originalPath, string text)
    {
        // A blank directory turns the write into a no-op.
        if (string.IsNullOrWhiteSpace(directory)) return;
        var token = FileToken(id);
        Directory.CreateDirectory(directory);
        var txt = TextPath(directory, token);
        var tmp = txt + ".tmp";
        // Writing to a temp file and then moving it means the text file is never left
        // half-written. A null text is stored as empty, and TryRead never restores empty text.
        File.WriteAllText(tmp, text ?? "");
        File.Move(tmp, txt, overwrite: true);

        // The sidecar is written after the text, so a crash between the two leaves text with a
        // missing or older sidecar. TryRead then falls back to a sidecar with only the id and the
        // default title "Untitled".
        var sidecar = new Sidecar
        {
            Id = token,
            Title = string.IsNullOrWhiteSpace(title) ? "Untitled" : title,
            OriginalPath = originalPath ?? ""
        };
        var sidecarPath = SidecarPath(directory, token);
        var tmpSidecar = sidecarPath + ".tmp";
        File.WriteAllText(tmpSidecar, JsonSerializer.Serialize(sidecar, JsonOptions));
        File.Move(tmpSidecar, sidecarPath, overwrite: true);
    }

    /// <summary>
    /// Marks a document whose text must not be saved: only a sidecar with EncryptedSource set is
    /// written.
    /// </summary>
    public static void WriteUnlockedPlaceholder(string directory, string id)
    {
        if (string.IsNullOrWhiteSpace(directory)) return;
        var token = FileToken(id);
        Directory.CreateDirectory(directory);
        // overwrite must not resurrect stale text next to a fresh placeholder
        Delete(TextPath(directory, token));
        Delete(TextPath(directory, token) + ".tmp");
        var sidecar = new Sidecar
        {
            Id = token,
            Title = "",
            OriginalPath = "",
            EncryptedSource = true
        };
        var path = SidecarPath(directory, token);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(sidecar, JsonOptions));
        File.Move(tmp, path, overwrite: true);
    }

    /// <remarks>
    /// Counts the standing encrypted-source placeholder entries for the unlock screen.
    /// </remarks>
    public static int CountUnlockedPlaceholders(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return 0;
        // A missing or unreadable sidecar does not count. Placeholders are found even though they
        // have no text file, because Tokens also lists stems that have only a ".json" file.
        return Tokens(directory).Count(token => ReadSidecar(directory, token)?.EncryptedSource == true);
    }

    public static void Remove(string directory, string id)
    {
        if (string.IsNullOrWhiteSpace(directory)) return;
        RemoveToken(directory, FileToken(id));
    }

    public static void RemoveExcept(string directory, IEnumerable<string>? keepIds)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return;
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ids are compared as file tokens, so a kept id matches its files. A null keepIds keeps
        // nothing, which is how Clear empties the folder.
        foreach (var id in keepIds ?? Enumerable.Empty<string>()) keep.Add(FileToken(id));
        foreach (var token in Tokens(directory))
        {
            if (!keep.Contains(token)) RemoveToken(directory, token);
        }
    }

    public static void Clear(string directory) => RemoveExcept(directory, null);

    public static IReadOnlyList<Snapshot> ReadAll(string directory)
    {
        var snapshots = new List<Snapshot>();
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return snapshots;
        foreach (var token in Tokens(directory))
        {
            // An entry that fails to read is dropped, so the result can be shorter than the token
            // list.
            var snapshot = TryRead(directory, token);
            if (snapshot != null) snapshots.Add(snapshot);
        }
        return snapshots;
    }

    private static Snapshot? TryRead(string directory, string token)
    {
        try
        {
            var textPath = TextPath(directory, token);
            // An entry with only a sidecar, such as a placeholder, never becomes a snapshot.
            if (!File.Exists(textPath)) return null;
            var sidecar = ReadSidecar(directory, token) ?? new Sidecar { Id = token };
            // an encrypted-source placeholder holds no markdown, only a
            // reminder for the unlock screen; it is never reopened
            if (sidecar.EncryptedSource) return null;
            var text = File.ReadAllText(textPath);
            if (string.IsNullOrEmpty(text)) return null;
            return new Snapshot(token,
                string.IsNullOrWhiteSpace(sidecar.Title) ? "Untitled" : sidecar.Title,
                sidecar.OriginalPath ?? "", text);
        }
        catch
        {
            return null;
        }
    }

    private static Sidecar? ReadSidecar(string directory, string token)
    {
        try
        {
            var path = SidecarPath(directory, token);
            if (!File.Exists(path)) return null;
            // Malformed JSON throws and becomes null through the catch. A JSON "null" literal also
            // yields null.
            return JsonSerializer.Deserialize<Sidecar>(File.ReadAllText(path), ReadOptions);
        }
        catch
        {
            return null;
        }
    }

    // every token with at least one file in the folder; the legacy single-recovery
    // file counts even when its sidecar alone survived
    private static IEnumerable<string> Tokens(string directory)
    {
        var tokens = new List<string>();
        // The legacy entry is listed first, ahead of the prefixed tokens.
        if (File.Exists(TextPath(directory, LegacyId)) || File.Exists(SidecarPath(directory, LegacyId)))
            tokens.Add(LegacyId);
        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(directory, $"{NewPrefix}*.md")
                .Concat(Directory.EnumerateFiles(directory, $"{NewPrefix}*.json"))
                .ToList();
        }
        catch
        {
            return tokens;
        }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting gives a stable order. The case-insensitive seen set merges "doc-A.md" and
        // "doc-a.json" into one token, the first in sort order.
        foreach (var file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            // A bare "doc-.md" would give an empty token and is skipped. FileToken never returns
            // an empty token, so Write does not create such a file.
            if (stem.Length <= NewPrefix.Length) continue;
            var token = stem[NewPrefix.Length..];
            if (seen.Add(token)) tokens.Add(token);
        }
        return tokens;
    }

    private static void RemoveToken(string directory, string token)
    {
        Delete(TextPath(directory, token));
        Delete(SidecarPath(directory, token));
        // Leftover temp files from an interrupted write are removed too.
        Delete(TextPath(directory, token) + ".tmp");
        Delete(SidecarPath(directory, token) + ".tmp");
    }

    private static void Delete(string path)
    {
        // A failed delete is ignored, so the file may survive until a later pass.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// FileStem maps the legacy token to "current" and prefixes any other token, so "abc" becomes
    /// "doc-abc.md". A raw id of "current" passes FileToken unchanged and so lands on the legacy
    /// files.
    /// </summary>
    private static string TextPath(string directory, string token) =>
        Path.Combine(directory, FileStem(token) + TextExtension);

    private static string SidecarPath(string directory, string token) =>
        Path.Combine(directory, FileStem(token) + SidecarExtension);

    // the one legacy token keeps its original file name
    private static string FileStem(string token) =>
        string.Equals(token, LegacyId, StringComparison.Ordinal) ? LegacyId : NewPrefix + token;

    /// <summary>
    /// Filesystem-safe, collision-aware form of a session document id. Ids that are
    /// already safe come back untouched.
    /// </summary>
    internal static string FileToken(string? id)
    {
        // Worked cases: "notes-1" comes back unchanged. "my notes" becomes "mynotes-" plus 8 hex
        // digits. An empty id gives "unnamed". An id made only of stripped characters gives "-"
        // plus the hash.
        var raw = id ?? "";
        var builder = new System.Text.StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-')
                builder.Append(c);
        }
        var token = builder.ToString();
        // The hash is taken over the raw id, so "a b" and "a_b" both reduce to "ab" yet end up
        // with different tokens.
        if (token.Length > MaxTokenLength || !string.Equals(token, raw, StringComparison.Ordinal))
        {
            // Cutting at 31 caps a hashed token at 31 + 1 + 8 = 40 characters, so a 50-character
            // safe id also ends up exactly 40 long.
            if (token.Length > 31) token = token[..31];
            token = token + "-" + ShortHash(raw);
        }
        return token.Length == 0 ? "unnamed" : token;
    }

    // four bytes of SHA256 is plenty: the set here is one user's tabs
    private static string ShortHash(string value)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value));
        // Keeps the first four bytes as eight lowercase hex digits.
        return Convert.ToHexString(bytes, 0, 4).ToLowerInvariant();
    }

    /// <summary>
    /// Id is the file token. Any token made by FileToken passes FileToken again unchanged, so
    /// handing it to Remove reaches the same files.
    /// </summary>
    public sealed record Snapshot(string Id, string Title, string OriginalPath, string Text);
}
