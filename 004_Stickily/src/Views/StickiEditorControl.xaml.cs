/*
 * Edits one note inside a card. The constructor paints the note's paper colors, builds the color
 * swatches, loads the title and text, and shows the attachment row. Title, text, color and
 * attachment changes are written straight to the store by note id, and afterwards the control
 * redraws only its attachment panel. Attaching starts from a file dialog or a file drop and goes
 * through AttachFile, which shows store and file errors on a status line and may offer an upgrade.
 * Opening, revealing or copying the attachment first goes through EnsureAttachmentLocalAsync,
 * which downloads a missing local copy through the sync service and blocks overlapping downloads.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;

namespace Stickily.Views;

public partial class StickiEditorControl : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Fixed left-to-right order of swatches drawn by RenderColorRow; a paper not listed here gets
    /// no swatch.
    /// </summary>
    private static readonly StickiTheme.Paper[] Palette = new[]
    {
        StickiTheme.Paper.Yellow,
        StickiTheme.Paper.Peach,
        StickiTheme.Paper.Mint,
        StickiTheme.Paper.Sky,
        StickiTheme.Paper.Lilac,
    };

    private readonly Sticki _sticki;
    private readonly StickiStore _store;
    private readonly SyncService _syncService;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Invoked only when a non-Pro user accepts the upgrade prompt after an attach limit error.
    /// </summary>
    private readonly Action _openPurchase;
    /// <summary>
    /// When false, the constructor removes the card's margin, border, shadow and top rounding
    /// through ApplyInlineMode.
    /// </summary>
    private readonly bool _showCardChrome;
    /// <summary>
    /// True only around the constructor's first fill of the two text boxes, so loading the existing
    /// title and text does not write them back to the store.
    /// </summary>
    private readonly bool _suppressTextChanged;

    // Re-entrancy guard: keeps a second on-demand download from starting while one is in flight.
    private bool _attachmentBusy;

    public StickiEditorControl(Sticki sticki, StickiStore store, SyncService syncService, LicenseService licenseService, Action openPurchase, bool showCardChrome = true)
    {
        _sticki = sticki;
        _store = store;
        _syncService = syncService;
        _licenseService = licenseService;
        _openPurchase = openPurchase;
        _showCardChrome = showCardChrome;
        // Must run before every step below, since each one touches named elements from the markup.
        InitializeComponent();

        ApplyPaperTokens();
        RenderColorRow();
        if (!_showCardChrome)
        {
            // Runs after ApplyPaperTokens and changes only the card's margin, border thickness,
            // corners and effect, so the paper colors stay.
            ApplyInlineMode();
        }

        _suppressTextChanged = true;
        TitleBox.Text = sticki.Title;
        TextBoxControl.Text = sticki.Text;
        _suppressTextChanged = false;
        RenderAttachment();
    }

    // --- Paper ---

    private void ApplyPaperTokens()
    {
        // All three colors come from the note's current paper: the wash fills the card and the
        // edge color draws the border and divider.
        StickiTheme.Paper paper = StickiTheme.PaperFor(_sticki);
        var face = StickiTheme.FaceColor(paper);
        var edge = StickiTheme.EdgeColor(paper);
        var wash = StickiTheme.WashColor(paper);

        EditorCard.Background = new SolidColorBrush(wash);
        // Keeps the edge color but at alpha 114 of 255, which is about 45% opaque.
        EditorCard.BorderBrush = new SolidColorBrush(Color.FromArgb(114, edge.R, edge.G, edge.B));
        TitleDivider.Fill = new SolidColorBrush(edge);

        // Attach row tint: face at 0.85 alpha, edge at 0.35 alpha.
        var panelFace = new SolidColorBrush(Color.FromArgb(216, face.R, face.G, face.B));
        var panelEdge = new SolidColorBrush(Color.FromArgb(89, edge.R, edge.G, edge.B));
        AttachedPanel.Background = panelFace;
        AttachedPanel.BorderBrush = panelEdge;
    }

    private void RenderColorRow()
    {
        // Cleared first so that calling this again rebuilds the row instead of adding a second set
        // of swatches.
        ColorSwatchRow.Children.Clear();
        StickiTheme.Paper current = StickiTheme.PaperFor(_sticki);
        foreach (StickiTheme.Paper paper in Palette)
        {
            // Only the swatch matching the current paper gets a 2-pixel edge ring; if the note's
            // paper is not in the palette, no swatch has a ring.
            bool selected = paper == current;
            var swatch = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(4, 0, 0, 0),
                Background = StickiTheme.FaceBrush(paper),
                BorderBrush = StickiTheme.EdgeBrush(paper),
                BorderThickness = new Thickness(selected ? 2 : 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = paper.ToString(),
            };
            // Copied so that each click handler keeps its own swatch's paper.
            StickiTheme.Paper picked = paper;
            swatch.MouseLeftButtonUp += (_, e) =>
            {
                // Marked handled so the click does not also reach parent elements.
                e.Handled = true;
                // Stores the paper's wire name by note id; this handler does not repaint the card
                // or move the selection ring itself.
                _store.UpdateColor(_sticki.Id, StickiTheme.WireName(picked));
            };
            ColorSwatchRow.Children.Add(swatch);
        }
    }

    private void ApplyInlineMode()
    {
        EditorCard.Margin = new Thickness(0);
        EditorCard.BorderThickness = new Thickness(0);
        // Top corners are square and only the bottom corners keep a radius of 12.
        EditorCard.CornerRadius = new CornerRadius(0, 0, 12, 12);
        EditorCard.Effect = null;
    }

    // --- Title / text ---

    private void TitleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips the store write while the constructor is loading the note's text.
        if (_suppressTextChanged)
        {
            return;
        }
        // Every change writes the whole title to the store; there is no batching or delay here.
        _store.UpdateTitle(_sticki.Id, TitleBox.Text);
    }

    private void TextBoxControl_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressTextChanged)
        {
            return;
        }
        _store.UpdateText(_sticki.Id, TextBoxControl.Text);
    }

    private void EditorBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter clears keyboard focus and is marked handled, so it ends editing instead of
        // reaching the text box.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            System.Windows.Input.Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    // --- Attachment ---

    private void RenderAttachment()
    {
        var attachment = _sticki.Attachment;
        // With no attachment, only the empty drop target shows; otherwise the panel with the
        // filename and formatted size replaces it.
        if (attachment == null)
        {
            EmptyAttachmentPanel.Visibility = Visibility.Visible;
            AttachedPanel.Visibility = Visibility.Collapsed;
            return;
        }
        EmptyAttachmentPanel.Visibility = Visibility.Collapsed;
        AttachedPanel.Visibility = Visibility.Visible;
        AttachedFilename.Text = attachment.Filename;
        AttachedSize.Text = StickiStore.FormatBytes(attachment.SizeBytes);
    }

    private void EmptyAttachmentPanel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        PickFile();
    }

    private void PickFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose a file to attach",
            CheckFileExists = true,
            Multiselect = false
        };
        // A cancelled dialog or an empty filename does nothing and leaves any shown error in
        // place.
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.FileName))
        {
            return;
        }
        AttachFile(dialog.FileName);
    }

    private void AttachFile(string path)
    {
        try
        {
            // Clears an old error before trying, so only this attempt's failure stays visible.
            HideError();
            _store.AttachFile(_sticki.Id, path);
            // The panel is redrawn only on success; after a failure it keeps its previous state.
            RenderAttachment();
        }
        catch (StickiStoreException storeException)
        {
            ShowError(storeException.Message);
            // Only these three limit kinds lead to an upgrade offer; any other store error just
            // shows its message.
            if (storeException.Kind == StickiStoreErrorKind.StickiLimitReached ||
                storeException.Kind == StickiStoreErrorKind.FileTooLarge ||
                storeException.Kind == StickiStoreErrorKind.StorageQuotaExceeded)
            {
                // Pro users see only the status message; other users get a branded confirm with
                // the same message, and the purchase action runs only if they pick the upgrade
                // button.
                if (!_licenseService.IsPro
                    && StickilyDialog.Confirm(Window.GetWindow(this), "Upgrade to Pro", storeException.Message, "Upgrade to Pro", "Not now"))
                {
                    _openPurchase();
                }
            }
        }
        catch (IOException ioException)
        {
            // The remaining file and argument failures just show the exception's message;
            // exception types not listed here are not caught.
            ShowError(ioException.Message);
        }
        catch (UnauthorizedAccessException unauthorized)
        {
            ShowError(unauthorized.Message);
        }
        catch (ArgumentException argumentException)
        {
            ShowError(argumentException.Message);
        }
        catch (InvalidOperationException invalidOperation)
        {
            ShowError(invalidOperation.Message);
        }
        catch (NotSupportedException notSupported)
        {
            ShowError(notSupported.Message);
        }
    }

    private void Root_DragEnter(object sender, DragEventArgs e)
    {
        // Drags that carry no files are refused, and the empty panel's text stays unchanged.
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            e.Effects = System.Windows.DragDropEffects.None;
            e.Handled = true;
            return;
        }
        e.Effects = System.Windows.DragDropEffects.Copy;
        // Swaps the empty panel's icon and label to a drop prompt; DragLeave and Drop put the
        // defaults back.
        EmptyIcon.Text = "\uE898";
        EmptyLabel.Text = "Drop to attach";
        e.Handled = true;
    }

    private void Root_DragLeave(object sender, DragEventArgs e)
    {
        EmptyIcon.Text = "\uE710";
        EmptyLabel.Text = "Attach a file or drop one here";
        e.Handled = true;
    }

    private void Root_DragOver(object sender, DragEventArgs e)
    {
        // Checked again on every move, so the cursor shows copy only for file drags.
        e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void Root_Drop(object sender, DragEventArgs e)
    {
        // Puts the default icon and label back first, so they reset even when the drop is ignored.
        EmptyIcon.Text = "\uE710";
        EmptyLabel.Text = "Attach a file or drop one here";
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
        {
            return;
        }
        // Only the first dropped path is attached; only one attachment is allowed per note anyway,
        // so a multi-file drop attaches the first one.
        ((Window.GetWindow(this) as PopupWindow))?.KeepOpenAfterDrop();
        // Drop data that is not a string array, or an empty array, is ignored.
        if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return;
        }
        string first = paths[0];
        // A folder path is rejected with a message instead of being passed to the store.
        if (Directory.Exists(first))
        {
            ShowError("Folders can't be attached. Pick a single file.");
            return;
        }
        AttachFile(first);
    }

    private async void AttachedFilename_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        await OpenAttachmentAsync();
    }

    private void AttachmentMenuButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a context menu, the button does nothing.
        if (AttachmentMenuButton.ContextMenu == null)
        {
            return;
        }
        // Opens the menu directly below the button.
        AttachmentMenuButton.ContextMenu.PlacementTarget = AttachmentMenuButton;
        AttachmentMenuButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        AttachmentMenuButton.ContextMenu.IsOpen = true;
    }

    private async void OpenAttachment_Click(object sender, RoutedEventArgs e)
    {
        await OpenAttachmentAsync();
    }

    private async void RevealAttachment_Click(object sender, RoutedEventArgs e)
    {
        await RevealAttachmentAsync();
    }

    private async void SaveAttachmentAs_Click(object sender, RoutedEventArgs e)
    {
        await SaveAttachmentAsAsync();
    }

    private void RemoveAttachment_Click(object sender, RoutedEventArgs e)
    {
        // Clears any error, removes the attachment by note id, then shows the empty drop panel
        // again.
        HideError();
        _store.RemoveAttachment(_sticki.Id);
        RenderAttachment();
    }

    // --- Attachment actions (local, with network download + re-entrancy guard) ---

    /// Resolves the attachment to a local file, downloading it from the storage backend on demand
    /// when none is local yet (the synced-device-that-never-fetched case). Sets the shared status
    /// line while downloading, reusing <see cref="ShowError"/>/<see cref="HideError"/>.
    private async System.Threading.Tasks.Task<string?> EnsureAttachmentLocalAsync()
    {
        if (_sticki.Attachment == null)
        {
            ShowError("This note has no attachment.");
            return null;
        }

        // An existing local copy is returned without a network call or any change to the status
        // line.
        string? local = _store.ResolveLocalAttachmentPath(_sticki);
        if (local != null)
        {
            return local;
        }
        // A second request during a download returns null without a message; the status line still
        // shows the first request's download message.
        if (_attachmentBusy)
        {
            return null;
        }

        // Set before the first await, so a click that arrives while the download is pending stops
        // at the check above.
        _attachmentBusy = true;
        ShowError("Downloading attachment...");
        try
        {
            string? downloaded = await _syncService.DownloadAttachmentAsync(_sticki);
            // A null result from the sync service counts as a failed download.
            if (downloaded == null)
            {
                ShowError("Couldn't download that attachment.");
                return null;
            }
            HideError();
            // Redrawn after success so the filename and size are read from the note again.
            RenderAttachment();
            return downloaded;
        }
        catch (HttpRequestException httpException)
        {
            // No connection (or the host is unreachable) right now - a routine offline path.
            StickilyLog.Warn("sync", "attachment download failed (network)", httpException);
            ShowError("Couldn't download that attachment. Check your connection and try again.");
            return null;
        }
        catch (System.Threading.Tasks.TaskCanceledException timedOut)
        {
            StickilyLog.Warn("sync", "attachment download timed out", timedOut);
            ShowError("Downloading that attachment timed out. Please try again.");
            return null;
        }
        catch (InvalidOperationException invalidOperation)
        {
            StickilyLog.Warn("sync", "attachment download blocked", invalidOperation);
            // A blocked download shows the exception's own message instead of a fixed text.
            ShowError(invalidOperation.Message);
            return null;
        }
        catch (IOException writeFailure)
        {
            StickilyLog.Warn("sync", "attachment download failed (IO)", writeFailure);
            ShowError("Couldn't save that attachment to this device. Please try again.");
            return null;
        }
        catch (StickiStoreException persistFailure)
        {
            StickilyLog.Warn("sync", "attachment download persist failed", persistFailure);
            ShowError("Couldn't save that attachment to this device. Please try again.");
            return null;
        }
        finally
        {
            // Cleared on every exit, including the failure returns and any exception not caught
            // above, so a failed download never blocks later attempts.
            _attachmentBusy = false;
        }
    }

    private async System.Threading.Tasks.Task OpenAttachmentAsync()
    {
        string? path = await EnsureAttachmentLocalAsync();
        // A null path means the problem was already reported, or a download is still running, so
        // nothing more is shown.
        if (path == null)
        {
            return;
        }
        if (!ShellActions.TryOpenPath(path, "StickiEditorControl open attachment"))
        {
            ShowError("Couldn't open that attachment.");
        }
    }

    private async System.Threading.Tasks.Task RevealAttachmentAsync()
    {
        string? path = await EnsureAttachmentLocalAsync();
        if (path == null)
        {
            return;
        }
        if (!ShellActions.TryRevealInExplorer(path, "StickiEditorControl reveal attachment"))
        {
            ShowError("Couldn't reveal that attachment in Explorer.");
        }
    }

    private async System.Threading.Tasks.Task SaveAttachmentAsAsync()
    {
        string? source = await EnsureAttachmentLocalAsync();
        // The attachment is checked again after the await, because it may have been removed while
        // the download was running.
        if (source == null || _sticki.Attachment == null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Save a copy...",
            FileName = _sticki.Attachment.Filename,
            Filter = "All files|*.*"
        };
        // For example, "report.pdf" gives ".pdf", which is stored as "pdf"; a name with no
        // extension leaves DefaultExt unset.
        string extension = Path.GetExtension(_sticki.Attachment.Filename);
        if (!string.IsNullOrEmpty(extension))
        {
            dialog.DefaultExt = extension.TrimStart('.');
        }

        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.FileName))
        {
            return;
        }

        try
        {
            // Copies the local file to the chosen path and replaces any file already there.
            File.Copy(source, dialog.FileName, overwrite: true);
            HideError();
        }
        catch (IOException ioException)
        {
            // Each failure shows the exception's message after the prefix "Couldn't save: ".
            ShowError("Couldn't save: " + ioException.Message);
        }
        catch (UnauthorizedAccessException unauthorized)
        {
            ShowError("Couldn't save: " + unauthorized.Message);
        }
        catch (ArgumentException argumentException)
        {
            ShowError("Couldn't save: " + argumentException.Message);
        }
        catch (NotSupportedException notSupported)
        {
            ShowError("Couldn't save: " + notSupported.Message);
        }
    }

    // --- Status line ---

    private void ShowError(string message)
    {
        // Used both for real errors and for the download progress message; HideError empties the
        // label and collapses it.
        ErrorLabel.Text = message;
        ErrorLabel.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorLabel.Text = "";
        ErrorLabel.Visibility = Visibility.Collapsed;
    }
}
