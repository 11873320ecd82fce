using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using TaldaTo.Diagnostics;
using NorlaTo.Utilities;
using Gdk = global::Gdk;
using Gio = global::Gio;
using GLib = global::GLib;
using Gtk = global::Gtk;
using Regex = System.Text.RegularExpressions.Regex;
using NorlaTo;

namespace NorlaTo.Services;

/// <summary>
/// Clues about a crash the .NET crash report never sees: the fatal messages printed to stderr before the process died
/// (kept inside the state dir), the kernel journal line naming the thread and library, and the "GSK_RENDERER=cairo for
/// the rest of this version" fallback for a death inside the GPU editor.
/// </summary>
internal static class NativeCrashClues
{
    public const string StderrFileName = "stderr.log";
    public const string RendererFallbackFileName = "renderer-fallback";

    // Longer clues are cut and end in "…".
    private const int ClueLength = 90;

    // GLib's own errors and criticals from this process: "(norlato:1234): Gtk-CRITICAL **: …".
    private static readonly Regex OurGlibFatal = new(@"^\(norlato:\d+\): [\w-]+-(?:ERROR|CRITICAL) \*\*", RegexOptions.CultureInvariant);

    // The runtime's own last words; up to eight managed stack frames after such a line are kept too.
    private static readonly Regex RuntimeFatal = new(@"^(?:Fatal error\.|Unhandled exception\.|Process terminated\.)", RegexOptions.CultureInvariant);

    // One frame of a managed stack trace.
    private static readonly Regex StackFrame = new(@"^\s+at [\w.`<>|$,\[\]]+\(", RegexOptions.CultureInvariant);

    // Quoted values can carry personal text; straight and typographic quote pairs alike are replaced.
    private static readonly Regex Quoted = new("\"[^\"]*\"|'[^']*'|“[^”]*”|‘[^’]*’", RegexOptions.CultureInvariant);

    // A line that still names a path or a file is dropped.
    private static readonly Regex StillPersonal = new(@"file:|<path>|(?:^|[\s(=:])~?/\S|\\|\b[\w-]+\.(?:png|jpe?g|webp|gif|bmp|avif|heic|heif|tiff?|svg|ico|pdf|txt|md|docx?|xlsx?|pptx?|csv|json|xml|html?|mp4|mkv|webm|mov|mp3|wav|zip|tar|gz|log|desktop|AppImage)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // A line that still carries a keyed secret is dropped.
    private static readonly Regex KeyedSecret = new(@"(?i)\b(?:bearer|authorization|token|cookie|secret|password|apikey|api_key)\b\s*[:=]", RegexOptions.CultureInvariant);

    // kernel: "traps: NorlaTo[41789] general protection ip:… in libpulse.so.0.0.29[…]"; the thread name is
    // trimmed to 15 bytes, so not always our exact name.
    private static readonly Regex KernelLine = new(@"(?:traps:\s+)?(?<comm>[^\[\]]{1,16})\[(?<tid>\d+)\]:?\s+(?<what>segfault at \S+|trap [a-z ]+?(?= ip)|general protection fault)", RegexOptions.CultureInvariant);
    private static readonly Regex KernelLib = new(@"\sin\s+(?<lib>[^\s\[]+)\[", RegexOptions.CultureInvariant);

    // Cuts a stack frame's source path, scrubs the line and replaces quoted values with <…>; a line that still names a
    // path, a file or a secret is dropped (null).
    internal static string? Sanitize(string line)
    {
        var trimmed = line.TrimEnd();

        // "… at NorlaTo.Markup.LoadingLayer.SetStage(Int32 stage) in /…/NorlaTo/Markup/LoadingLayer.cs:line 266"
        var frame = trimmed.IndexOf(" in /", StringComparison.Ordinal);
        if (frame > 0 && StackFrame.IsMatch(trimmed)) trimmed = trimmed[..frame];

        // Scrubbing runs before the path check, so whatever LogScrubber rewrites no longer counts
        // as a path.
        var clean = LogRedaction.Redact(trimmed);
        clean = Quoted.Replace(clean, "<…>");
        // Null here means the whole line is lost, not just the personal part of it.
        return StillPersonal.IsMatch(clean) || KeyedSecret.IsMatch(clean) ? null : clean;
    }

    // Keeps the lines that came from our process, sanitized: GLib/GTK errors and criticals, .NET's own fatal-runtime
    // writes, and the stack frames that follow one. Only the last `max` are kept.
    internal static List<string> OurFatalLines(IEnumerable<string> lines, int max = 20)
    {
        var kept = new List<string>();
        var inStack = 0;

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                // A blank line ends a stack, so frames after it are no longer tied to the fatal
                // line before it.
                inStack = 0;
                continue;
            }

            bool fatal;

            if (RuntimeFatal.IsMatch(line))
            {
                fatal = true;
                // A fatal runtime line allows the next eight frames; the ninth frame and any later
                // ones are ignored.
                inStack = 8;
            }
            else if (inStack > 0 && StackFrame.IsMatch(line))
            {
                fatal = true;
                inStack--;
            }
            else
            {
                fatal = OurGlibFatal.IsMatch(line);
                // Any other line, even a non-matching one, breaks the run of frames that follows a
                // fatal line.
                inStack = 0;
            }

            var clean = fatal ? Sanitize(line) : null;
            if (clean is not null) kept.Add(clean);
        }

        // For example, 30 kept lines with max 20 return lines 11 through 30; the oldest ones go.
        return kept.Count > max ? kept.GetRange(kept.Count - max, max) : kept;
    }

    // The last fatal line of the previous session's stderr, stack frames skipped: a non-critical one is preferred over
    // a GTK critical.
    internal static string? StderrClue(IEnumerable<string> lines)
    {
        string? managed = null;
        string? gtk = null;

        // int.MaxValue keeps every fatal line so the last non-critical one can still be found.
        foreach (var clean in OurFatalLines(lines, int.MaxValue))
        {
            if (clean.TrimStart().StartsWith("at ", StringComparison.Ordinal)) continue;

            // GLib ERROR lines land in managed and so win over a later CRITICAL line.
            if (clean.Contains("-CRITICAL **", StringComparison.Ordinal)) gtk = clean;
            else managed = clean;
        }

        var chosen = managed ?? gtk;
        return chosen is null ? null : Shorten(chosen.Trim());
    }

    // The last kernel fault record of this process: the main thread's id is the pid, and a thread of ours has a
    // known name and an id shortly after it.
    internal static string? KernelClue(IEnumerable<string> lines, int pid)
    {
        string? clue = null;

        foreach (var line in lines)
        {
            var match = KernelLine.Match(line);
            if (!match.Success || !int.TryParse(match.Groups["tid"].Value, out var tid)) continue;

            var comm = match.Groups["comm"].Value.Trim();

            // The pid itself always matches; other threads must be within 20,000 ids above it and
            // carry one of our thread names.
            if (tid != pid && !(pid > 0 && tid > pid && tid < pid + 20_000 && OurThreadName(comm))) continue;

            // A segfault address is left out so that clues from different runs read alike.
            var kind = match.Groups["what"].Value.StartsWith("segfault", StringComparison.Ordinal)
                ? "segfault" : match.Groups["what"].Value.Trim();
            // The library is searched only after the matched record, so an earlier " in " on the
            // line is skipped.
            var lib = KernelLib.Match(line, match.Index + match.Length);

            // Every match overwrites the clue, so the last fault in the journal wins.
            clue = Shorten($"{kind} in {(lib.Success ? lib.Groups["lib"].Value : "an unknown place")} (thread {comm})");
        }

        return clue;
    }

    private static bool OurThreadName(string comm) =>
        comm.StartsWith("NorlaTo", StringComparison.OrdinalIgnoreCase)
        || comm.StartsWith(".NET", StringComparison.Ordinal)
        || comm is "gmain" or "gdbus" or "dconf worker" or "pool-spawner"
        || comm.StartsWith("pool-", StringComparison.Ordinal)
        || comm.StartsWith("gsk", StringComparison.OrdinalIgnoreCase);

    // The previous session did not end in a managed crash and its last trail line is an editor one other than
    // "editor closed": after the editor's first frame, or anywhere in the editor when a native clue backs it.
    internal static bool DiedInTheEditor(bool managedCrash, IReadOnlyList<string> lastTrailLines, bool nativeClue) =>
        !managedCrash && lastTrailLines.Count > 0 && lastTrailLines[^1] is var last
        && last.IndexOf(' ') is var space
        && (space > 0 ? last[(space + 1)..] : last) is var note
        && note.StartsWith("editor ", StringComparison.Ordinal) && note != "editor closed"
        && (nativeClue || note.StartsWith("editor first frame", StringComparison.Ordinal));

    internal static string ShortRendererName(string? typeName)
    {
        if (string.IsNullOrEmpty(typeName)) return "unknown";

        var name = typeName;
        if (name.StartsWith("Gsk", StringComparison.Ordinal)) name = name[3..];
        if (name.EndsWith("Renderer", StringComparison.Ordinal)) name = name[..^"Renderer".Length];
        return name.Length == 0 ? "unknown" : name.ToLowerInvariant();
    }

    /// <summary>
    /// Cut to 89 characters plus "…", so a shortened clue is exactly 90 characters long.
    /// </summary>
    private static string Shorten(string text) =>
        text.Length > ClueLength ? text[..(ClueLength - 1)] + "…" : text;

    // One line on how the previous session died: the kernel's fault record and the last fatal stderr line, as far as
    // either is found.
    internal static string? ForDeadSession(string stateDirectory, int pid, DateTimeOffset started)
    {
        // Clues are optional: any failure gives null rather than holding up the launch.
        try
        {
            var stderrPath = Path.Combine(stateDirectory, StderrFileName);
            string? managed = null;
            string? native = null;

            if (File.Exists(stderrPath)) managed = StderrClue(TailLines(stderrPath));
            if (pid > 0) native = KernelClue(KernelLog(started), pid);

            // The kernel record goes first because it names the faulting library and thread.
            return (managed, native) switch
            {
                (not null, not null) => $"{native}; stderr: {managed}",
                (not null, null) => $"stderr: {managed}",
                (null, not null) => native,
                _ => null
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    // The last fatal lines of the previous session's stderr.log, read from the file's final 256 KiB. A half line at the
    // start of that window is dropped harmlessly.
    internal static IReadOnlyList<string> StderrTail(string stateDirectory, int count = 20)
    {
        try
        {
            var path = Path.Combine(stateDirectory, StderrFileName);
            return File.Exists(path) ? OurFatalLines(TailLines(path), count) : [];
        }
        catch (Exception)
        {
            return [];
        }
    }

    private static IEnumerable<string> TailLines(string path, int count = 400)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Files under 256 KiB are read whole; a bigger one is read only from its last 256 KiB.
        var take = (int)Math.Min(file.Length, 256 * 1024);
        file.Seek(-take, SeekOrigin.End);

        var buffer = new byte[take];
        // A cut in the middle of a multibyte character turns into a replacement character on the
        // dropped first line.
        file.ReadExactly(buffer);

        return Encoding.UTF8.GetString(buffer).Split('\n').TakeLast(count).ToList();
    }

    // Kernel records from shortly before `since`. The timeout keeps a wedged journalctl from holding up the launch.
    private static IEnumerable<string> KernelLog(DateTimeOffset since)
    {
        try
        {
            var start = new ProcessStartInfo("journalctl")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };

            foreach (var argument in new[]
                     {
                         "-k", "-q", "--no-pager", "-o", "cat",
                         "--since", $"@{since.ToUnixTimeSeconds() - 5}"
                     })
            {
                start.ArgumentList.Add(argument);
            }

            using var journal = Process.Start(start);
            if (journal is null) return [];

            // Output is read before the wait, so a full pipe cannot block journalctl while we wait
            // for it to exit.
            var read = journal.StandardOutput.ReadToEndAsync();
            if (!journal.WaitForExit(3000))
            {
                try { journal.Kill(); } catch { }
                return [];
            }

            // The three-second wait has passed, so Result does not block here.
            return read.Result.Split('\n');
        }
        catch (Exception)
        {
            return [];
        }
    }

    // Sends this process's stderr into the state dir unless it goes to a terminal, so the next launch can read it.
    // Every failure leaves the inherited stderr alone.
    public static void KeepStderr(string stateDirectory)
    {
        try
        {
            // An interactive run keeps printing to its terminal and leaves the last session's file
            // alone.
            if (isatty(2) == 1) return;

            Directory.CreateDirectory(stateDirectory);

            // O_TRUNC empties the previous session's log, so it must be read before this call on
            // each launch.
            var fd = open(
                Path.Combine(stateDirectory, StderrFileName),
                0x1 | 0x40 | 0x200 | 0x400 | 0x80000, // O_WRONLY | O_CREAT | O_TRUNC | O_APPEND | O_CLOEXEC
                6 * 64); // 0600
            if (fd < 0) return;

            // After dup2, fd 2 refers to the file; the original descriptor is closed whether or
            // not dup2 succeeds.
            if (dup2(fd, 2) < 0)
            {
                _ = close(fd);
                return;
            }

            _ = close(fd);
            // Stops the log from also being written to stderr, which is now the file the next
            // launch reads.
            Log.MirrorToStderr = false;
        }
        catch (Exception error)
        {
            Log.Warn($"stderr not kept: {error.GetType().Name}", "crash");
        }
    }

    // ---- renderer fallback -------------------------------------------------------------------------

    // After a native death in the markup editor, draws with GSK's cairo renderer until the next version; a GSK_RENDERER
    // the user set wins. Returns the renderer choice it made.
    public static string ApplyRendererFallback(string stateDirectory, bool diedInTheEditor, string version)
    {
        try
        {
            var flagPath = Path.Combine(stateDirectory, RendererFallbackFileName);

            // A flag from another version, or an empty one, is removed, so the fallback lasts only
            // one version.
            if (File.Exists(flagPath) && File.ReadLines(flagPath).FirstOrDefault()?.Trim() != version)
            {
                File.Delete(flagPath);
                Log.Info("A new version: the software-renderer fallback is cleared.", "crash");
            }

            // An existing flag is not rewritten, so the time it records stays that of the first
            // death.
            if (diedInTheEditor && !File.Exists(flagPath))
            {
                File.WriteAllText(flagPath, $"{version}\n{DateTimeOffset.UtcNow:O} the previous session died natively in the markup editor (#2043)\n");
                Log.Info("The last session died in the markup editor: drawing with the software renderer for this version.", "crash");
            }

            if (!File.Exists(flagPath)) return "default";

            // If GSK_RENDERER is set we respect user override and do nothing.
            var env = getenv("GSK_RENDERER");
            var current = Marshal.PtrToStringUTF8(env);
            // "own:" marks a renderer set by the user, which is reported but left as it is.
            if (!string.IsNullOrEmpty(current)) return $"own:{current}";

            // Both the C environment GSK reads and .NET's own copy.
            setenv("GSK_RENDERER", "cairo", 1);
            // setenv alone would not reach Environment.GetEnvironmentVariable, which reads .NET's
            // own copy.
            Environment.SetEnvironmentVariable("GSK_RENDERER", "cairo");
            return "cairo";
        }
        catch (Exception)
        {
            return "default";
        }
    }

    // The short name of the renderer GTK picked for a window, read through P/Invoke; "none" while it has none.
    public static string RendererOf(global::Gtk.Window window)
    {
        try
        {
            var renderer = gtk_native_get_renderer(window.Handle.DangerousGetHandle());
            // The GType name, such as GskGLRenderer, is shortened to "gl" by ShortRendererName.
            return renderer == IntPtr.Zero ? "none" : ShortRendererName(Marshal.PtrToStringUTF8(g_type_name_from_instance(renderer)));
        }
        catch (Exception)
        {
            return "unknown";
        }
    }

    [DllImport("libc", SetLastError = true)] private static extern int isatty(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, int mode);
    [DllImport("libc", SetLastError = true)] private static extern int dup2(int oldfd, int newfd);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc")] private static extern IntPtr getenv([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport("libc")] private static extern int setenv([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value, int overwrite);

    [DllImport("libgtk-4.so.1")] private static extern IntPtr gtk_native_get_renderer(IntPtr native);
    [DllImport("libgobject-2.0.so.0")] private static extern IntPtr g_type_name_from_instance(IntPtr instance);
}
