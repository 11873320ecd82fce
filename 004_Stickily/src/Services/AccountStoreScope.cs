/*
 * Maps an account id to where its note store file and attachments folder live, all under one base
 * directory. Resolve first turns the id into a folder-safe scope with NormalizeScope. With no
 * valid scope it returns the flat paths in the base directory itself; otherwise it creates a
 * per-account folder under Accounts and returns paths inside it. The first scoped Resolve on an
 * instance also deals with any flat data: it hands the data to the recorded owner account or
 * deletes it. ResolveUnderRoot builds every path and throws rather than return a location outside
 * its root.
 */
using System.Linq;

namespace Stickily.Services;

/// <summary>
/// Result of Resolve; Scope is null when the flat, unscoped paths were returned.
/// </summary>
internal readonly record struct ScopePaths(
    string? Scope,
    string StorePath,
    string AttachmentsRoot);

internal sealed class AccountStoreScope
{
    private const string AccountsFolderName = "Accounts";

    private readonly string _baseDirectory;

    /// <summary>
    /// Normalized like Resolve's input, so the owner comparison matches ids that differ only by
    /// surrounding spaces or replaced characters.
    /// </summary>
    private readonly string? _legacyOwnerScope;

    /// <summary>
    /// Set after the first scoped Resolve whatever the outcome, so the flat data is judged only
    /// once per instance.
    /// </summary>
    private bool _didConsumeLegacyStore;

    public AccountStoreScope(string baseDirectory, string? legacyOwnerAccountId)
    {
        _baseDirectory = Path.GetFullPath(baseDirectory);
        _legacyOwnerScope = NormalizeScope(legacyOwnerAccountId);
    }

    public string? LegacyOwnerScope => _legacyOwnerScope;

    private string FlatStorePath => ResolveUnderRoot(_baseDirectory, "stickis.json");

    private string FlatAttachmentsRoot => ResolveUnderRoot(_baseDirectory, "Attachments");

    public ScopePaths Resolve(string? accountId)
    {
        var scope = NormalizeScope(accountId);
        // Null, blank or non-"ba_" ids land here, and no directories are created for the flat
        // layout.
        if (scope is null)
        {
            return new ScopePaths(null, FlatStorePath, FlatAttachmentsRoot);
        }

        var accountsRoot = ResolveUnderRoot(_baseDirectory, AccountsFolderName, scope);
        Directory.CreateDirectory(accountsRoot);
        TryRestrictDirMode(accountsRoot);

        var storePath = ResolveUnderRoot(accountsRoot, "stickis.json");
        var attachmentsRoot = ResolveUnderRoot(accountsRoot, "Attachments");

        // Must run before the attachments folder is created below, because Directory.Move needs a
        // destination that does not exist yet. Creating it first would send flat attachments to
        // deletion instead of moving them.
        ConsumeLegacyFlatStoreIfNeeded(scope, storePath, attachmentsRoot);

        Directory.CreateDirectory(attachmentsRoot);
        return new ScopePaths(scope, storePath, attachmentsRoot);
    }

    private void ConsumeLegacyFlatStoreIfNeeded(
        string activatingScope,
        string destStorePath,
        string destAttachmentsRoot)
    {
        if (_didConsumeLegacyStore)
        {
            return;
        }

        var flatStore = FlatStorePath;
        var flatAttachments = FlatAttachmentsRoot;
        var hasLegacy = File.Exists(flatStore) || Directory.Exists(flatAttachments);
        if (!hasLegacy)
        {
            _didConsumeLegacyStore = true;
            return;
        }

        // Only the recorded owner inherits the flat data. If that account already has its own
        // store or attachments folder, its copy wins and the flat one is deleted.
        if (_legacyOwnerScope is not null && _legacyOwnerScope == activatingScope)
        {
            // Failures are swallowed so Resolve still returns paths; the flat data may then stay,
            // but the flag set at the end still stops later retries.
            try
            {
                if (File.Exists(flatStore))
                {
                    if (File.Exists(destStorePath))
                    {
                        File.Delete(flatStore);
                    }
                    else
                    {
                        File.Move(flatStore, destStorePath);
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            try
            {
                if (Directory.Exists(flatAttachments))
                {
                    if (Directory.Exists(destAttachmentsRoot))
                    {
                        TryDeleteDirectory(flatAttachments);
                    }
                    else
                    {
                        Directory.Move(flatAttachments, destAttachmentsRoot);
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        else
        {
            // Any other account, or an unknown owner, starts with an empty store and the flat data
            // is removed.
            try
            {
                if (File.Exists(flatStore))
                {
                    File.Delete(flatStore);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            TryDeleteDirectory(flatAttachments);
        }

        _didConsumeLegacyStore = true;
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void TryRestrictDirMode(string path)
    {
        // Unix permission bits apply only on Linux and macOS; elsewhere the folder keeps its
        // default access.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            // Owner-only read, write and traverse (0700) on the account folder; any failure is
            // ignored.
            File.SetUnixFileMode(
                path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch
        {
        }
    }

    public static string? NormalizeScope(string? accountId)
    {
        var trimmed = accountId?.Trim();
        // Example: " ba_42 " trims to "ba_42" and passes, while "42" or "BA_42" return null
        // because the prefix test is case-sensitive.
        if (string.IsNullOrEmpty(trimmed) || !trimmed.StartsWith("ba_", StringComparison.Ordinal))
        {
            return null;
        }

        // Characters outside ASCII letters, digits, '.', '_' and '-' become '_', so "ba_a/b:c"
        // yields "ba_a_b_c" and no separator reaches the folder name.
        var sanitized = new string(trimmed.Select(ch =>
                char.IsAsciiLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-'
                    ? ch
                    : '_')
            .ToArray());

        if (sanitized is "." or "..")
        {
            return null;
        }

        return sanitized;
    }

    private static string ResolveUnderRoot(string root, params string[] segments)
    {
        var full = Path.GetFullPath(root);
        var candidate = full;
        foreach (var segment in segments)
        {
            if (Path.IsPathRooted(segment))
            {
                throw new InvalidOperationException(
                    "Refusing to combine rooted segments into the Stickily app data directory.");
            }

            candidate = Path.Join(candidate, segment);
        }

        // GetFullPath collapses "." and ".." so the prefix test sees the real target; for example,
        // root /data with segment ".." resolves to / and throws below.
        candidate = Path.GetFullPath(candidate);
        // The trailing separator stops a sibling such as /data2 from passing as a child of /data;
        // the root itself passes through the equality test.
        var rootWithSep = full.EndsWith(Path.DirectorySeparatorChar) ? full : full + Path.DirectorySeparatorChar;
        if (candidate != full && !candidate.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Refusing to access a path outside the Stickily app data directory.");
        }

        return candidate;
    }
}
