/*
 * Holds the state of one open editor document: its AvalonEdit buffer, file path, titles, dirty
 * flag, saved view position and cloud binding. Title is derived from the file path, then the
 * assigned title, then the cloud title, and finally "Untitled". Each notifying setter also raises
 * the properties derived from it, so bindings to Title and the visibility properties refresh.
 * View-state and cloud fields are plain properties that raise no change events.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using ICSharpCode.AvalonEdit.Document;
using Markdly.Services;

namespace Markdly.Models
{
    /// <summary>
    /// One open document (Untitled or file-backed). Holds its own buffer and per-document state.
    /// Semantics mirror the macOS per-document Session/Buffer model (spec §4.4): an Untitled that
    /// is saved adopts a <see cref="CloudBinding"/> on that same session; closing or switching
    /// never destroys the shared Untitled binding—only explicit Delete.
    /// </summary>
    public sealed class DocumentSession : INotifyPropertyChanged
    {
        /// <summary>
        /// A new GUID in "N" format per instance; init lets an object initializer supply a
        /// different id.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N");

        private string? _filePath;
        private string? _assignedTitle;
        private bool _isDirty;
        private string? _cloudTitle;
        private bool _isSelected;
        private bool _isEditingTitle;
        private string _editingTitle = "";

        public DocumentSession(TextDocument document, string? filePath = null)
        {
            // A null document throws here, so Document is never null afterward.
            Document = document ?? throw new ArgumentNullException(nameof(document));
            _filePath = filePath;
        }

        public TextDocument Document { get; }

        public string? FilePath
        {
            get => _filePath;
            set
            {
                // Setting an equal value (ordinal comparison) raises no events. Title is raised
                // too, because it is derived from this path.
                if (string.Equals(_filePath, value, StringComparison.Ordinal)) return;
                _filePath = value;
                Raise();
                Raise(nameof(Title));
            }
        }

        /// <summary>User-assigned tab title (Untitled may carry a name until saved).</summary>
        public string? AssignedTitle
        {
            get => _assignedTitle;
            set
            {
                if (string.Equals(_assignedTitle, value, StringComparison.Ordinal)) return;
                _assignedTitle = value;
                Raise();
                Raise(nameof(Title));
            }
        }

        /// <summary>
        /// Example: with FilePath "C:\notes\a.md" and AssignedTitle "Draft", Title is "a.md"; once
        /// FilePath is cleared, it becomes "Draft".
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

        public bool IsDirty
        {
            get => _isDirty;
            set
            {
                // DirtyVisibility is raised with IsDirty, so the tab's dirty marker follows
                // without polling.
                if (_isDirty == value) return;
                _isDirty = value;
                Raise();
                Raise(nameof(DirtyVisibility));
            }
        }

        /// <summary>
        /// The fields below hold values for restoring the editor; setting them raises no
        /// PropertyChanged.
        /// </summary>
        public DateTime? LastKnownWriteTime { get; set; }

        public bool IsWelcome { get; set; }

        public int CaretOffset { get; set; }

        public int SelectionStart { get; set; }

        public int SelectionLength { get; set; }

        public double VerticalScrollOffset { get; set; }

        /// <summary>
        /// Single in-memory binding between this editor buffer and its Cloud document (Untitled or file).
        /// Survives tab switch and in-place file→cloud upgrade—do not detach on focus change.
        /// </summary>
        public CloudIndexEntry? CloudBinding { get; set; }

        public string? CloudTitle
        {
            get => _cloudTitle;
            set
            {
                if (string.Equals(_cloudTitle, value, StringComparison.Ordinal)) return;
                _cloudTitle = value;
                Raise();
                Raise(nameof(Title));
            }
        }

        /// <summary>
        /// A plain property, so UI bound to it is not told when it changes.
        /// </summary>
        public bool CloudBusy { get; set; }

        public bool BufferFromEncryptedSource { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                Raise();
            }
        }

        /// <summary>
        /// LabelVisibility and EditorVisibility are always opposite, so both are raised to swap the
        /// tab label and the title editor.
        /// </summary>
        public bool IsEditingTitle
        {
            get => _isEditingTitle;
            set
            {
                if (_isEditingTitle == value) return;
                _isEditingTitle = value;
                Raise();
                Raise(nameof(LabelVisibility));
                Raise(nameof(EditorVisibility));
            }
        }

        public string EditingTitle
        {
            get => _editingTitle;
            set
            {
                // Null is stored as an empty string, so assigning null while the title is already
                // empty raises nothing.
                var normalized = value ?? "";
                if (string.Equals(_editingTitle, normalized, StringComparison.Ordinal)) return;
                _editingTitle = normalized;
                Raise();
            }
        }

        public Visibility LabelVisibility => IsEditingTitle ? Visibility.Collapsed : Visibility.Visible;
        public Visibility EditorVisibility => IsEditingTitle ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DirtyVisibility => IsDirty ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling setter's property name when no name is passed.
        /// </summary>
        private void Raise([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
