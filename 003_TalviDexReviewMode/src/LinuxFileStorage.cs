/*
 * Stores each secret byte array as one file per key inside a per-app directory whose absolute path
 * is fixed at construction and also reported as the store identity. Writes create the directory on
 * demand, write a temp file, restrict its mode, then move it over the key's file. Reads return
 * null and removes do nothing when the file or its directory does not exist. Any other failure
 * except cancellation is wrapped in LanvabexStorageUnavailableException naming the operation and
 * key. POSIX permission tightening runs only on Linux and macOS and never fails a call.
 */
using System.Runtime.InteropServices;
using TaldaTo;

namespace TalviDex;

/// <summary>
/// <see cref="ILanvabexStorage"/> backed by a per-user directory tree
/// under <c>$XDG_DATA_HOME/Lanvabex/&lt;appSlug&gt;/secrets/</c> (falling back to
/// <c>~/.local/share/Lanvabex/&lt;appSlug&gt;/secrets/</c> when
/// <c>XDG_DATA_HOME</c> is unset or empty). Each key is one
/// file with a fixed, filesystem-safe name. Directory mode <c>0700</c>,
/// file mode <c>0600</c> (owner read+write only) on Linux and macOS;
/// on other platforms no POSIX modes are applied.
/// </summary>
public sealed class LinuxFileStorage : ILanvabexStorage, ILanvabexStoreIdentity
{
    private const UnixFileMode FileMode0600 =
        UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private const UnixFileMode DirMode0700 =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    private readonly string _rootDir;

    public LinuxFileStorage(string appSlug)
        : this(appSlug, baseDirectory: null)
    {
    }

    public static LinuxFileStorage ForAppSlug(string appSlug) => new(appSlug);

    internal LinuxFileStorage(string appSlug, string? baseDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(appSlug);

        // GetFullPath turns a relative base or XDG value into an absolute path once, so later
        // changes to the working directory do not move the store.
        _rootDir = Path.GetFullPath(
            ResolveRoot(appSlug, baseDirectory));
    }

    public string StoreIdentity => _rootDir;

    public async Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        var path = PathForInternal(key);

        // Atomic write: temp file in the same directory, mode-restricted,
        // then moved over the destination.
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");

        try
        {
            // Creating the directory on every write lets a write succeed even if the directory was
            // removed after an earlier one.
            CreateDirectoryWithMode(_rootDir);

            await File.WriteAllBytesAsync(temp, value, ct).ConfigureAwait(false);
            // The mode is tightened before the move, so the file already has its final mode when
            // it takes the key's name.
            TryRestrictFileMode(temp);

            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The temp file is removed here and the error wrapped, while the next handler cleans
            // up and rethrows cancellation unwrapped.
            TryDelete(temp);
            throw Refused("write", key, ex);
        }
        catch
        {
            TryDelete(temp);
            throw;
        }
    }

    public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        var path = PathForInternal(key);

        try
        {
            // Before any write the directory may not exist, and the resulting
            // DirectoryNotFoundException is mapped to null below.
            return await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsConfirmedAbsence(ex))
        {
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw Refused("read", key, ex);
        }
    }

    public Task RemoveSecretAsync(string key, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Cancellation is checked only once, before the synchronous delete.
        ct.ThrowIfCancellationRequested();
        var path = PathForInternal(key);

        try
        {
            // File.Delete does not throw for a missing file in an existing directory, so the
            // absence handler mainly catches a missing directory.
            File.Delete(path);
        }
        catch (Exception ex) when (IsConfirmedAbsence(ex))
        {
            // confirmed idempotent no-op
        }
        catch (Exception ex)
        {
            throw Refused("remove", key, ex);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// File-not-found family: the file or its directory genuinely does
    /// not exist → absence. Any other condition is refusal.
    /// </summary>
    internal static bool IsConfirmedAbsence(Exception ex) => ex is
        FileNotFoundException or DirectoryNotFoundException;

    private static LanvabexStorageUnavailableException Refused(
        string operation, string key, Exception inner)
    {
        return new LanvabexStorageUnavailableException(
            $"Secret storage refused a {operation} of '{key}'.",
            inner);
    }

    private string PathForInternal(string key)
    {
        var safe = Sanitize(key);
        // For example, key "user@host/a" becomes "user_host_a.bin" under the root.
        return Path.Combine(_rootDir, safe + ".bin");
    }

    private static string ResolveRoot(string appSlug, string? baseDirectory)
    {
        var dataHome = baseDirectory;
        // The public constructor passes null here, and whitespace-only values count as unset, as
        // does an empty XDG_DATA_HOME below.
        if (string.IsNullOrWhiteSpace(dataHome))
        {
            dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        }

        if (string.IsNullOrWhiteSpace(dataHome))
        {
            dataHome = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local",
                "share");
        }

        return Path.Combine(dataHome, "Lanvabex", appSlug, "secrets");
    }

    private static string Sanitize(string key) =>
        new(key.Select(c =>
            char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.'
                ? c
                : '_').ToArray());

    private static void CreateDirectoryWithMode(string dir)
    {
        var di = Directory.CreateDirectory(dir);
        // Linux/macOS POSIX mode: best-effort hardening only.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ||
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            try
            {
                // This also re-applies 0700 to a directory that already existed with wider
                // permissions.
                di.UnixFileMode = DirMode0700;
            }
            catch
            {
                // Best-effort.
            }
        }
    }

    private static void TryRestrictFileMode(string path)
    {
        // Linux/macOS POSIX restriction: best-effort hardening only.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux) &&
            !RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(path, FileMode0600);
        }
        catch
        {
            // Best-effort.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Undoing a failed write — best-effort.
        }
    }
}
