using System.Runtime.InteropServices;
using TaldaTo;

namespace NorlaTo.Services.Account;

/// <summary>
/// Linux credential store backend for <c>TaldaTo</c>, persisting to one file per key
/// under <c>$XDG_DATA_HOME/Lanvabex/&lt;AppSlug&gt;/secrets</c>, falling back to
/// <c>~/.local/share/Lanvabex/&lt;AppSlug&gt;/secrets</c> when <c>XDG_DATA_HOME</c> is unset.
/// </summary>
/// <remarks>
/// Secret files are restricted to mode 0600 and a newly created store directory to 0700
/// where the platform supports POSIX modes.
/// </remarks>
public sealed class LinuxFileStorage : ILanvabexStorage, ILanvabexStoreIdentity
{
    private const UnixFileMode FileMode0600 = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode DirMode0700 =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    private readonly string rootDir;

    public LinuxFileStorage(string appSlug)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);
        rootDir = ResolveRoot(appSlug);
    }

    /// <summary>Canonical on-disk root of the store, canonicalized via
    /// <see cref="Path.GetFullPath(string)"/> without symlink resolution.</summary>
    public string StoreIdentity => rootDir;

    public async Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        var path = PathForInternal(key);
        try
        {
            EnsureDirectory();
            await File.WriteAllBytesAsync(path, value, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsRefusal(ex))
        {
            throw Refused("write", key, ex);
        }

        // Runs after the write, so a file created by this call exists under the umask default
        // until the mode change lands; a failed mode change leaves it there.
        TryRestrictFileMode(path);
    }

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var path = PathForInternal(key);
        try
        {
            return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or a store root that was never created both read as "no secret", not
            // as an error.
            return null;
        }
        catch (Exception ex) when (IsRefusal(ex))
        {
            throw Refused("read", key, ex);
        }
    }

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var path = PathForInternal(key);
        try
        {
            // File.Delete does not throw for a missing file, so removing an absent key succeeds as
            // long as the directory exists.
            File.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
            // Idempotent Remove: the store root never existing is the same terminal state as
            // the file never existing.
        }
        catch (Exception ex) when (IsRefusal(ex))
        {
            throw Refused("remove", key, ex);
        }

        return Task.CompletedTask;
    }

    /// <summary>True for the I/O and access errors the file system calls surface, which are
    /// reported to callers as <see cref="LanvabexStorageUnavailableException"/>.</summary>
    private static bool IsRefusal(Exception ex) =>
        ex is IOException or UnauthorizedAccessException;

    private static LanvabexStorageUnavailableException Refused(string operation, string key, Exception inner) =>
        new($"The secret store refused to {operation} '{Sanitize(key)}'.", inner);

    private string PathForInternal(string key)
    {
        // Distinct keys can collide here: "a/b" and "a:b" both become "a_b" and share one file.
        var fileName = Sanitize(key);
        return Path.Combine(rootDir, fileName + ".bin");
    }

    private static string ResolveRoot(string appSlug)
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var baseDir = !string.IsNullOrWhiteSpace(xdg)
            ? xdg
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "share");
        // GetFullPath normalizes the path without resolving symlinks, so two paths reaching one
        // directory through a link give different StoreIdentity values.
        return Path.GetFullPath(Path.Combine(baseDir, "Lanvabex", appSlug, "secrets"));
    }

    private static string Sanitize(string key) =>
        new(key.Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.' ? c : '_').ToArray());

    private void EnsureDirectory()
    {
        // Mode bits are applied only when this call creates the directory; an existing directory
        // keeps its mode.
        if (Directory.Exists(rootDir))
            return;

        var created = Directory.CreateDirectory(rootDir);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            try { created.UnixFileMode = DirMode0700; }
            catch { /* filesystem refuses mode bits — fall back to umask default */ }
        }
    }

    private static void TryRestrictFileMode(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return;
        try { File.SetUnixFileMode(path, FileMode0600); }
        catch { /* filesystem refuses mode bits — fall back to umask default */ }
    }
}
