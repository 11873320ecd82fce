/*
 * Writes a document's Markdown and its rendered HTML as two files in a new temporary folder, then
 * puts both paths on the clipboard as a file-drop list. Any failure along the way comes back as a
 * Failed result with a message rather than as an exception.
 */
using System.Collections.Specialized;
using System.IO;
using System.Windows;

namespace Markdly.Services;

public static class ShareService
{
    public static Result CopyDocumentFiles(string markdown, string renderedHtml, string baseName)
    {
        try
        {
            var stem = SanitizeStem(baseName);
            // A new folder per call lets the same stem be shared again without one share's files
            // overwriting another's.
            var dir = Path.Combine(Path.GetTempPath(), $"markdly-share-{Guid.NewGuid():N}");
            Directory.CreateDirectory(dir);
            var mdPath = Path.Combine(dir, stem + ".md");
            var htmlPath = Path.Combine(dir, stem + ".html");
            File.WriteAllText(mdPath, markdown ?? "");
            File.WriteAllText(htmlPath, renderedHtml ?? "");

            var files = new StringCollection { mdPath, htmlPath };
            Clipboard.SetFileDropList(files);
            return new Result.Copied(FileCount: files.Count);
        }
        catch (Exception)
        {
            return new Result.Failed("Couldn't copy the document to the clipboard. Please try again.");
        }
    }

    private static string SanitizeStem(string baseName)
    {
        var stem = string.IsNullOrWhiteSpace(baseName) ? "Document" : baseName;
        foreach (var c in Path.GetInvalidFileNameChars())
            stem = stem.Replace(c, '_');
        return string.IsNullOrWhiteSpace(stem) ? "Document" : stem;
    }

    public abstract record Result
    {
        public sealed record Copied(int FileCount) : Result;

        public sealed record Failed(string Message) : Result;
    }
}
