using Gio;
using GLib;
using Gtk;
using Pango;
using TalviDex;
using Stickily.Models;
using Stickily.Services;
using Stickily.Utilities;
using EventArgs = System.EventArgs;
using Task = System.Threading.Tasks.Task;
using Action = System.Action;
using TimeSpan = System.TimeSpan;
using WrapMode = Pango.WrapMode;

namespace Stickily.Gtk;

/// <summary>
/// The <c>Share this Sticki</c> sheet: a card over the editor scrim that shows who
/// may open the Sticki, and lets the writer turn the link on or off.
/// </summary>
/// <remarks>
/// <para>
/// A titled card with the Sticki's name, a small line that says “shared by link”
/// while the link is on, the <c>Allow editing</c> switch, one line of plain words
/// on what the switch means, and the sheet's only solid button — <c>Copy Link</c>.
/// </para>
/// <para>
/// The sheet holds no Sticki. Its owner opens it with one. If no Sticki is open
/// the toggle does nothing: there is nothing to share. The share calls themselves
/// run off the UI thread, one at a time, and everything they hand back is consumed
/// only while the sheet is still open on that same Sticki.
/// </para>
/// </remarks>
internal sealed class ShareStickiSheet
{
    public const string Title = "Share this Sticki";
    public const string HelperView = "Anyone with the link can view this Sticki.";
    public const string HelperEdit = "Anyone with the link can change this Sticki.";
    public const string SharedLine = "Shared by link";
    public const string CopyLinkLabel = "Copy Link";
    public const string LinkCopied = "Link copied";
    public const string SharingStopped = "Sharing stopped. The old link no longer works.";

    private readonly StickiShareClient _client;
    private readonly UiTimer _copiedTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly Action<string, StickiShare> _recordState;
    private readonly Action _requestSync;

    private readonly Button _copyLink;
    private readonly Button _createQr;
    private readonly Image _qrImage;
    private readonly Button _saveImage;
    private readonly Button _doneButton;
    private readonly Switch _allowEdit;
    private readonly Label _helperLabel;
    private readonly Label _statusLabel;
    private readonly Label _stickiNameLabel;
    private readonly Label _qrUrlLabel;
    private readonly Box _qrBox;
    private readonly Box _sharedRow;
    private readonly Button _stopButton;
    private readonly Action<byte[], string> _onSaveImage;

    private string? _stickiId;
    private string? _stickiTitle;
    private byte[]? _qrPng;
    private StickiShare _share = StickiShare.NotShared;
    private bool _busy;
    private bool _suppressSwitch;
    private int _generation;

    public const int QrDisplaySize = 164;
    private const int QrTexturePixelsPerModule = 8;

    public ShareStickiSheet(
        StickiShareClient client,
        Action<string, StickiShare> recordState,
        Action requestSync,
        Action<byte[], string> saveImage)
    {
        _client = client;
        _recordState = recordState;
        _requestSync = requestSync;
        _onSaveImage = saveImage;

        Root = GtkUi.Box(Orientation.Vertical);
        Root.AddCssClass("stickily-scrim");
        Root.Hexpand = true;
        Root.Vexpand = true;
        Root.Halign = Align.Fill;
        Root.Valign = Align.Fill;
        Root.Visible = false;

        var frame = GtkUi.Box(Orientation.Vertical);
        frame.Hexpand = true;
        frame.Vexpand = true;
        frame.Halign = Align.Center;
        frame.Valign = Align.Center;

        Card = GtkUi.Box(Orientation.Vertical);
        Card.AddCssClass("stickily-confirm-card");
        Card.AddCssClass("stickily-share-card");
        Card.WidthRequest = 316;

        var title = Label.New(Title);
        title.AddCssClass("h2");
        title.Halign = Align.Start;
        title.Xalign = 0;
        Card.Append(title);

        _stickiNameLabel = new Label
        {
            Halign = Align.Start,
            Xalign = 0,
            Ellipsize = EllipsizeMode.End,
            MaxWidthChars = 34
        };
        _stickiNameLabel.AddCssClass("muted");
        _stickiNameLabel.AddCssClass("stickily-share-name");
        _stickiNameLabel.MarginTop = 2;
        Card.Append(_stickiNameLabel);

        _sharedRow = GtkUi.Box(Orientation.Horizontal, 6);
        _sharedRow.MarginTop = 8;
        var dot = GtkUi.Box(Orientation.Horizontal, 0);
        dot.AddCssClass("stickily-share-dot");
        dot.SetSizeRequest(8, 8);
        dot.Valign = Align.Center;
        _sharedRow.Append(dot);
        var liveLabel = Label.New(SharedLine);
        liveLabel.AddCssClass("stickily-share-live");
        liveLabel.Valign = Align.Center;
        _sharedRow.Append(liveLabel);
        _sharedRow.Visible = false;
        Card.Append(_sharedRow);

        var switchRow = GtkUi.Box(Orientation.Horizontal, 8);
        switchRow.MarginTop = 12;
        var allowLabel = new Label { Halign = Align.Start, Hexpand = true, Xalign = 0 };
        allowLabel.SetText("Allow editing");
        allowLabel.AddCssClass("stickily-share-label");
        switchRow.Append(allowLabel);
        _allowEdit = new Switch { Valign = Align.Center };
        _allowEdit.SetTooltipText("Allow editing");
        NoteResizeGrip.SetAccessibleLabel(_allowEdit, "Allow editing");
        _allowEdit.OnStateSet += (_, e) =>
        {
            // SetSwitch raises this handler too; the flag keeps a repaint from being taken as the
            // user asking the service to change the right.
            if (!_suppressSwitch) OnAllowEditToggled(e.State);
            // Returning false lets the switch apply its state itself; a failed call flips it back
            // through SetSwitch.
            return false;
        };
        switchRow.Append(_allowEdit);
        Card.Append(switchRow);

        _helperLabel = new Label
        {
            Halign = Align.Start,
            Xalign = 0,
            Wrap = true,
            MaxWidthChars = 38
        };
        _helperLabel.AddCssClass("muted");
        _helperLabel.AddCssClass("stickily-share-helper");
        _helperLabel.MarginTop = 2;
        Card.Append(_helperLabel);

        var actions = GtkUi.Box(Orientation.Horizontal, 8);
        actions.Homogeneous = true;
        actions.MarginTop = 14;
        _copyLink = Button.NewWithLabel(CopyLinkLabel);
        _copyLink.AddCssClass("cta-default");
        _copyLink.AddCssClass("stickily-share-action");
        _copyLink.OnClicked += (_, _) => CopyLink();
        actions.Append(_copyLink);
        _createQr = Button.NewWithLabel("Create QR Code");
        _createQr.AddCssClass("btn-secondary");
        _createQr.AddCssClass("stickily-share-action");
        _createQr.OnClicked += (_, _) => CreateQr();
        actions.Append(_createQr);
        Card.Append(actions);

        _statusLabel = new Label
        {
            Halign = Align.Center,
            Justify = Justification.Center,
            Wrap = true,
            MaxWidthChars = 38
        };
        _statusLabel.AddCssClass("stickily-share-status");
        _statusLabel.MarginTop = 8;
        _statusLabel.Visible = false;
        Card.Append(_statusLabel);

        _qrBox = GtkUi.Box(Orientation.Vertical, 6);
        _qrBox.MarginTop = 10;
        _qrBox.Visible = false;
        _qrImage = new Image
        {
            Halign = Align.Center
        };
        _qrImage.PixelSize = QrDisplaySize;
        _qrImage.AddCssClass("stickily-share-qr");
        NoteResizeGrip.SetAccessibleLabel(_qrImage, "QR code of the share link");
        _qrBox.Append(_qrImage);
        _qrUrlLabel = new Label
        {
            Halign = Align.Center,
            Justify = Justification.Center,
            Wrap = true,
            WrapMode = WrapMode.WordChar,
            MaxWidthChars = 40,
            Selectable = true
        };
        _qrUrlLabel.AddCssClass("stickily-share-url");
        _qrBox.Append(_qrUrlLabel);
        _saveImage = Button.NewWithLabel("Save Image");
        _saveImage.AddCssClass("btn-secondary");
        _saveImage.AddCssClass("stickily-share-save");
        _saveImage.Halign = Align.Center;
        _saveImage.OnClicked += (_, _) =>
        {
            // Save is offered only once a QR has been drawn; with no PNG held, the click does
            // nothing.
            if (_qrPng is { } png)
                _onSaveImage(png, ShareQr.SuggestedFileName(_stickiTitle));
        };
        _qrBox.Append(_saveImage);
        Card.Append(_qrBox);

        var bottom = GtkUi.Box(Orientation.Horizontal, 8);
        bottom.MarginTop = 14;
        _stopButton = Button.NewWithLabel("Stop Sharing");
        _stopButton.AddCssClass("stickily-danger-outline");
        _stopButton.OnClicked += (_, _) => StopSharing();
        _stopButton.Visible = false;
        bottom.Append(_stopButton);
        var spacer = GtkUi.Box(Orientation.Horizontal, 0);
        spacer.Hexpand = true;
        bottom.Append(spacer);
        _doneButton = Button.NewWithLabel("Done");
        _doneButton.AddCssClass("btn-secondary");
        _doneButton.AddCssClass("stickily-share-done");
        _doneButton.OnClicked += (_, _) => Close();
        bottom.Append(_doneButton);
        Card.Append(bottom);

        frame.Append(Card);
        Root.Append(frame);
        _copiedTimer.Tick += ResetCopyLabel;

        // Escape closes the sheet while it is open.
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Escape is only taken while the sheet is showing; otherwise it is passed on to the
            // editor.
            if (e.Keyval != (uint)Gdk.Constants.KEY_Escape || !IsOpen) return false;
            Close();
            return true;
        };
        Root.AddController(keys);
    }

    public Box Root { get; }
    public Box Card { get; }
    public bool IsOpen => Root.Visible;

    /// <summary>Fires after the sheet has closed, whichever way it was dismissed.</summary>
    public event Action? Closed;

    /// <summary>
    /// Opens the sheet on a Sticki. The toggle paints from what that Sticki
    /// already carries; the sheet then asks the service for the truth and
    /// paints that instead.
    /// </summary>
    public void Open(Sticki sticki)
    {
        // Every open bumps the generation, so a reply still in flight for the previous Sticki is
        // dropped when it lands instead of painting over this one.
        _generation++;
        _stickiId = sticki.Id;
        _stickiTitle = DisplayTitle(sticki);
        _stickiNameLabel.SetText(_stickiTitle);
        // Until the service answers, the toggle shows what the Sticki already carries; there is no
        // URL yet, so Copy Link and Create QR still go to the service first.
        _share = sticki.Shared
            // A link the input carries but no read has confirmed is held as the
            // sheet's best reading: the editing right rides the share.
            ? new StickiShare(true, null, sticki.ShareAllowEdit, null)
            : StickiShare.NotShared;
        _qrPng = null;
        _qrBox.Visible = false;
        SetStatus(null);
        // A "Link copied" label left over from the previous Sticki would otherwise linger on this
        // one.
        ResetCopyLabel();
        SetBusy(false);
        Paint();
        Root.Visible = true;
        // Focus goes to Done rather than the switch, so a stray Space or Enter closes the sheet
        // instead of changing who may edit.
        _doneButton.GrabFocus();
        Refresh();
    }

    public void Close()
    {
        if (!Root.Visible) return;
        // Without this bump, a reply that lands after closing would clear the busy state and paint
        // into a hidden sheet, or into the next Sticki's sheet.
        _generation++;                 // anything still in flight is now stale
        _stickiId = null;
        // Busy is cleared directly because the discarded reply will never reach SetBusy(false);
        // without this the controls would stay insensitive on the next open.
        SetBusy(false);
        Root.Visible = false;
        Closed?.Invoke();
    }

    // --- Surface for the tests ----------------------------------------------
    internal Button CopyLinkButton => _copyLink;
    internal Button CreateQrButton => _createQr;
    internal Button StopSharingButton => _stopButton;
    internal Switch AllowEditSwitch => _allowEdit;
    internal string? StatusText => _statusLabel.Visible ? _statusLabel.GetText() : null;
    internal string CopyLinkText => _copyLink.GetLabel() ?? string.Empty;
    internal string HelperText => _helperLabel.GetText();
    internal bool ShowsSharedLine => _sharedRow.Visible;
    internal bool ShowsQr => _qrBox.Visible;
    internal bool IsBusy => _busy;

    // --- Work ---------------------------------------------------------------
    /// <summary>Reads the Sticki's real state. A failed read leaves the painted state; it is not a judgement.</summary>
    private void Refresh()
    {
        // A closed sheet has no Sticki, so there is nothing to read.
        if (_stickiId is not { } id) return;
        Run(() => _client.GetAsync(id),
            result =>
            {
                if (result.IsOk) Apply(result.Share);
                else ShowReason(result);
            });
    }

    private void CopyLink()
    {
        EnsureShared(share =>
        {
            // EnsureShared only passes on a share whose Url is non-null, so the null-forgiving
            // operator holds.
            Root.GetClipboard().SetText(share.Url!);
            SetStatus(null);
            _copyLink.SetLabel(LinkCopied);
            // Stop then Start restarts the two-second countdown, so a second copy gets a full two
            // seconds of "Link copied".
            _copiedTimer.Stop();
            _copiedTimer.Start();
        });
    }

    private void ResetCopyLabel()
    {
        _copiedTimer.Stop();
        _copyLink.SetLabel(CopyLinkLabel);
    }

    private void CreateQr()
    {
        EnsureShared(share =>
        {
            ShowQr(share.Url!);
            SetStatus(null);
        });
    }

    private void StopSharing()
    {
        if (_stickiId is not { } id) return;
        Run(() => _client.StopAsync(id),
            result =>
            {
                if (!result.IsOk)
                {
                    ShowReason(result);
                    return;
                }

                Apply(StickiShare.NotShared);
                SetStatus(SharingStopped);
            });
    }

    /// <summary>The switch changes the link's right on the service and reports the outcome.</summary>
    private void OnAllowEditToggled(bool allowEdit)
    {
        // The wording follows the switch at once, even when no link exists yet and no call is
        // made.
        PaintHelper(allowEdit);                 // the wording always matches the switch
        // With no link yet, the switch only records the wanted right; EnsureShared reads it when
        // the link is created.
        if (!_share.Shared || _stickiId is not { } id) return;
        Run(() => _client.ShareAsync(id, allowEdit),
            result =>
            {
                if (result.IsOk)
                {
                    Apply(result.Share);
                    return;
                }

                // SetSwitch suppresses the handler, so flipping the switch back does not start
                // another call.
                SetSwitch(_share.AllowEdit);    // the web still has the old right
                ShowReason(result);
            });
    }

    /// <summary>
    /// Runs <paramref name="then"/> once there is a link to hand out, creating one
    /// when the Sticki is not shared yet.
    /// </summary>
    private void EnsureShared(Action<StickiShare> then)
    {
        // An existing link is handed out without a round trip; only a missing link costs a service
        // call.
        if (_share is { Shared: true, Url: not null } current)
        {
            then(current);
            return;
        }

        if (_stickiId is not { } id) return;
        // The switch is read on the UI thread before going off it, so the new link gets the right
        // the writer has chosen.
        var allowEdit = _allowEdit.GetActive();
        Run(() => _client.ShareAsync(id, allowEdit),
            result =>
            {
                if (result.IsOk && result.Share is { Shared: true, Url: not null } share)
                {
                    Apply(share);
                    then(share);
                    return;
                }

                // A success that comes back without a usable link is shown as a plain failure
                // rather than as a success.
                ShowReason(result.IsOk
                    ? new ShareResult(ShareOutcome.Failed, null)
                    : result);
            });
    }

    /// <summary>
    /// Runs one call off the UI thread and hands the outcome back only while this
    /// sheet is still showing the Sticki the call was made for, with nothing else in flight.
    /// A call that outlives its sheet finishes and is discarded.
    /// </summary>
    private void Run(Func<Task<ShareResult>> call, Action<ShareResult> onUi)
    {
        // While a call is running, further calls are dropped, not queued; SetBusy also greys out
        // every control that starts one.
        if (_busy) return;
        var generation = _generation;
        SetBusy(true);
        _ = Task.Run(async () =>
        {
            ShareResult result;
            try
            {
                // ConfigureAwait(false) keeps the continuation off the UI thread; the result is
                // only touched inside UiDispatcher.Post.
                result = await call().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // One line, no payload: the exception text can carry request detail.
                DiagnosticLogBuffer.Shared.Add("warning", "share",
                    $"share call threw ({ex.GetType().Name}).");
                result = new ShareResult(ShareOutcome.Failed, null);
            }

            UiDispatcher.Post(() =>
            {
                // On a stale reply busy is not cleared here: Close and Open have already reset it
                // for the sheet as it is now.
                if (generation != _generation) return;     // the sheet closed or switched Stickies
                SetBusy(false);
                onUi(result);
            });
        });
    }

    private void Apply(StickiShare share)
    {
        // The QR belongs to the link it encoded. A regenerated link is another
        // code, so the old one is taken down and asked for again.
        if (_qrBox.Visible && share.Url != _share.Url)
        {
            _qrBox.Visible = false;
            _qrPng = null;
        }

        _share = share;
        // Every confirmed state is handed to the owner, keyed by the Sticki it was read for, so
        // the Sticki outside the sheet matches what is shown.
        if (_stickiId is { } id) _recordState(id, share);
        Paint();
    }

    private void Paint()
    {
        _sharedRow.Visible = _share.Shared;
        _stopButton.Visible = _share.Shared;
        if (!_share.Shared)
        {
            _qrBox.Visible = false;
            _qrPng = null;
            ResetCopyLabel();
        }

        // A Sticki that is not shared always shows the switch off, whatever allow-edit value it
        // carries.
        SetSwitch(_share.Shared && _share.AllowEdit);
    }

    private void SetSwitch(bool on)
    {
        _suppressSwitch = true;
        try
        {
            _allowEdit.SetActive(on);
        }
        finally
        {
            _suppressSwitch = false;
        }

        PaintHelper(on);
    }

    private void PaintHelper(bool allowEdit) =>
        _helperLabel.SetText(allowEdit ? HelperEdit : HelperView);

    /// <summary>
    /// Draws the link's QR code. If the drawing fails the sheet says so
    /// rather than showing an empty square in its place.
    /// </summary>
    private void ShowQr(string url)
    {
        try
        {
            // Two renders: the saved image is drawn at 10 pixels per module, and the one on screen
            // at 8, which PixelSize then scales to 164.
            var png = ShareQr.Png(url, 10);
            var texture = Gdk.Texture.NewFromBytes(
                GLib.Bytes.New(ShareQr.Png(url, QrTexturePixelsPerModule)));
            _qrImage.SetFromPaintable(texture);
            _qrUrlLabel.SetText(url);
            _qrUrlLabel.SetTooltipText(url);
            // The PNG is kept only after both renders succeed, so Save never writes a code that
            // was not shown.
            _qrPng = png;
            _qrBox.Visible = true;
        }
        catch (Exception ex)
        {
            DiagnosticLogBuffer.Shared.Add("warning", "share", $"QR code could not be drawn ({ex.GetType().Name}).");
            SetStatus("Couldn't make the QR code. Try Copy Link instead.");
        }
    }

    /// <summary>Every way a share call does not take: one plain line, and a request to sign in when a write was refused.</summary>
    private void ShowReason(ShareResult result)
    {
        if (result is null) return;
        // NotSynced also asks the owner to sync, or sign in, before the status line shows the
        // reason.
        if (result.Outcome == ShareOutcome.NotSynced) _requestSync();
        SetStatus(result.Reason);
    }

    private void SetStatus(string? text)
    {
        _statusLabel.SetText(text ?? string.Empty);
        // An empty or null text hides the line, so no blank gap is left in the card.
        _statusLabel.Visible = !string.IsNullOrEmpty(text);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _copyLink.Sensitive = !busy;
        _createQr.Sensitive = !busy;
        _stopButton.Sensitive = !busy;
        _allowEdit.Sensitive = !busy;
        _saveImage.Sensitive = !busy;
    }

    /// <summary>
    /// Empty Stickies read <c>Untitled</c> rather than going blank in a sheet
    /// that must say which one it means.
    /// </summary>
    private static string DisplayTitle(Sticki sticki)
    {
        // Priority is title, then the first line of the text, then the attachment's file name; for
        // example "\n  Milk\nEggs" reads "Milk".
        if (!string.IsNullOrWhiteSpace(sticki.Title)) return sticki.Title.Trim();
        if (!string.IsNullOrWhiteSpace(sticki.Text)) return sticki.Text.Trim().Split('\n')[0];
        if (!string.IsNullOrEmpty(sticki.Attachment?.Filename)) return sticki.Attachment.Filename;
        return "Untitled";
    }
}
