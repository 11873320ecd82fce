using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TaldaTo.ReviewMode;

namespace GalviRex.ReviewMode;

/// <summary>
/// The review panel: one window for everything — the body, the title, the lane, the kind, the
/// pictures, the pins. WPF controls only — the state lives in <see cref="ReviewModeSession"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ReviewPanelWindow : Window
{
    internal const string AddPins = "Add Pins";
    internal const string MorePins = "More Pins";

    private readonly ReviewModeSession session;
    private readonly WpfReviewWindowHost host;
    // Set for the whole of Refresh, so change handlers skip pushing the panel's own writes back.
    private bool refreshing;
    /// <summary>
    /// Set once the window is closing, by its frame or by CloseQuietly. It keeps the Closing
    /// handler and CloseQuietly from running their work twice.
    /// </summary>
    private bool quiet;
    private IReadOnlyList<Guid> shownPins = [];
    private IReadOnlyList<Guid> shownImages = [];
    /// <summary>
    /// Starts at -1 so the first RefreshImages always rebuilds, whatever the session's pending
    /// count is.
    /// </summary>
    private int shownPending = -1;
    private ReviewNotice? shownNotice;

    private readonly StackPanel noticeRow = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
    private readonly TextBox titleBox = new();
    private readonly TextBox body = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 110, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock limitLine = new() { Text = ReviewModeLimit.BodyTooLong.Message, Visibility = Visibility.Collapsed };
    private readonly WrapPanel thumbnails = new();
    private readonly StackPanel pinList = new();
    private readonly RadioButton[] kinds;
    private readonly ComboBox lane = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Button pinButton = new() { Content = AddPins };
    private readonly Button sendButton = new() { Content = "Send", IsDefault = false, ToolTip = "Send (Ctrl+Enter)" };
    private readonly TextBlock sending = new() { Text = "Sending…", Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };

    internal ReviewPanelWindow(ReviewModeSession session, WpfReviewWindowHost host, Window? window, FrameworkElement? anchor)
    {
        this.session = session;
        this.host = host;
        Title = "Send a Review";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = host.Palette.Background;
        Foreground = host.Palette.Text;
        // WPF refuses an Owner that has never been shown, so a window that is not yet loaded
        // leaves the panel unowned.
        if (window is { IsLoaded: true }) Owner = window;
        // Must follow the Owner assignment, because Place reads Owner to choose between centring
        // on the owner and centring on the screen.
        Place(window, anchor);

        titleBox.TextChanged += (_, _) => { if (!refreshing) session.SetTitle(titleBox.Text); };
        body.TextChanged += (_, _) => { if (!refreshing) session.SetText(body.Text); };
        body.PreviewKeyDown += OnBodyKey;
        limitLine.Foreground = host.Palette.Accent;
        kinds = Enum.GetValues<ReviewKind>().Select(kind =>
        {
            var button = new RadioButton { Content = kind.Label(), GroupName = "kind", Margin = new Thickness(0, 0, 14, 0), Foreground = host.Palette.Text };
            button.Checked += (_, _) => { if (!refreshing) session.SetKind(kind); };
            return button;
        }).ToArray();
        // The rows follow enum order, so a selected index casts straight to a ReviewLane and back.
        foreach (var value in Enum.GetValues<ReviewLane>()) lane.Items.Add(value.Label());
        lane.SelectionChanged += (_, _) => { if (!refreshing && lane.SelectedIndex >= 0) session.SetLane((ReviewLane)lane.SelectedIndex); };
        pinButton.Click += (_, _) => session.StartPinMode();
        sendButton.Click += (_, _) => session.Send();
        sendButton.Background = host.Palette.Accent;
        sendButton.Foreground = host.Palette.OnAccent;
        var close = new Button { Content = "Close", IsCancel = true };
        close.Click += (_, _) => session.Close();

        var actions = new DockPanel { Margin = new Thickness(0, 6, 0, 0), LastChildFill = false };
        actions.Children.Add(pinButton);
        foreach (var item in new FrameworkElement[] { sendButton, close, sending })
        {
            DockPanel.SetDock(item, Dock.Right);
            item.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(item);
        }
        var kindRow = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kind in kinds) kindRow.Children.Add(kind);
        var content = new StackPanel { Margin = new Thickness(14) };
        foreach (var part in new UIElement[] { noticeRow, titleBox, body, limitLine, thumbnails, pinList, kindRow, lane, actions })
        {
            if (part is FrameworkElement element && part != actions) element.Margin = new Thickness(0, 0, 0, 10);
            content.Children.Add(part);
        }
        Content = content;
        // Closing the window by its frame closes the panel in the session; CloseQuietly does not.
        // The flag is set first, so the host's CloseQuietly during session.Close is a no-op.
        Closing += (_, _) =>
        {
            if (quiet) return;
            quiet = true;
            session.Close();
        };
        Refresh();
    }

    private void Place(Window? window, FrameworkElement? anchor)
    {
        // A popover opens under its anchor; anything else centres on the window, or the screen.
        if (anchor is { IsVisible: true })
        {
            // PointToScreen gives device pixels, while Left and Top take device-independent units.
            // For example, a point at Y 900 at 150% scaling becomes Top 600.
            var at = anchor.PointToScreen(new Point(0, anchor.ActualHeight));
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(anchor);
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = at.X / dpi.DpiScaleX;
            Top = at.Y / dpi.DpiScaleY;
        }
        else WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
    }

    // Ctrl+Enter sends; Ctrl+V takes a picture when the clipboard holds one and no text.
    private void OnBodyKey(object sender, KeyEventArgs e)
    {
        // Only Control alone counts. Ctrl+Shift+Enter, for example, falls through to the box as
        // usual.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.Enter) { e.Handled = true; session.Send(); }
        else if (e.Key == Key.V && !session.IsSending && !Clipboard.ContainsText() && Clipboard.ContainsImage()
            && Clipboard.GetImage() is { } picture)
        {
            e.Handled = true;
            session.AddPastedImage(WpfImageCodec.FromBitmapSource(picture));
        }
    }

    /// <summary>Closes the window without telling the session, which already moved on.</summary>
    internal void CloseQuietly()
    {
        // A window already closing (by its frame) must not be closed again.
        if (quiet) return;
        quiet = true;
        Close();
    }

    internal void Refresh()
    {
        // The flag stays set until the finally block, so every write below leaves the session
        // untouched.
        refreshing = true;
        try
        {
            var draft = session.Draft;
            var locked = session.IsSending;
            // Written only when it differs, so the caret survives refreshes that change nothing.
            if (titleBox.Text != draft.Title) titleBox.Text = draft.Title;
            if (body.Text != draft.Text) body.Text = draft.Text;
            titleBox.IsReadOnly = body.IsReadOnly = locked;
            limitLine.Visibility = draft.Text.Length > ReviewModeLimit.MaxBodyCharacters ? Visibility.Visible : Visibility.Collapsed;
            foreach (var (button, kind) in kinds.Zip(Enum.GetValues<ReviewKind>()))
            {
                // Only the matching button is checked; the shared GroupName unchecks the others.
                if (kind == draft.Kind) button.IsChecked = true;
                button.IsEnabled = !locked;
            }
            lane.Visibility = session.IsTeam ? Visibility.Visible : Visibility.Collapsed;
            // Set even while the lane is hidden, so it is already correct when the session becomes
            // a team one.
            lane.SelectedIndex = (int)draft.Lane;
            lane.IsEnabled = !locked;
            RefreshNotice();
            RefreshImages(draft, locked);
            RefreshPins(draft, locked);
            // Affects only the tooltip. Whether pinning is allowed comes from CanStartPinMode.
            var hasWindow = session.Presentation.WindowId is { } id && host.HasWindow(id);
            pinButton.Content = draft.Pins.Count == 0 ? AddPins : MorePins;
            pinButton.IsEnabled = session.CanStartPinMode;
            pinButton.ToolTip = hasWindow ? "Click spots in the window to number them. Esc when you're done." : "Open a window to pin it";
            sendButton.IsEnabled = session.CanSend;
            sending.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { refreshing = false; }
    }

    private void RefreshNotice()
    {
        var notice = session.Notice;
        // An unchanged notice keeps its row, so the text and link are not rebuilt on every
        // refresh.
        if (Equals(notice, shownNotice)) return;
        shownNotice = notice;
        noticeRow.Children.Clear();
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 360 };
        switch (notice)
        {
            case ReviewNotice.Filed filed:
                text.Inlines.Add(filed.Item.Confirmation(session.AppName, filed.Sent));
                // Only an https link to the filed item is offered.
                if (filed.Item.Url is { Scheme: "https" } url)
                {
                    var link = new Hyperlink(new Run("Open")) { NavigateUri = url };
                    // Opens the item through the shell, which hands the https address to the
                    // default browser.
                    link.RequestNavigate += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
                    text.Inlines.Add(" ");
                    text.Inlines.Add(link);
                }
                break;
            case ReviewNotice.Failed failed:
                text.Text = failed.Message;
                break;
        }
        noticeRow.Children.Add(text);
        // A null notice still leaves an empty TextBlock in the row, but the row is collapsed.
        noticeRow.Visibility = notice is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RefreshImages(ReviewDraft draft, bool locked)
    {
        List<Guid> ids = [.. draft.Images.Select(i => i.Id)];
        // Rebuilt when the picture list or the pending count changes, so "Adding…" appears and
        // disappears with uploads.
        if (!ids.SequenceEqual(shownImages) || shownPending != session.PendingImages)
        {
            shownImages = ids;
            shownPending = session.PendingImages;
            thumbnails.Children.Clear();
            foreach (var image in draft.Images)
            {
                var cell = new Grid { Width = 64, Height = 48, Margin = new Thickness(0, 0, 8, 0) };
                if (session.Store is { } store)
                    cell.Children.Add(new Image { Stretch = System.Windows.Media.Stretch.UniformToFill, Source = new BitmapImage(new Uri(store.ImagePath(image))) });
                var remove = new Button { Content = "✕", HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, ToolTip = "Remove picture" };
                var id = image.Id;
                remove.Click += (_, _) => session.RemoveImage(id);
                cell.Children.Add(remove);
                thumbnails.Children.Add(cell);
            }
            if (session.PendingImages > 0) thumbnails.Children.Add(new TextBlock { Text = "Adding…", Foreground = host.Palette.SecondaryText });
        }
        thumbnails.IsEnabled = !locked;
        thumbnails.Visibility = thumbnails.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshPins(ReviewDraft draft, bool locked)
    {
        List<Guid> ids = [.. draft.Pins.Select(p => p.Id)];
        // Rows are rebuilt only when the pins change, so an entry being typed in keeps focus.
        if (!ids.SequenceEqual(shownPins))
        {
            shownPins = ids;
            pinList.Children.Clear();
            for (var index = 0; index < draft.Pins.Count; index++)
            {
                var pin = draft.Pins[index];
                // Numbers shown to the person start at 1. The first pin is "1".
                var number = (index + 1).ToString(CultureInfo.InvariantCulture);
                // Tag carries the pin id, which the sync loop below uses to match each row back to
                // its pin.
                var entry = new TextBox { Text = pin.Text, Tag = pin.Id, ToolTip = "About this spot (optional)" };
                var id = pin.Id;
                entry.TextChanged += (_, _) => { if (!refreshing) session.SetPinText(id, entry.Text); };
                var remove = new Button { Content = "−", ToolTip = $"Remove pin {number}", Margin = new Thickness(8, 0, 0, 0) };
                remove.Click += (_, _) => session.RemovePin(id);
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                row.Children.Add(new TextBlock { Text = number, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = host.Palette.Accent });
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                row.Children.Add(entry);
                pinList.Children.Add(row);
            }
        }
        // Runs on every refresh, including when nothing was rebuilt, so text changed in the
        // session reaches existing rows. The ids here equal shownPins, so every tag has a pin in
        // the draft and First finds it.
        foreach (var row in pinList.Children.OfType<DockPanel>())
        {
            var entry = row.Children.OfType<TextBox>().First();
            var pin = draft.Pins.First(p => p.Id == (Guid)entry.Tag);
            // Written only when it differs, so the caret in an entry being typed in is not reset.
            if (entry.Text != pin.Text) entry.Text = pin.Text;
            row.IsEnabled = !locked;
        }
        pinList.Visibility = draft.Pins.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
