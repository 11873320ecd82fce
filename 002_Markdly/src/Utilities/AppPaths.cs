/*
 * Builds the app's absolute file and folder paths once, when the class is first used, from the
 * roaming and local application-data folders. Each root goes through NormalizeRoot, which rejects
 * a blank folder and makes the path absolute. Every child path is built by ResolvePathUnderRoot,
 * which refuses any result that leaves its root. Roaming holds settings, account, receipt, snippet
 * and similar files, while local holds recovery data, the session file and logs. Static
 * initializers run in text order, so the root fields sit above the properties that read them.
 */
using System;
using System.IO;
using System.Linq;
using static System.Environment;

namespace Markdly.Utilities;

internal static class AppPaths
{
    /// <summary>
    /// The second argument is never read. The folder comes only from the OS, and DoNotVerify
    /// returns the path even when the folder does not exist yet.
    /// </summary>
    private static string SystemRoot(SpecialFolder folder, string e2eName) =>
        Environment.GetFolderPath(folder, SpecialFolderOption.DoNotVerify);

    private static readonly string AppDataRoot =
        NormalizeRoot(SystemRoot(SpecialFolder.ApplicationData, "Roaming"), nameof(SpecialFolder.ApplicationData));
    public static string AppDataDirectory { get; } =
        ResolvePathUnderRoot(AppDataRoot, "Markdly");

    private static readonly string LocalAppDataRoot =
        NormalizeRoot(SystemRoot(SpecialFolder.LocalApplicationData, "Local"), nameof(SpecialFolder.LocalApplicationData));
    public static string RecoveryDirectory { get; } = ResolvePathUnderRoot(
        ResolvePathUnderRoot(LocalAppDataRoot, "Markdly"),
        "Recovery");
    public static string SettingsFile { get; } = ResolvePathUnderRoot(AppDataDirectory, Constants.SettingsFileName);
    public static string AccountSessionFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "account-session.dat");
    public static string ProReceiptFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "pro-receipt.json");
    public static string McpFlagsFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "mcp-flags.json");
    public static string McpDocumentFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "mcp-document.json");
    public static string SnippetsFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "snippets.json");
    public static string CustomCssFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "custom.css");
    public static string CloudIndexFile { get; } = ResolvePathUnderRoot(AppDataDirectory, "cloud-index.json");
    public static string SessionFile { get; } = ResolvePathUnderRoot(
        ResolvePathUnderRoot(LocalAppDataRoot, "Markdly"),
        "session.json");
    public static string LogsDirectory { get; } = ResolvePathUnderRoot(
        ResolvePathUnderRoot(LocalAppDataRoot, "Markdly"),
        "logs");

    public static string ResolvePathUnderRoot(string root, params string[] segments)
    {
        var validatedRoot = NormalizeRoot(root, nameof(root));
        // The segments are joined onto the root and collapsed by GetFullPath, so a segment such as
        // ".." is resolved before the containment check below.
        var full = Path.GetFullPath(Path.Combine(new[] { validatedRoot }
            .Concat(segments)
            .ToArray()));
        // Appending a trailing separator stops a sibling such as C:\Data\MarkdlyX from passing a
        // prefix test against C:\Data\Markdly.
        var normalizedRoot = validatedRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? validatedRoot
            : validatedRoot + Path.DirectorySeparatorChar;

        // The root itself is allowed. Any other path must lie beneath the root, and the comparison
        // ignores case.
        if (full != validatedRoot &&
            !full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Refusing to access a path outside the Markdly app data directory.");
        }

        return full;
    }

    private static string NormalizeRoot(string path, string name)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException($"Markdly requires a valid {name} path.");
        }

        return Path.GetFullPath(path);
    }
}
