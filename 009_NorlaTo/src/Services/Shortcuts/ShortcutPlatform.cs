namespace NorlaTo.Services.Shortcuts;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Pure decisions used to bind system keyboard shortcuts: which desktop family the session
/// reports, whether that session is X11 or Wayland, what command a keyboard shortcut must run,
/// how to quote that command so a path containing spaces survives being handed to a shell, and
/// whether a registered command actually runs one of our actions rather than merely containing
/// the words somewhere.
///
/// <para>
/// Kept free of GTK and of the desktop's defaults so every branch is unit-testable without either
/// a display or a shortcut daemon.
/// </para>
/// </summary>
internal static class ShortcutPlatform {
    #region Session

    /// <summary>
    /// Decides which display session this process inherited.
    ///
    /// <para>
    /// <c>XDG_SESSION_TYPE</c> is the authority when the desktop sets it. On XWayland both
    /// <c>WAYLAND_DISPLAY</c> and <c>DISPLAY</c> are present, so those are only consulted when the
    /// session type is missing.
    /// </para>
    /// </summary>
    public static DisplaySession DetectSession(Func<string, string?> env) {
        // Trimmed so that stray whitespace in the variable does not push detection onto the
        // display fallbacks.
        string? type = env("XDG_SESSION_TYPE")?.Trim();

        if (string.Equals(type, "x11", StringComparison.OrdinalIgnoreCase)) {
            return DisplaySession.X11;
        }

        if (string.Equals(type, "wayland", StringComparison.OrdinalIgnoreCase)) {
            return DisplaySession.Wayland;
        }

        // Reached only when XDG_SESSION_TYPE is absent or names something else, such as "tty".
        // WAYLAND_DISPLAY goes first because XWayland also sets DISPLAY.
        if (!string.IsNullOrWhiteSpace(env("WAYLAND_DISPLAY"))) {
            return DisplaySession.Wayland;
        }

        if (!string.IsNullOrWhiteSpace(env("DISPLAY"))) {
            return DisplaySession.X11;
        }

        // With neither a session type nor a display variable, nothing here can tell X11 from
        // Wayland.
        return DisplaySession.Unknown;
    }

    #endregion

    #region Family

    /// <summary>
    /// Maps the session's desktop onto a binding mechanism.
    /// Cinnamon is checked before GNOME because Cinnamon marks itself as GNOME for compatibility.
    /// </summary>
    public static DesktopShortcutFamily DetectFamily(Func<string, string?> env) {
        // An unset variable becomes empty, so the split yields no desktops and the result is None.
        string raw = env("XDG_CURRENT_DESKTOP") ?? string.Empty;

        // XDG_CURRENT_DESKTOP is a colon-separated list (for example "ubuntu:GNOME"), so the
        // desktops have to be split out rather than compared wholesale.
        string[] desktops = raw.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // This must stay ahead of the GNOME test, since a list such as "X-Cinnamon:GNOME" would
        // otherwise be classed as GNOME.
        if (desktops.Any(desktop => desktop.Equals("X-Cinnamon", StringComparison.OrdinalIgnoreCase) ||
            desktop.Equals("Cinnamon", StringComparison.OrdinalIgnoreCase))) {
            return DesktopShortcutFamily.Cinnamon;
        }

        if (desktops.Any(desktop => desktop.Equals("GNOME", StringComparison.OrdinalIgnoreCase))) {
            return DesktopShortcutFamily.Gnome;
        }

        return DesktopShortcutFamily.None;
    }

    #endregion

    #region Commands

    /// <summary>The words of the text-getter invocation; <see cref="TextCaptureCommand(string?, string?, string?, Func{string, bool})"/> builds a command from them.</summary>
    internal const string TextCaptureArguments = "--capture text";

    /// <summary>
    /// The command a keyboard shortcut should run to start the text getter, or null when the
    /// running binary cannot be identified as an application NorlaTo can launch.
    /// No installed launcher is considered.
    /// </summary>
    public static string? TextCaptureCommand(string? appImage, string? processPath, Func<string, bool> fileExists) {
        // A null launcher skips the first candidate, so only the AppImage and the process path are
        // tried.
        return TextCaptureCommand(debLauncher: null, appImage, processPath, fileExists);
    }

    /// <summary>
    /// The command to bind to a shortcut, running the action <paramref name="arguments"/>
    /// describes, in this order: the installed launcher, then the AppImage, then the process path
    /// of the running build. When none of them can be used, falls back to the bare
    /// <c>norlato</c> command name.
    /// </summary>
    public static string? BindCommand(string arguments, string? debLauncher,
        string? appImage, string? processPath, Func<string, bool> fileExists) {

        // The fallback relies on the bare name being resolved through the shortcut daemon's own
        // PATH. Its arguments are appended unquoted, the same way AppCommand does.
        return AppCommand(arguments, debLauncher, appImage, processPath, fileExists)
            ?? "norlato " + arguments;
    }

    /// <summary>
    /// Convenience overload for binding call sites: resolves the running installation from the
    /// environment and the on-disk filesystem, then defers to the testable seam.
    /// </summary>
    public static string? BindCommand(string arguments) {
        string? appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        // APPIMAGE is read once and passed both to DebLauncher.Resolve and as the AppImage
        // candidate, so both see the same value.
        return BindCommand(arguments, DebLauncher.Resolve(appImage), appImage, Environment.ProcessPath, File.Exists);
    }

    /// <summary>
    /// The command a keyboard shortcut should run to start the text getter, given its resolved
    /// parts. The first part that is both a real launcher and still installed wins; <c>.NET</c>
    /// itself is never returned. Null when no valid candidate exists, so callers supply their own
    /// fallback.
    /// </summary>
    public static string? TextCaptureCommand(string? debLauncher, string? appImage, string? processPath,
        Func<string, bool> fileExists) {
        return AppCommand(TextCaptureArguments, debLauncher, appImage, processPath, fileExists);
    }

    /// <summary>
    /// The command that runs an action's invocation, resolved the same way: the installed launcher
    /// first, then the AppImage, then the running binary.
    /// </summary>
    public static string? ActionCommand(ShortcutAction action, string? debLauncher,
        string? appImage, string? processPath, Func<string, bool> fileExists) {

        return AppCommand(action.Arguments, debLauncher, appImage,
            processPath, fileExists);
    }

    /// <summary>
    /// Shared resolution: the first part that is both a real launcher and still installed wins;
    /// <c>.NET</c> itself is never returned. Null when nothing valid exists.
    /// </summary>
    private static string? AppCommand(string arguments, string? debLauncher, string? appImage,
        string? processPath, Func<string, bool> fileExists) {

        // The first part that is both a real launcher and still installed wins. A shortcut system
        // executes this string directly, so binding something that cannot run would fail silently
        // at the keyboard.
        string? executable = null;

        // The launcher and the AppImage must exist on disk to be chosen, while the process path is
        // taken without a file check. A missing launcher therefore falls through to the next
        // candidate.
        if (!string.IsNullOrWhiteSpace(debLauncher) && fileExists(debLauncher)) {
            executable = debLauncher;
        } else if (!string.IsNullOrWhiteSpace(appImage) && fileExists(appImage)) {
            executable = appImage;
        } else if (!string.IsNullOrWhiteSpace(processPath)) {
            executable = processPath;
        }

        // A relative process path would be resolved against the shortcut daemon's own working
        // directory rather than ours, binding a command that runs a different program — or none.
        // Refuse it, as well as the missing case above.
        if (executable == null || !Path.IsPathRooted(executable)) {
            return null;
        }

        // A .NET host shortcut would start dotnet instead of this application, so it is not a
        // launcher we can hand to the shortcut system either.
        if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) {
            return null;
        }

        // Only the executable is quoted. The arguments are appended as written, which relies on
        // action arguments being plain words such as "--record fullscreen".
        return $"{ShortcutPlatform.QuoteArgument(executable)} {arguments}";
    }

    /// <summary>
    /// Quotes one argument of the registered shortcut command for a POSIX shell when it needs it.
    /// An argument made only of shell-safe characters is left untouched; anything else, such as a
    /// path containing a space, is wrapped in single quotes so it stays one word.
    /// </summary>
    public static string QuoteArgument(string argument) {
        // Shell-safe characters are left as-is, everything else is single-quoted with an embedded
        // quote closed and reopened around an escaped one.
        if (argument.Length > 0 && argument.All(IsPlainArgumentChar)) {
            // An empty argument never takes this branch; it becomes '' so it still counts as one
            // word.
            return argument;
        }

        // For example, /opt/My App's/app becomes '/opt/My App'\''s/app'.
        return "'" + argument.Replace("'", @"'\''") + "'";
    }

    /// <summary>Characters that cannot change meaning when passed unquoted to a POSIX shell.</summary>
    private static bool IsPlainArgumentChar(char c) {
        // Only ASCII letters and digits count as plain, so any non-ASCII character makes the
        // argument quoted.
        return char.IsAsciiLetterOrDigit(c) ||
            c is '-' or '_' or '.' or '/' or ':' or '=' or '+' or ',' or '@' or '%';
    }

    /// <summary>
    /// Splits a registered shortcut command into the words the shortcut system would execute, by
    /// shell word rules (single and double quotes, backslash escapes, and a <c>#</c> comment).
    /// Null means the value cannot be parsed because a quote is left unterminated.
    /// </summary>
    public static IReadOnlyList<string>? SplitCommandLine(string? commandLine) {
        List<string> words = [];

        if (string.IsNullOrEmpty(commandLine)) {
            // Null and empty both give an empty list rather than null. Null is reserved for an
            // unterminated quote.
            return words;
        }

        var current = new System.Text.StringBuilder();
        bool started = false;
        int index = 0;

        while (index < commandLine.Length) {
            char c = commandLine[index];

            if (c is '\t' or '\n' or ' ') {
                if (started) {
                    words.Add(current.ToString());
                    current.Clear();
                    started = false;
                }

                index++;
                continue;
            }

            // A # in the middle of a word, as in a#b, stays literal. Only one that starts a word
            // begins a comment.
            if (c == '#' && !started) {
                break; // unquoted # at the start of a word begins a comment
            }

            // Set before the quote handling, so an empty pair of quotes such as '' still produces
            // an empty word.
            started = true;

            if (c == '\'') {
                // Inside single quotes nothing is an escape, so the text is copied up to the next
                // single quote.
                int close = commandLine.IndexOf('\'', index + 1);
                if (close < 0) {
                    return null; // unterminated quote
                }

                current.Append(commandLine, index + 1, close - index - 1);
                index = close + 1;
                continue;
            }

            if (c == '"') {
                index++;
                bool closed = false;

                while (index < commandLine.Length) {
                    char inner = commandLine[index];

                    if (inner == '"') {
                        closed = true;
                        index++;
                        break;
                    }

                    // Inside double quotes a backslash escapes only ", \, $, ` and newline. Before
                    // any other character, such as \n written as two letters, the backslash is
                    // kept literally.
                    if (inner == '\\' && index + 1 < commandLine.Length &&
                        commandLine[index + 1] is '"' or '\\' or '$' or '`' or '\n') {

                        // A backslash before a newline is a line continuation: both characters
                        // vanish.
                        if (commandLine[index + 1] != '\n') {
                            current.Append(commandLine[index + 1]);
                        }

                        index += 2;
                        continue;
                    }

                    current.Append(inner);
                    index++;
                }

                if (!closed) {
                    return null; // unterminated quote
                }

                continue;
            }

            if (c == '\\') {
                if (index + 1 < commandLine.Length) {
                    if (commandLine[index + 1] != '\n') {
                        current.Append(commandLine[index + 1]);
                    }

                    index += 2;
                    continue;
                }

                // A trailing lone backslash is dropped.
                index++;
                continue;
            }

            // Any other character is part of the current word.
            current.Append(c);
            index++;
        }

        // Closes the last word when the input ends without trailing whitespace.
        if (started) {
            words.Add(current.ToString());
        }

        return words;
    }

    /// <summary>
    /// The program a registered shortcut command runs when that command starts the text getter,
    /// or null when it does not.
    /// </summary>
    public static string? TextCaptureProgram(string commandLine, bool requireOurName = true) {
        return ActionProgram(commandLine, ShortcutAction.CopyText, requireOurName);
    }

    /// <summary>
    /// The program a registered shortcut command runs, when that command carries the given action —
    /// and null when it does not, or cannot be read.
    ///
    /// <para>
    /// The command is split into words the way a shell would, so a command written as separate
    /// words is recognised the same as one written as a single string. The arguments after the
    /// program must carry the exact action (see <see cref="ShortcutAction.MatchesArguments"/>).
    /// With <paramref name="requireOurName"/> set, the program's file name must also contain
    /// <c>norlato</c>.
    /// </para>
    /// </summary>
    public static string? ActionProgram(string commandLine, ShortcutAction action, bool requireOurName = true) {
        IReadOnlyList<string>? words = SplitCommandLine(commandLine);

        // At least the program and one argument are needed; a bare program cannot carry any
        // action.
        if (words == null || words.Count < 2) {
            return null;
        }

        // Only the file name is checked, so a directory named norlato does not make an
        // unrelated program match.
        if (requireOurName && !Path.GetFileName(words[0]).Contains("norlato", StringComparison.OrdinalIgnoreCase)) {
            return null;
        }

        // The words after the program are its arguments.
        if (!action.MatchesArguments(words, start: 1)) {
            return null;
        }

        return words[0];
    }

    /// <summary>
    /// Whether a command can resolve its program without running it: a path (containing a slash)
    /// that exists, or a name found in one of the directories on the given <c>PATH</c>.
    /// </summary>
    public static bool ProgramResolves(string program, string? pathVariable, Func<string, bool> fileExists) {
        // Any slash, relative or absolute, is treated as a path and checked as written, without a
        // PATH search.
        if (program.Contains('/')) {
            return fileExists(program);
        }

        // A null PATH searches nothing and returns false. Empty entries are dropped rather than
        // treated as the current directory.
        foreach (string directory in (pathVariable ?? string.Empty).Split(':', StringSplitOptions.RemoveEmptyEntries)) {
            if (fileExists(Path.Combine(directory, program))) {
                return true;
            }
        }

        return false;
    }
    #endregion
}
