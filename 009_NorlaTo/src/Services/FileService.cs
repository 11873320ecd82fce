using System.Diagnostics;
using NorlaTo.Models;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// Files captures into the save folder under their final names, queues them for cloud sync,
/// and opens files, folders and links with the desktop's default handler.
/// </summary>
public sealed class FileService
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg"];
    private readonly AppSettings _settings;

    public FileService(AppSettings settings) => _settings = settings;

    /// <summary>Set once account services exist; a saved capture is queued through its outbox.</summary>
    public SyncService? SyncService { get; set; }

    /// <summary>Raised with the final path after a capture lands in the save folder.</summary>
    public event Action<string>? CaptureSaved;

    /// <summary>
    /// Moves the engine's temporary image into the save folder. The name is the one asked for
    /// (cleaned of path characters), else "Screenshot yyyy-MM-dd at HH.mm.ss"; a taken name gets
    /// " (2)", " (3)"... Returns the saved path, or null when the file could not be filed.
    /// </summary>
    public async Task<string?> SaveCaptureAsync(string tempPath, string? askedName, string mode)
    {
        try
        {
            var folder = StoragePath.NormalizeUserSaveDirectoryOrDefault(_settings.SavePath);
            Directory.CreateDirectory(folder);
            var ext = Path.GetExtension(tempPath).ToLowerInvariant() is ".jpg" or ".jpeg" ? ".jpg" : ".png";
            var baseName = CleanName(askedName) ?? $"Screenshot {DateTime.Now:yyyy-MM-dd 'at' HH.mm.ss}";
            var target = UniquePath(folder, baseName, ext);
            await Task.Run(() =>
            {
                try { File.Move(tempPath, target); }
                catch (IOException)
                {
                    // Across file systems (tmpfs /tmp): copy, then drop the temp file.
                    File.Copy(tempPath, target);
                    File.Delete(tempPath);
                }
            }).ConfigureAwait(false);

            QueueForSync(target, ext == ".png" ? "png" : "jpeg", mode);
            CaptureSaved?.Invoke(target);
            return target;
        }
        catch (Exception ex)
        {
            Log.Warn($"Saving the capture failed: {ex.Message}", "capture");
            return null;
        }
    }

    /// <summary>The newest image in the save folder, or null when there is none.</summary>
    public string? MostRecentScreenshot()
    {
        try
        {
            var dir = new DirectoryInfo(_settings.SavePath);
            if (!dir.Exists) return null;
            return dir.EnumerateFiles()
                .Where(f => ImageExtensions.Contains(f.Extension.ToLowerInvariant()))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Opens a file, a folder or a URL with xdg-open; never throws.</summary>
    public static void OpenInDefaultApp(string target)
    {
        try
        {
            var psi = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            psi.ArgumentList.Add(target);
            using var _ = Process.Start(psi);
        }
        catch (Exception ex)
        {
            Log.Warn($"Opening with the default app failed: {ex.GetType().Name}", "app");
        }
    }

    /// <summary>Puts the image file on the clipboard as a texture, on the GTK thread.</summary>
    public static Task CopyImageToClipboard(string path) =>
        TalviDex.UiDispatcher.InvokeAsync(() =>
        {
            try
            {
                var texture = Gdk.Texture.NewFromFilename(path);
                Gdk.Display.GetDefault()?.GetClipboard().SetTexture(texture);
            }
            catch (Exception ex)
            {
                Log.Warn($"Copying the image failed: {ex.GetType().Name}", "app");
            }
        });

    /// <summary>
    /// Queues a file in the save folder for upload, when sync can run for the signed-in account: through
    /// <paramref name="sync"/> when a window was handed the app's sync service, else through <see cref="SyncService"/>.
    /// </summary>
    public void QueueForSync(string path, string format, string mode, SyncService? sync = null)
    {
        sync ??= SyncService;
        if (sync?.Outbox is not { } outbox || !sync.CanUploadNow || sync.CurrentAccountId is not { } account) return;
        var (width, height) = SyncService.ImageSize(File.ReadAllBytes(path));
        outbox.Enqueue(new SyncOutboxRecord
        {
            CaptureId = Guid.NewGuid().ToString("N"),
            FilePath = path,
            FileName = Path.GetFileName(path),
            Format = format,
            Width = width,
            Height = height,
            CaptureMode = mode,
            DeviceId = _settings.DeviceId,
            CapturedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            AccountId = account,
        });
    }

    private static string? CleanName(string? asked)
    {
        if (string.IsNullOrWhiteSpace(asked)) return null;
        var name = Path.GetFileName(asked.Trim());
        foreach (var ext in ImageExtensions)
            if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) name = name[..^ext.Length];
        name = new string(name.Select(c => c == '/' || c == '\0' ? '-' : c).ToArray()).Trim().Trim('.');
        return name.Length == 0 ? null : name;
    }

    private static string UniquePath(string folder, string baseName, string ext)
    {
        var path = Path.Combine(folder, baseName + ext);
        for (var n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{baseName} ({n}){ext}");
        return path;
    }
}
