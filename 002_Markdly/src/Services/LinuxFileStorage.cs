using System.Runtime.InteropServices;
using TaldaTo;

namespace Markdly.Services;

/// <summary>
/// Markdly's own <see cref="ILanvabexStorage"/> over a file-backed secret
/// store: each secret is a file under a per-app directory below the user's
/// data root. Implements <see cref="ILanvabexStoreIdentity"/> with that
/// directory as its identity.
/// </summary>
public sealed class LinuxFileStorage : ILanvabexStorage, ILanvabexStoreIdentity
{
    /// <summary>Owner read/write only. Secret-store files are a privacy
    /// boundary.</summary>
    private const UnixFileMode FileMode0600 = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>Owner access to a directory we own, for the same reason.</summary>
    private const UnixFileMode DirMode0700 =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    private readonly string rootDir;

    public LinuxFileStorage(string appSlug)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);
        rootDir = ResolveRoot(appSlug);
    }

    /// <inheritdoc />
    public string StoreIdentity => rootDir;

    public async Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        string path = PathForInternal(key);
        try
        {
            EnsureDirectory();
            await File.WriteAllBytesAsync(path, value, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsRefusal(ex))
        {
            throw Refused("write", key, ex);
        }

        TryRestrictFileMode(path);
    }

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        string path = PathForInternal(key);
        try
        {
            return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        }
        // Not-stored is a normal answer (returns null), never an error.
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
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
        string path = PathForInternal(key);
        try
        {
            File.Delete(path);
        }
        // Idempotent: already absent is fine.
        catch (DirectoryNotFoundException)
        {
        }
        catch (Exception ex) when (IsRefusal(ex))
        {
            throw Refused("remove", key, ex);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Classifies a filesystem failure as the store refusing, so it surfaces
    /// as LanvabexStorageUnavailableException rather than a raw filesystem
    /// fault. FileNotFound and DirectoryNotFound are IOExceptions too, but
    /// callers filter those first where not-stored is a normal answer.
    /// </summary>
    private static bool IsRefusal(Exception ex)
        => ex is IOException || ex is UnauthorizedAccessException;

    private static LanvabexStorageUnavailableException Refused(
        string operation, string key, Exception inner) =>
        new(
            $"The secret store refused to {operation} '{Sanitize(key)}'.",
            inner);

    private string PathForInternal(string key)
    {
        // The directory already encodes the app slug; sanitize the key
        // to a safe leaf name (keys are dotted words in practice).
        string leaf = Sanitize(key);
        return Path.Combine(rootDir, leaf + ".bin");
    }

    /// <summary>
    /// $XDG_DATA_HOME (when set and not blank), else ~/.local/share, then
    /// Lanvabex/&lt;AppSlug&gt;/secrets, as a full path.
    /// </summary>
    private static string ResolveRoot(string appSlug)
    {
        string? xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string parent = !string.IsNullOrWhiteSpace(xdg)
            ? xdg
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "share");
        return Path.GetFullPath(
            Path.Combine(parent, "Lanvabex", appSlug, "secrets"));
    }

    private static string Sanitize(string key)
    {
        char[] chars = key.Select(c =>
            char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' ? c : '_').ToArray();
        return new string(chars);
    }

    /// <summary>
    /// Creates the store directory and, where the platform supports it,
    /// restricts it to the owner. A directory that already exists is
    /// deliberately left untouched.
    /// </summary>
    private void EnsureDirectory()
    {
        if (Directory.Exists(rootDir))
        {
            return;
        }

        DirectoryInfo info = Directory.CreateDirectory(rootDir);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            try
            {
                info.UnixFileMode = DirMode0700;
            }
            catch
            {
                // A mode the host refuses does not stop storage: the 0600 files
                // still keep the secrets private.
            }
        }
    }

    /// <summary>
    /// Restricts a secret file to the owner on the platforms that honour
    /// the mode. A mode the host refuses does not fail an otherwise
    /// successful write.
    /// </summary>
    private static void TryRestrictFileMode(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            && !RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return;
        }
        try
        {
            File.SetUnixFileMode(path, FileMode0600);
        }
        catch
        {
            // The value is already written; failing the write now would not
            // make the file private.
        }
    }
}
