using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace Diskaroo.Services;

/// <summary>
/// Moves files and directories to the Windows Recycle Bin through
/// Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile / DeleteDirectory, so
/// items stay visible in Explorer's Recycle Bin folder and are recoverable
/// through the OS.
/// </summary>
public static class TrashService
{
    /// <summary>
    /// Move each path to the Windows Recycle Bin. Mixes files and directories
    /// (the path's own type, not the caller's intent, determines which call
    /// to use). Only error dialogs are shown. Returns the total bytes freed;
    /// for per-path detail use <see cref="MoveToRecycleBinDetailed" /> instead.
    /// </summary>
    public static long MoveToRecycleBin(IEnumerable<string> paths)
    {
        long freedBytes = 0;
        // The detailed method is a lazy iterator, so the deletions happen only as this loop
        // enumerates it.
        foreach (var result in MoveToRecycleBinDetailed(paths))
        {
            if (result.Success)
            {
                freedBytes += result.BytesFreed;
            }
        }

        return freedBytes;
    }

    /// <summary>
    /// Per-path outcomes, including failure reasons (in-use files, permission
    /// denied, path not found). Callers that only need the aggregate
    /// freed-bytes number should use <see cref="MoveToRecycleBin" />.
    /// </summary>
    public static IEnumerable<TrashResult> MoveToRecycleBinDetailed(IEnumerable<string> paths)
    {
        // A null sequence yields no results. Nothing runs, not even this check, until the caller
        // enumerates.
        if (paths == null)
        {
            yield break;
        }

        foreach (var raw in paths)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                yield return new TrashResult(raw ?? string.Empty, false, 0, "Empty path");
                continue;
            }

            var path = raw;

            // Compute file size BEFORE deletion so callers can sum freed-bytes.
            // FileInfo.Length is unknown after the file moves.
            long bytes = 0;
            bool isFile = false;
            bool isDir = false;
            string? earlyError = null;
            try
            {
                if (File.Exists(path))
                {
                    isFile = true;
                    isDir = false;
                    bytes = SafeFileSize(path);
                }
                else if (Directory.Exists(path))
                {
                    // isFile is set for directories too, so below it means the path exists at all.
                    isFile = true;
                    isDir = true;
                    bytes = SafeDirectorySize(path);
                }
            }
            catch (Exception stat)
            {
                earlyError = stat.Message;
            }

            // If stat fails, the item is reported as failed and no deletion is attempted.
            if (earlyError != null)
            {
                yield return new TrashResult(path, false, 0, earlyError);
                continue;
            }

            if (!isFile)
            {
                yield return new TrashResult(path, false, 0, "Path not found");
                continue;
            }

            string? outcomeError = null;
            bool success = false;

            try
            {
                // SendToRecycleBin puts the item in the per-drive $RECYCLE.BIN
                // that Explorer's Recycle Bin shows.
                // UIOption.OnlyErrorDialogs is the most-silent value that still
                // surfaces errors instead of swallowing them.
                if (isDir)
                {
                    // With ThrowException, a cancel in an error dialog surfaces as
                    // OperationCanceledException, which is caught below.
                    FileSystem.DeleteDirectory(
                        path,
                        UIOption.OnlyErrorDialogs,
                        RecycleOption.SendToRecycleBin,
                        UICancelOption.ThrowException);
                }
                else
                {
                    FileSystem.DeleteFile(
                        path,
                        UIOption.OnlyErrorDialogs,
                        RecycleOption.SendToRecycleBin,
                        UICancelOption.ThrowException);
                }
                success = true;
            }
            catch (OperationCanceledException)
            {
                // User hit cancel; note it in the per-path outcome.
                outcomeError = "Cancelled";
            }
            catch (Exception ex)
            {
                outcomeError = ex.Message;
            }

            yield return new TrashResult(
                path,
                success,
                success ? bytes : 0,
                outcomeError);
        }
    }

    private static long SafeFileSize(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch
        {
            // An unreadable size gives zero but does not block the move, so freed bytes can
            // undercount.
            return 0;
        }
    }

    private static long SafeDirectorySize(string path)
    {
        long total = 0;
        try
        {
            // The walk recurses into every subdirectory. Unreadable files and subfolders are skipped;
            // any other enumeration error ends the walk early but keeps the partial total.
            var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, AttributesToSkip = 0 };
            foreach (var file in Directory.EnumerateFiles(path, "*", options))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch (Exception)
                {
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Best-effort size; partial totals are better than zero.
        }
        catch (Exception)
        {
        }

        return total;
    }
}
