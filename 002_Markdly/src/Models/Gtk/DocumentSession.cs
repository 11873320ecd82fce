using System;
using System.IO;
using Markdly.Services;

namespace Markdly.Models
{
    /// <summary>
    /// One open document (Untitled or file-backed) on the GTK side: it holds its own
    /// <see cref="global::Gtk.TextBuffer"/> and per-document state. The tabs are the sessions;
    /// switching tabs swaps the buffer the source editor shows.
    /// </summary>
    public sealed class DocumentSession
    {
        public string Id { get; init; } = Guid.NewGuid().ToString("N");

        /// <summary>The text of this document; the editor attaches it while the tab is active.</summary>
        public global::Gtk.TextBuffer Buffer { get; init; } = global::Gtk.TextBuffer.New(null);

        public string? FilePath { get; set; }

        /// <summary>User-assigned tab title (Untitled may carry a name until saved).</summary>
        public string? AssignedTitle { get; set; }

        public string? CloudTitle { get; set; }

        /// <summary>
        /// Priority: the file name, then the assigned title, then the cloud title, then "Untitled".
        /// An assigned or cloud title of only whitespace is skipped.
        /// </summary>
        public string Title
        {
            get
            {
                if (!string.IsNullOrEmpty(FilePath)) return Path.GetFileName(FilePath);
                if (!string.IsNullOrWhiteSpace(AssignedTitle)) return AssignedTitle!;
                if (!string.IsNullOrWhiteSpace(CloudTitle)) return CloudTitle!;
                return "Untitled";
            }
        }

        /// <summary>The name shown on the tab and offered for renaming.</summary>
        public string DisplayName => Title;

        public bool IsDirty { get; set; }

        /// <summary>An Untitled document nobody has typed into: no path, no title, no changes, no text.</summary>
        public bool IsPristineUntitled =>
            string.IsNullOrEmpty(FilePath) && string.IsNullOrWhiteSpace(AssignedTitle)
            && string.IsNullOrWhiteSpace(CloudTitle) && !IsDirty && Buffer.GetCharCount() == 0;

        /// <summary>
        /// The file write time seen at the last load or save, kept for comparing with the file on
        /// disk.
        /// </summary>
        public DateTime? LastKnownWriteTime { get; set; }

        public bool IsWelcome { get; set; }

        /// <summary>
        /// Caret, selection and scroll offset are saved per document so they can be restored when
        /// the tab is switched back.
        /// </summary>
        public int CaretOffset { get; set; }

        public int SelectionStart { get; set; }

        public int SelectionLength { get; set; }

        public double VerticalScrollOffset { get; set; }

        /// <summary>
        /// Single in-memory binding between this editor buffer and its Cloud document (Untitled or file).
        /// Survives tab switch and in-place file→cloud upgrade—do not detach on focus change.
        /// </summary>
        public CloudIndexEntry? CloudBinding { get; set; }

        public bool CloudBusy { get; set; }

        public bool BufferFromEncryptedSource { get; set; }

        /// <summary>The vim-mode setting this document was last edited under.</summary>
        public bool VimModeEnabled { get; set; }
    }
}
