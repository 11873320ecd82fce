namespace TaldaTo;

/// <summary>The library's own secret store for an app that brings none.</summary>
public static class LanvabexStorageFactory
{
    /// <summary>One file per key under <c>$XDG_DATA_HOME/Lanvabex/&lt;product&gt;/secrets</c> (else
    /// <c>~/.local/share</c>), the folder 0700 and each file 0600.</summary>
    public static ILanvabexStorage CreateDefault(string productName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productName);
        // An empty XDG_DATA_HOME counts as unset, so the path falls back to ~/.local/share instead
        // of a path relative to the working directory.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
            ? xdg
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        return new FileStorage(Path.Combine(data, "Lanvabex", productName, "secrets"));
    }

    private sealed class FileStorage(string root) : ILanvabexStorage, ILanvabexStoreIdentity
    {
        /// <summary>
        /// The identity is the folder path, so two stores made for the same product name report the
        /// same identity.
        /// </summary>
        public string StoreIdentity => root;

        public async Task SetSecretAsync(string key, byte[] value, CancellationToken ct = default)
        {
            try
            {
                // The folder is created and narrowed to 0700 on every write, so a folder that was
                // removed or loosened in between is put back before a secret lands in it.
                Directory.CreateDirectory(root);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                // The bytes go to a side file that is then moved over the real one, so a reader
                // sees either the old value or the whole new one. The mode is set before the move,
                // so the final name never carries the default mode.
                var temp = PathFor(key) + ".tmp";
                await File.WriteAllBytesAsync(temp, value, ct).ConfigureAwait(false);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.Move(temp, PathFor(key), overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new LanvabexStorageUnavailableException($"Could not write {key}.", e);
            }
        }

        public async Task<byte[]?> GetSecretAsync(string key, CancellationToken ct = default)
        {
            try
            {
                // A key that was never written reads as null rather than as an error.
                return File.Exists(PathFor(key)) ? await File.ReadAllBytesAsync(PathFor(key), ct).ConfigureAwait(false) : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new LanvabexStorageUnavailableException($"Could not read {key}.", e);
            }
        }

        public Task RemoveSecretAsync(string key, CancellationToken ct = default)
        {
            try
            {
                // Removing a key that is not there succeeds quietly.
                if (File.Exists(PathFor(key)))
                    File.Delete(PathFor(key));
                return Task.CompletedTask;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new LanvabexStorageUnavailableException($"Could not remove {key}.", e);
            }
        }

        /// <summary>Keys map to file names with anything but letters, digits, '.', '-' and '_' replaced.</summary>
        private string PathFor(string key)
            => Path.Combine(root, new string(key.Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_').ToArray()));
    }
}
