using System.Diagnostics.CodeAnalysis;
using System.Text;
using SkiaSharp;

namespace NorlaTo.Services;

/// <summary>
/// "Open with" for NorlaTo: the desktop entry, the image types it lists, and whether a file can be opened.
/// </summary>
[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "KDE and GNOME each have their own quirks; a settings action left inert beats one that throws.")]
internal static class OpenWith
{
    /// <summary>The file name of the desktop entry.</summary>
    public const string DesktopFileName = "dev.lanvabex.norlato.desktop";

    /// <summary>The line <see cref="DesktopEntry"/> writes into what it owns, so <see cref="PlanUserEntry"/> tells ours from a user's own.</summary>
    public const string GeneratedMarker = "X-NorlaTo-Generated=true";

    /// <summary>The AVIF type, listed only when asked for.</summary>
    public const string AvifMimeType = "image/avif";

    /// <summary>The title of the notification shown when an image can't be opened.</summary>
    public const string CantOpenTitle = "Couldn't open the image";

    /// <summary>The still types the app registers as an editor for.</summary>
    public static readonly IReadOnlyList<string> MimeTypes =
    [
        "image/png",
        "image/jpeg",
        "image/webp",
        "image/gif",
        "image/bmp"
    ];

    /// <summary>The still types plus AVIF when <paramref name="avif"/> is on; AVIF last, so it never reads as the default type.</summary>
    public static IReadOnlyList<string> MimeTypesFor(bool avif) =>
        avif ? [.. MimeTypes, AvifMimeType] : MimeTypes;

    /// <summary>
    /// The file arguments from a launch's argument list, in order. A capture's or a <c>--record</c>'s argument and its value,
    /// a flag, a blank one, a <c>file://</c> URI that is not a local file, a relative path and anything that does not exist
    /// is skipped; the rest are deduplicated.
    /// </summary>
    public static IReadOnlyList<string> FilesToOpen(IReadOnlyList<string> args, Func<string, bool> fileExists)
    {
        var files = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            if (string.IsNullOrWhiteSpace(arg)) continue;
            if (arg is "--capture" or "--record")
            {
                // Only a value that is not itself a flag is taken as the option's argument, so
                // "--capture --record" drops neither option's handling and a bare "--capture" at
                // the end is fine.
                if (i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) i++;
                continue;
            }
            if (arg.StartsWith("--", StringComparison.Ordinal)) continue;

            var path = arg;
            if (arg.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // A URI that does not parse, or names a host rather than a local file, is skipped;
                // for a local one its percent-escapes are undone in LocalPath.
                if (!Uri.TryCreate(arg, UriKind.Absolute, out var uri) || !uri.IsFile) continue;
                path = uri.LocalPath;
            }
            if (Path.IsPathRooted(path) && fileExists(path) && !files.Contains(path, StringComparer.Ordinal))
                files.Add(path);
        }
        return files;
    }

    /// <summary>
    /// An argument for a desktop entry's <c>Exec=</c> line, which is not a shell: it is split into arguments by spaces and quotes
    /// and unescaped, and <c>%</c> is expanded from the entry's own keys. The result covers all three.
    /// </summary>
    public static string QuoteExecArg(string arg)
    {
        var b = new StringBuilder(arg.Length + 2);
        foreach (var c in arg)
        {
            // First pass: the quoting rules inside a double-quoted Exec argument, where these four
            // characters need a backslash.
            if (c is '"' or '\\' or '`' or '$') b.Append('\\');
            b.Append(c);
        }
        // Second pass: the whole line is a string value, so every backslash, including those just
        // added, is doubled, and % becomes %% so no field code is expanded. Example: a"b becomes
        // "a\\"b".
        return ("\"" + b + "\"")
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "%%", StringComparison.Ordinal);
    }

    /// <summary>
    /// A value for one of a desktop entry's plain string keys: backslashes and control characters escaped, no quoting.
    /// </summary>
    public static string DesktopStringValue(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal)
            .Replace("\r", "\\r", StringComparison.Ordinal);

    /// <summary>The text of the app's desktop entry.</summary>
    public static string DesktopEntry(string exec, string? tryExec, string icon, bool generated,
        IReadOnlyList<string>? mimeTypes = null)
    {
        var sb = new StringBuilder();
        sb.Append("[Desktop Entry]\n");
        sb.Append("Type=Application\n");
        sb.Append("Name=NorlaTo\n");
        sb.Append("GenericName=Screenshot & Screen Recorder\n");
        sb.Append("Comment=Capture, record, and markup screenshots\n");
        // %F, not %U: every selected file is handed over at once, as a local path.
        sb.Append("Exec=").Append(QuoteExecArg(exec)).Append(" %F\n");
        if (!string.IsNullOrEmpty(tryExec))
            sb.Append("TryExec=").Append(DesktopStringValue(tryExec)).Append('\n');
        sb.Append("Icon=").Append(icon).Append('\n');
        sb.Append("Terminal=false\n");
        sb.Append("Categories=Utility;Graphics;\n");
        sb.Append("Keywords=screenshot;screen capture;screen recording;annotate;markup;\n");
        // Each type ends with a semicolon, including the last, as the list format asks; an empty
        // list still writes "MimeType=;".
        sb.Append("MimeType=").Append(string.Join(";", mimeTypes ?? MimeTypes)).Append(";\n");
        sb.Append("StartupNotify=true\n");
        sb.Append("StartupWMClass=NorlaTo\n");
        // Without this line a later run would treat the file as the user's and never update it.
        if (generated) sb.Append(GeneratedMarker).Append('\n');
        return sb.ToString();
    }

    /// <summary>The body of the notification shown when an image can't be opened, with the format list as it stands.</summary>
    public static string CantOpenBody(bool avif) =>
        avif
            ? "NorlaTo opens PNG, JPEG, WebP, GIF, BMP and AVIF images."
            : "NorlaTo opens PNG, JPEG, WebP, GIF and BMP images.";

    /// <summary>A file NorlaTo can actually decode.</summary>
    public static bool EditorCanOpen(string path)
    {
        // The decoded image is only checked for, then disposed; a file that exists but fails to
        // decode counts as not openable.
        using var source = ImageDecode.Decode(path);
        return source is not null;
    }

    /// <summary>
    /// Whether the user's desktop entry should be written: only where there is none or one we generated, only for a
    /// real program, and only when it differs from what is wanted.
    /// </summary>
    public static UserEntryAction PlanUserEntry(string program, string? existing, string wanted)
    {
        // A file the user wrote themselves is never overwritten, whatever it contains.
        if (existing is not null && !existing.Contains(GeneratedMarker, StringComparison.Ordinal)) return UserEntryAction.None;
        if (string.IsNullOrWhiteSpace(program)) return UserEntryAction.None;
        // Equal text means no write, so repeated starts do not touch the file or its timestamp.
        return existing == wanted ? UserEntryAction.None : UserEntryAction.Write;
    }

    /// <summary>What <see cref="PlanUserEntry"/> decided.</summary>
    public enum UserEntryAction
    {
        None,
        Write
    }
}
