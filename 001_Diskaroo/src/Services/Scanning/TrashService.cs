/*
 * Moves files and folders to the Linux trash, first directly into the home trash under
 * XDG_DATA_HOME (or ~/.local/share) using the freedesktop layout of files and info folders, and
 * otherwise through the gio trash command. A home move writes the .trashinfo record first, then
 * moves the item with a no-replace rename and deletes the record again if the rename fails. Trash
 * handles one path. TrashAll runs the home pass over every path, sends the leftovers to gio in
 * time-limited batches, and counts a path as trashed once it has disappeared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Diskaroo.Services.Scanning;

public static class TrashService
{
    /// <summary>
    /// These are Linux errno values, compared against the error returned by the libc rename calls.
    /// </summary>
    private const int EXDEV = 18;
    private const int EEXIST = 17;
    private const int ENOSYS = 38;
    private const int EINVAL = 22;
    private const int AT_FDCWD = -100;
    private const uint RENAME_NOREPLACE = 1;
    /// <summary>
    /// Leftover paths go to gio 100 at a time, with each batch capped at 20 s and all batches
    /// together capped at 60 s.
    /// </summary>
    private const int GioChunkSize = 100;
    private const int GioChunkTimeoutMs = 20_000;
    private const int GioOverallDeadlineMs = 60_000;

    /// <summary>
    /// Only Moved is acted on in this class; both CrossDevice and Failed lead on to gio.
    /// </summary>
    private enum HomeTrashOutcome
    {
        Moved,
        CrossDevice,
        Failed,
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int renameat2(
        int olddirfd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string oldpath,
        int newdirfd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newpath,
        uint flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int rename(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string oldpath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newpath);

    /// <summary>
    /// Returns 0 on success or the errno on failure. RENAME_NOREPLACE makes the move fail with
    /// EEXIST instead of overwriting an existing target. When the flag is rejected (ENOSYS, EINVAL)
    /// or libc has no renameat2, plain rename is used instead, and it replaces an existing target.
    /// </summary>
    private static int MoveNoClobber(string src, string dst)
    {
        try
        {
            int rc = renameat2(AT_FDCWD, src, AT_FDCWD, dst, RENAME_NOREPLACE);
            if (rc == 0) return 0;
            int err = Marshal.GetLastWin32Error();
            if (err == ENOSYS || err == EINVAL)
                return rename(src, dst) == 0 ? 0 : Marshal.GetLastWin32Error();
            return err;
        }
        catch (EntryPointNotFoundException)
        {
            return rename(src, dst) == 0 ? 0 : Marshal.GetLastWin32Error();
        }
    }

    public static bool Trash(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (!Directory.Exists(path) && !File.Exists(path)) return false;
        var home = TryHomeTrash(path);
        if (home is HomeTrashOutcome.Moved) return true;
        // Any outcome other than Moved, including a cross-device rename, falls through to gio.
        return TryGioTrash(path);
    }

    public static IReadOnlyList<string> TrashAll(IEnumerable<string> paths, Action<int, int>? progress = null)
    {
        var queue = paths.ToList();
        int total = queue.Count;
        var moved = new List<string>(total);
        var homeFailed = new List<string>();
        int done = 0;
        int lastReported = -1;
        // Reports only when the done count has changed since the last report, so the same progress
        // is not sent twice in a row.
        void Report()
        {
            if (done == lastReported) return;
            lastReported = done;
            progress?.Invoke(done, total);
        }

        // Paths that are blank or already gone count as done but are not returned. Paths the home
        // pass cannot move are set aside and are not counted until their gio batch finishes.
        foreach (string path in queue)
        {
            if (string.IsNullOrWhiteSpace(path) || (!Directory.Exists(path) && !File.Exists(path)))
            {
                done++;
            }
            else if (TryHomeTrash(path) is HomeTrashOutcome.Moved)
            {
                moved.Add(path);
                done++;
            }
            else
            {
                homeFailed.Add(path);
                continue;
            }
            Report();
        }

        if (homeFailed.Count > 0)
        {
            var stopwatch = Stopwatch.StartNew();
            for (int offset = 0; offset < homeFailed.Count; offset += GioChunkSize)
            {
                var chunk = homeFailed.GetRange(offset, Math.Min(GioChunkSize, homeFailed.Count - offset));
                // This is the time left in the overall 60 s budget. Once it is spent, the
                // remaining batches are not sent to gio, but their paths are still counted as done
                // and are only returned if they have disappeared. With 250 leftovers the batches
                // are 100, 100 and 50.
                int remaining = GioOverallDeadlineMs - (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds);
                if (remaining > 0)
                    GioTrashChunk(chunk, Math.Min(GioChunkTimeoutMs, remaining));
                // gio's exit code is not consulted; a path counts as moved only if it no longer
                // exists.
                foreach (string path in chunk)
                {
                    if (!File.Exists(path) && !Directory.Exists(path))
                        moved.Add(path);
                    done++;
                }
                Report();
            }
        }

        return moved;
    }

    private static HomeTrashOutcome TryHomeTrash(string path)
    {
        string? infoFile = null;
        try
        {
            string root = HomeTrashRoot();
            string files = Path.Combine(root, "files");
            string info = Path.Combine(root, "info");
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(info);

            // Trimming a trailing separator makes a folder path like /a/b/ give the name b.
            string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            // EEXIST means another item took the reserved name between the check and the rename.
            // In that case a fresh name is reserved, up to five times.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                var (displayName, infoPath) = ReserveName(name, files, info);
                string destPath = Path.Combine(files, displayName);
                infoFile = infoPath;

                // The record is written before the move so that it exists by the time the item
                // appears in files, and it is removed below if the move fails.
                File.WriteAllText(infoFile, BuildTrashInfo(path));
                int rc = MoveNoClobber(path, destPath);
                if (rc == 0) return HomeTrashOutcome.Moved;

                try { File.Delete(infoFile); } catch { }
                infoFile = null;

                if (rc == EEXIST) continue;
                // EXDEV means the item is on a different filesystem from the home trash and cannot
                // be renamed into it.
                if (rc == EXDEV) return HomeTrashOutcome.CrossDevice;
                return HomeTrashOutcome.Failed;
            }
            return HomeTrashOutcome.Failed;
        }
        catch
        {
            if (infoFile is not null)
            {
                try { File.Delete(infoFile); } catch { }
            }
            return HomeTrashOutcome.Failed;
        }
    }

    private static string BuildTrashInfo(string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[Trash Info]");
        sb.AppendLine($"Path={EncodePath(path)}");
        // The deletion date is local time with no zone, in the format the trash spec uses.
        sb.AppendLine($"DeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}");
        return sb.ToString();
    }

    /// <summary>
    /// Picks the first name that is free in both folders: report.pdf, then report_1.pdf,
    /// report_2.pdf and so on. The info file is named after the chosen name plus .trashinfo.
    /// </summary>
    private static (string displayName, string infoFile) ReserveName(string name, string filesDir, string infoDir)
    {
        string candidate = name;
        string infoFile = Path.Combine(infoDir, candidate + ".trashinfo");
        int counter = 1;
        while (File.Exists(Path.Combine(filesDir, candidate)) ||
               Directory.Exists(Path.Combine(filesDir, candidate)) ||
               File.Exists(infoFile))
        {
            string stem = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            candidate = $"{stem}_{counter}{ext}";
            infoFile = Path.Combine(infoDir, candidate + ".trashinfo");
            counter++;
        }
        return (candidate, infoFile);
    }

    private static string HomeTrashRoot()
    {
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        string baseDir = string.IsNullOrWhiteSpace(dataHome)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : dataHome;
        return Path.Combine(baseDir, "Trash");
    }

    private static string EncodePath(string path)
    {
        // Percent-encodes the path but restores its slashes, so /home/u/my file becomes
        // /home/u/my%20file.
        return Uri.EscapeDataString(path).Replace("%2F", "/");
    }

    /// <summary>
    /// This is the single-path fallback. It waits up to 15 s, kills the gio process tree on
    /// timeout, and treats exit code 0 as success.
    /// </summary>
    private static bool TryGioTrash(string path)
    {
        try
        {
            using var p = StartGio([path]);
            if (p is null) return false;
            if (!WaitDrained(p, 15_000))
            {
                try { p.Kill(true); } catch { }
                try { p.WaitForExit(2000); } catch { }
                return false;
            }
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    private static void GioTrashChunk(IReadOnlyList<string> paths, int timeoutMs)
    {
        try
        {
            // The -- ends option parsing, so paths are taken as file names even if they start with
            // a dash.
            var args = new List<string>(paths.Count + 1) { "--" };
            args.AddRange(paths);
            using var p = StartGio(args);
            if (p is null) return;
            // The result is discarded, because TrashAll checks each path afterwards.
            if (!WaitDrained(p, timeoutMs))
            {
                try { p.Kill(true); } catch { }
                try { p.WaitForExit(2000); } catch { }
            }
        }
        catch { }
    }

    private static Process? StartGio(IEnumerable<string> trashArgs)
    {
        // Output is redirected and then drained by WaitDrained, so gio cannot block on a full
        // pipe.
        var psi = new ProcessStartInfo
        {
            FileName = "gio",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add("trash");
        foreach (string a in trashArgs) psi.ArgumentList.Add(a);
        return Process.Start(psi);
    }

    /// <summary>
    /// Starts asynchronous reads that discard both streams, then waits up to the timeout, and
    /// returns whether gio exited in time.
    /// </summary>
    private static bool WaitDrained(Process p, int timeoutMs)
    {
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        bool exited = p.WaitForExit(timeoutMs);
        // The timed wait returns before the redirected output is read to its end; the untimed one
        // waits for it, so the streams are not disposed under their readers.
        if (exited) p.WaitForExit();
        return exited;
    }
}
