/*
 * Paints Markdown source in an AvalonEdit view by changing only the colors and decorations of
 * existing text. RebuildFenceState caches, from the whole document text, which line numbers sit
 * inside code fences. ColorizeLine then asks MarkdownSourcePaint to plan typed spans for each
 * rendered line and maps each span kind to a brush. RefreshPalette must run again after a theme
 * change, because the brushes are resolved once and held in fields.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using Markdly.Services;

namespace Markdly.Controls
{
    /// <summary>
    /// Whole-file Markdown source colorizer. It performs no heading scaling (scaled
    /// monospace text wobbles the caret and overflows); it only changes foreground
    /// color, fence backgrounds, and link underline, mirroring the macOS colorDocument.
    /// </summary>
    public sealed class MarkdownColorizer : DocumentColorizingTransformer
    {
        /// <summary>
        /// Each brush field is assigned by RefreshPalette, which the constructor calls, so none is
        /// null once construction finishes.
        /// </summary>
        private Brush _headingBrush = null!;
        private Brush _dimBrush = null!;
        private Brush _linkBrush = null!;
        private Brush _imageBrush = null!;
        private Brush _quoteBrush = null!;
        private Brush _listMarkerBrush = null!;
        private Brush _codeFgBrush = null!;
        private Brush _codeBgBrush = null!;
        private readonly Func<bool> _enabled;
        /// <summary>
        /// Holds the line numbers that are inside fences; it starts empty, so no line is treated as
        /// fenced until RebuildFenceState runs.
        /// </summary>
        private HashSet<int> _fencedLines = new();

        /// <summary>Brushes resolve lazily through <c>TryFindResource</c> (the editor may
        /// be created before App's merged resource dictionaries exist).</summary>
        /// <param name="editorFontFamily">
        /// Retained for call-site compatibility. Code runs rely on the editor TextView
        /// default font and are never re-typed here.
        /// </param>
        public MarkdownColorizer(Func<bool> enabled, Func<string>? editorFontFamily = null)
        {
            _ = editorFontFamily;
            _enabled = enabled;
            RefreshPalette();
        }

        /// <summary>Rebuilds frozen syntax brushes from the current merged
        /// theme resource dictionary (app start / theme switch).</summary>
        public void RefreshPalette()
        {
            _headingBrush = ResourceBrush("MarkdlyEditorHeadingBrush", "#FF9F0A");
            _dimBrush = ResourceBrush("MarkdlyEditorMarkerBrush", "#A1A1AA");
            _linkBrush = ResourceBrush("MarkdlyEditorLinkBrush", "#5AC8FA");
            _imageBrush = ResourceBrush("MarkdlyEditorSyntaxBrush", "#6FB89A");
            _quoteBrush = ResourceBrush("MarkdlyEditorQuoteBrush", "#B4B4BB");
            _listMarkerBrush = ResourceBrush("MarkdlyEditorListMarkerBrush", "#40C8E0");
            _codeFgBrush = ResourceBrush("MarkdlyEditorCodeForegroundBrush", "#BF5AF2");
            _codeBgBrush = ResourceBrush("MarkdlyEditorCodeBackgroundBrush", "#1AFFFFFF");
        }

        /// <summary>
        /// ConvertFromString throws on a malformed string, so this only takes the constant
        /// fallbacks from RefreshPalette. Freezing makes the brush unmodifiable and shareable
        /// across threads.
        /// </summary>
        private static SolidColorBrush SolidBrush(string hex)
        {
            var brush = new SolidColorBrush(
                (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Resolution order: a resource that is already a Brush is returned as found, a Color is
        /// wrapped in a new frozen brush, and anything else goes to the fallback. That covers a
        /// missing key, a null Application.Current and a lookup that throws.
        /// </summary>
        private static Brush ResourceBrush(string key, string fallbackHex)
        {
            try
            {
                var resource = Application.Current?.TryFindResource(key);
                if (resource is Brush brush)
                {
                    return brush;
                }

                if (resource is Color color)
                {
                    var mutable = new SolidColorBrush(color);
                    mutable.Freeze();
                    return mutable;
                }
            }
            catch
            {
            }
            return SolidBrush(fallbackHex);
        }

        /// <summary>
        /// Call this with the current full text before lines are redrawn. The set is keyed by line
        /// number, so after edits that shift lines, an old set marks the wrong lines as fenced.
        /// </summary>
        public void RebuildFenceState(string documentText)
        {
            _fencedLines = MarkdownSourceTokens.ComputeFencedLines(documentText);
        }

        protected override void ColorizeLine(DocumentLine line)
        {
            // When the delegate returns false the line keeps the editor's default run properties,
            // so toggling takes effect on the next redraw.
            if (!_enabled()) return;
            var lineText = CurrentContext.Document.GetText(line);
            var spans = MarkdownSourcePaint.Plan(lineText,
                _fencedLines.Contains(line.LineNumber));
            // Span positions are relative to the line, and ChangeLinePart needs document offsets.
            // For a line at offset 120, a span 0..2 becomes 120..122.
            int lineStart = line.Offset;
            foreach (var span in spans)
            {
                var start = lineStart + span.Start;
                var end = lineStart + span.End;
                // Kinds without a case fall through and keep the default formatting.
                switch (span.Kind)
                {
                    case MarkdownSourcePaint.Kind.Code:
                        PaintCode(start, end);
                        break;
                    case MarkdownSourcePaint.Kind.Heading:
                        ApplyForeground(start, end, _headingBrush);
                        break;
                    case MarkdownSourcePaint.Kind.Marker:
                        ApplyForeground(start, end, _dimBrush);
                        break;
                    case MarkdownSourcePaint.Kind.Link:
                        ApplyForeground(start, end, _linkBrush);
                        // Links get a second pass over the same range, so the underline is added
                        // on top of the link color.
                        ApplyUnderline(start, end);
                        break;
                    case MarkdownSourcePaint.Kind.Image:
                        ApplyForeground(start, end, _imageBrush);
                        break;
                    case MarkdownSourcePaint.Kind.Quote:
                        ApplyForeground(start, end, _quoteBrush);
                        break;
                    case MarkdownSourcePaint.Kind.ListMarker:
                        ApplyForeground(start, end, _listMarkerBrush);
                        break;
                }
            }
        }

        /// <summary>
        /// Code spans get both a foreground and a background, so a fenced run shows as a tinted
        /// block.
        /// </summary>
        private void PaintCode(int start, int end)
        {
            ApplyForeground(start, end, _codeFgBrush);
            ApplyBackground(start, end, _codeBgBrush);
        }

        private void ApplyForeground(int start, int end, Brush brush)
        {
            ChangeLinePart(start, end, el => el.TextRunProperties.SetForegroundBrush(brush));
        }

        private void ApplyBackground(int start, int end, Brush brush)
        {
            ChangeLinePart(start, end, el => el.TextRunProperties.SetBackgroundBrush(brush));
        }

        private void ApplyUnderline(int start, int end)
        {
            ChangeLinePart(start, end,
                el => el.TextRunProperties.SetTextDecorations(TextDecorations.Underline));
        }
    }
}
