namespace Markdly.Services;

/// <summary>Gives the app's windows their icon from the artwork embedded in the assembly.</summary>
static class WindowIcon
{
    internal const string IconName = "dev.lanvabex.markdly";
    const string ResourceName = "Markdly.Assets.markdly-icon-256.png";

    /// <summary>Adds the icon folder to the display's icon theme and sets the default window icon. Best effort: never throws.</summary>
    public static void Apply(Gdk.Display display, string? cacheHome = null)
    {
        try
        {
            var artwork = Artwork();
            // A missing resource skips the search path, but the default icon name is still set so
            // a themed icon by that name can be used.
            var folder = artwork is null ? null : EnsureIconFolder(cacheHome ?? CacheHome(), artwork);
            if (folder is not null)
            {
                global::Gtk.IconTheme.GetForDisplay(display).AddSearchPath(folder);
            }

            global::Gtk.Window.SetDefaultIconName(IconName);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Writes the artwork into a hicolor icon folder under the cache, unless it is already there unchanged; returns the folder, or null when it cannot be written.</summary>
    internal static string? EnsureIconFolder(string cacheHome, byte[] artwork)
    {
        try
        {
            var root = Path.Combine(cacheHome, "markdly", "icons");
            var apps = Path.Combine(root, "hicolor", "256x256", "apps");
            var icon = Path.Combine(apps, IconName + ".png");
            // Skipping an identical file avoids rewriting the cache on every launch.
            if (File.Exists(icon) && File.ReadAllBytes(icon).AsSpan().SequenceEqual(artwork))
            {
                return root;
            }

            Directory.CreateDirectory(apps);
            // Writing to a unique temporary and then moving it over the icon means a reader never
            // sees a half-written file, and concurrent launches do not clobber each other's
            // writes.
            var temporary = Path.Combine(apps, $".{IconName}-{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllBytes(temporary, artwork);
                File.Move(temporary, icon, true);
            }
            finally
            {
                // After a successful move the temporary is gone; this only cleans up after a
                // failed write or move.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }

            return root;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The embedded icon artwork, or null when the resource is missing.</summary>
    internal static byte[]? Artwork()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            return null;
        }

        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    static string CacheHome()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        // A relative XDG_CACHE_HOME is ignored, as the XDG spec requires absolute paths.
        return string.IsNullOrWhiteSpace(xdg) || !Path.IsPathRooted(xdg)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache")
            : xdg;
    }
}
