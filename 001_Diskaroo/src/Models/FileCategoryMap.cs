/*
 * Classifies a file extension into a FileCategory by trimming one leading dot, lowercasing it, and
 * testing it against eight fixed extension sets in a set order. If no set matches, it falls back
 * to Other.
 */
namespace Diskaroo.Models;

/// <summary>
/// Maps a file extension (with or without leading dot, case-insensitive) to
/// a top-level <see cref="FileCategory"/>. Extend freely; keep lowercase,
/// no-dot form only.
/// </summary>
public static class FileCategoryMap
{
    /// <summary>
    /// Each set is built once when the class is first used and compares ignoring case. CategoryFor
    /// is the only code here that reads the sets.
    /// </summary>
    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg","jpeg","png","webp","heic","heif","gif","bmp","tiff","tif","raw","cr2","nef","arw","dng","svg","ico",
    };
    private static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp4","mov","mkv","webm","avi","wmv","flv","m4v","mpg","mpeg","3gp",
    };
    private static readonly HashSet<string> AudioExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp3","wav","flac","aac","m4a","ogg","opus","wma","aiff",
    };
    private static readonly HashSet<string> DocumentExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "pdf","doc","docx","xls","xlsx","ppt","pptx","odt","ods","pages","numbers","key","rtf","txt","md","epub","mobi","azw","azw3",
    };
    private static readonly HashSet<string> CodeExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "swift","c","cpp","h","hpp","m","mm","java","kt","js","ts","jsx","tsx","py","rb","rs","go","cs","php","html","css","scss","json","xml","yml","yaml","sh","bat","ps1","sql","r","vue","dart","lua","toml","lock",
    };
    private static readonly HashSet<string> ArchiveExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "zip","tar","gz","bz2","xz","7z","rar","dmg","iso","pkg","deb","rpm","war","ear","cab","msi","apk",
    };
    private static readonly HashSet<string> ApplicationExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "exe","app","dll","sys","bin",
    };
    private static readonly HashSet<string> SystemExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "lock","tmp","log","cache","plist","ds_store","thumb","db",
    };

    public static FileCategory CategoryFor(string? extension)
    {
        // Null and empty input both return Other before any normalizing, so a file without an
        // extension lands in Other.
        if (string.IsNullOrEmpty(extension)) return FileCategory.Other;
        var ext = extension;
        // Only one leading dot is removed, so ".JPG" becomes "jpg" and returns Image, while
        // "..jpg" keeps a dot, matches no set and ends as Other.
        if (ext.StartsWith('.')) ext = ext[1..];
        ext = ext.ToLowerInvariant();

        // The sets are checked top to bottom and the first hit wins, so an extension listed in two
        // sets takes the earlier category; "lock" is in both the code and system sets and returns
        // Code.
        if (ImageExts.Contains(ext)) return FileCategory.Image;
        if (VideoExts.Contains(ext)) return FileCategory.Video;
        if (AudioExts.Contains(ext)) return FileCategory.Audio;
        if (DocumentExts.Contains(ext)) return FileCategory.Document;
        if (CodeExts.Contains(ext)) return FileCategory.Code;
        if (ArchiveExts.Contains(ext)) return FileCategory.Archive;
        if (ApplicationExts.Contains(ext)) return FileCategory.Application;
        if (SystemExts.Contains(ext)) return FileCategory.System;
        // Any other input, including a multi-part value such as "tar.gz", returns Other.
        return FileCategory.Other;
    }
}
