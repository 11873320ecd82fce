/*
 * Shows the signed-in user's cloud screenshots as a paged grid of clickable tiles and handles each
 * tile's open, copy-link, download and delete actions. On load the window refreshes entitlements,
 * then either shows the signed-out panel or resets state and fetches the first page through the
 * sync service. Each page is appended to both the summary list and the tile grid, and the returned
 * cursor drives the Load more button. A generation counter, bumped on every reset, lets late
 * results from an earlier load be dropped. Four panels share one content area, and exactly one is
 * made visible at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using NorlaTo.Models;
using NorlaTo.Services;
using NorlaTo.Utilities;
using NorlaTo.Views.Markup;

namespace NorlaTo.Views.Library;

/// <summary>
/// Everything the user has uploaded to the cloud, shown as thumbnail
/// tiles. Clicking a tile opens the captured image in the markup editor
/// so a user can annotate / re-share something they captured earlier;
/// the tile's context menu copies a share link, downloads or deletes it.
/// </summary>
public partial class LibraryWindow : Window
{
    private readonly AppSettings _settings;
    private readonly SyncService? _syncService;
    private readonly FileService _fileService;
    private readonly LicenseService? _licenseService;
    private readonly DeviceService? _deviceService;
    private readonly HotkeyService? _hotkeyService;
    private readonly CloudMappingStore? _cloudMappingStore;

    /// <summary>
    /// Holds the summaries behind the tiles currently shown, kept in step with the Tiles items so
    /// counts and the empty state can be read from it.
    /// </summary>
    private readonly List<ScreenshotSummary> _screenshots = new();
    /// <summary>
    /// Paging cursor returned by the last page. It is null before the first fetch, and null or
    /// empty when there are no further pages.
    /// </summary>
    private string? _nextCursor;
    /// <summary>
    /// Set while a page request is in flight, so overlapping fetches are refused.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Incremented by each reset so a fetch can tell whether a newer load has replaced it while it
    /// was awaiting.
    /// </summary>
    private int _generation;

    public LibraryWindow(
        AppSettings settings,
        SyncService? syncService,
        FileService fileService,
        LicenseService? licenseService,
        DeviceService? deviceService,
        HotkeyService? hotkeyService,
        CloudMappingStore? cloudMappingStore = null)
    {
        _settings = settings;
        _syncService = syncService;
        _fileService = fileService;
        _licenseService = licenseService;
        _deviceService = deviceService;
        _hotkeyService = hotkeyService;
        _cloudMappingStore = cloudMappingStore;

        InitializeComponent();

        PreviewKeyDown += OnKeyDown;
        // Sign-in is only decided after the refresh, because IsSignedIn also needs an active
        // entitlement and not just a session.
        Loaded += async (_, _) =>
        {
            // Every load re-pulls the entitlement snapshot first, so a
            // freshly purchased / expired plan is reflected on open.
            if (_licenseService!.Auth.HasValidSession)
            {
                await _licenseService.RefreshEntitlementsAsync();
            }

            if (IsSignedIn())
            {
                await LoadInitialAsync();
            }
            else
            {
                ShowPanel(SignedOutPanel);
            }
        };
    }

    // --- Sign-in state ---

    private bool IsSignedIn()
    {
        // Both a valid session and an active entitlement are required; a session whose plan has
        // lapsed counts as signed out here.
        return _licenseService!.Auth.HasValidSession &&
               _licenseService.Auth.HasActiveEntitlement;
    }

    // --- Loading ---

    private async Task LoadInitialAsync()
    {
        // Without a sync service there is nothing to list, so the window falls back to the
        // signed-out panel.
        if (_syncService is null)
        {
            ShowPanel(SignedOutPanel);
            return;
        }

        // Resets paging to the first page. _loading is cleared so the new fetch is not blocked by
        // an older one that is still awaiting; that older fetch is discarded by the generation
        // check.
        _screenshots.Clear();
        Tiles.Items.Clear();
        LoadMoreButton.Visibility = Visibility.Collapsed;
        _nextCursor = null;
        _generation++;
        _loading = false;

        ShowPanel(LoadingPanel);
        await FetchPageAsync();
    }

    private async Task FetchPageAsync()
    {
        // Drops the call while a page is still in flight, so a double-clicked Load more can't
        // append the same page twice.
        if (_syncService is null || _loading) return;
        // The generation is captured before the await so a Refresh during the request can be
        // detected afterwards.
        _loading = true;
        var generation = _generation;
        StatusLabel.Text = "Loading…";

        try
        {
            // Requests up to 50 summaries starting from the cursor; a null cursor asks for the
            // first page.
            var result = await _syncService.ListScreenshotsAsync(_nextCursor, 50);
            // A newer load started while this request was pending, so its results are dropped
            // rather than mixed into the fresh grid.
            if (generation != _generation) return;
            // A null result means the request failed. Tiles that are already loaded stay in place,
            // and the empty panel is only shown when nothing has loaded yet.
            if (result is null)
            {
                StatusLabel.Text = "Couldn't load library. Check your connection and try Refresh.";
                if (_screenshots.Count == 0)
                {
                    ShowPanel(EmptyPanel);
                    EmptyPanelText("Couldn't reach the cloud right now.", "Check your connection and tap Refresh. Your local screenshots are always safe.");
                }
                return;
            }

            _screenshots.AddRange(result.Screenshots);

            foreach (var s in result.Screenshots) AddTile(s);

            // An empty or missing cursor hides Load more, which ends paging.
            _nextCursor = result.NextCursor;
            LoadMoreButton.Visibility = string.IsNullOrEmpty(_nextCursor)
                ? Visibility.Collapsed
                : Visibility.Visible;

            if (_screenshots.Count == 0)
            {
                ShowPanel(EmptyPanel);
                EmptyPanelText(
                    "No screenshots yet",
                    "Take a screenshot with PrintScreen.ly and it will appear here as soon as it's uploaded.");
            }
            else
            {
                ShowPanel(GridScroller);
            }

            // Builds the count label with a plural suffix, for example 1 gives "1 screenshot" and
            // 3 gives "3 screenshots".
            StatusLabel.Text = $"{_screenshots.Count} screenshot{(_screenshots.Count == 1 ? "" : "s")}";
            FooterLabel.Text = $"Signed in as {AccountDisplay()}";
        }
        finally
        {
            // A stale fetch leaves the flag alone, because by now it belongs to the newer load's
            // request.
            if (generation == _generation) _loading = false;
        }
    }

    private void EmptyPanelText(string title, string body)
    {
        // Expects EmptyPanel's first child to be a StackPanel whose first two children are the
        // heading and body TextBlocks; any other layout leaves the text unchanged.
        if (EmptyPanel.Children.Count == 0) return;
        if (EmptyPanel.Children[0] is not StackPanel stack) return;
        if (stack.Children.Count < 2) return;
        if (stack.Children[0] is TextBlock heading) heading.Text = title;
        if (stack.Children[1] is TextBlock paragraph) paragraph.Text = body;
    }

    /// <summary>
    /// Collapses every panel except the target. Passing an element that is not one of the four
    /// hides all of them.
    /// </summary>
    private void ShowPanel(UIElement target)
    {
        SignedOutPanel.Visibility = target == SignedOutPanel ? Visibility.Visible : Visibility.Collapsed;
        LoadingPanel.Visibility = target == LoadingPanel ? Visibility.Visible : Visibility.Collapsed;
        EmptyPanel.Visibility = target == EmptyPanel ? Visibility.Visible : Visibility.Collapsed;
        GridScroller.Visibility = target == GridScroller ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Tiles ---

    private void AddTile(ScreenshotSummary summary)
    {
        // The thumbnail takes 132 of the card's 182 pixels of height, which leaves room for the
        // caption and size lines below it.
        var thumb = new Image
        {
            Stretch = System.Windows.Media.Stretch.UniformToFill,
            Width = 220,
            Height = 132,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        RenderOptions.SetBitmapScalingMode(thumb, BitmapScalingMode.HighQuality);

        var caption = new TextBlock
        {
            Text = !string.IsNullOrEmpty(summary.FileName) ? summary.FileName : summary.Id,
            FontSize = 11,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFB5B5BD")),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(8, 4, 8, 6),
        };
        var meta = new TextBlock
        {
            Text = $"{summary.Width} × {summary.Height}",
            FontSize = 10,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF787880")),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            Margin = new Thickness(8, 0, 8, 0),
        };

        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        stack.Children.Add(thumb);
        stack.Children.Add(caption);
        stack.Children.Add(meta);

        // Tag carries the summary so DeleteAsync can later find this card by Id.
        var card = new Button
        {
            Style = (Style)FindResource("TileButtonStyle"),
            Width = 220,
            Height = 182,
            Margin = new Thickness(0, 0, 12, 12),
            Content = stack,
            Tag = summary,
            ContextMenu = BuildTileContextMenu(summary),
        };
        // Each handler captures this tile's summary, so every action works on the screenshot that
        // was clicked.
        card.Click += async (_, _) => await OpenInEditorAsync(summary);

        Tiles.Items.Add(card);

        // Kick off the thumbnail fetch after the tile lands so the
        // grid shows up immediately; the Image control with no source
        // paints as transparent until the bytes come back.
        _ = LoadThumbnailAsync(summary.Id, thumb);
    }

    /// <summary>
    /// Builds a separate menu for each tile. Delete sits behind a separator, away from the
    /// non-destructive actions.
    /// </summary>
    private ContextMenu BuildTileContextMenu(ScreenshotSummary summary)
    {
        var menu = new ContextMenu
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF27272A")),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFAFAFA")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF3F3F46")),
            BorderThickness = new Thickness(1),
        };

        var copyLink = new MenuItem
        {
            Header = "Copy link",
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFAFAFA")),
        };
        copyLink.Click += async (_, _) => await CopyShareLinkAsync(summary);

        var download = new MenuItem
        {
            Header = "Download…",
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFAFAFA")),
        };
        download.Click += async (_, _) => await DownloadAsync(summary);

        var delete = new MenuItem
        {
            Header = "Delete",
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFAFAFA")),
        };
        delete.Click += async (_, _) => await DeleteAsync(summary);

        menu.Items.Add(copyLink);
        menu.Items.Add(download);
        menu.Items.Add(new Separator());
        menu.Items.Add(delete);

        return menu;
    }

    /// <summary>
    /// Any failure, or empty bytes, leaves the tile without an image. Nothing is reported to the
    /// user and the grid keeps working.
    /// </summary>
    private async Task LoadThumbnailAsync(string screenshotId, Image target)
    {
        if (_syncService is null) return;
        try
        {
            var bytes = await _syncService.FetchThumbnailAsync(screenshotId);
            if (bytes is null || bytes.Length == 0) return;
            // Sets the image source on the UI thread, because the continuation after the fetch may
            // not be running there.
            await Dispatcher.InvokeAsync(() =>
            {
                // Undecodable bytes throw from BitmapSourceFromBytes; the error is caught here so
                // one bad thumbnail does not affect the others.
                try
                {
                    var bitmap = BitmapSourceFromBytes(bytes);
                    target.Source = bitmap;
                }
                catch (Exception)
                {
                }
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Decodes PNG or JPEG bytes into a frozen bitmap. It throws if the data is not a readable
    /// image, so callers wrap it in try/catch.
    /// </summary>
    private static BitmapSource BitmapSourceFromBytes(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var decoded = new BitmapImage();
        decoded.BeginInit();
        // OnLoad makes EndInit read the whole stream at once, which is what allows the using block
        // to dispose the stream when the method returns.
        decoded.CacheOption = BitmapCacheOption.OnLoad;
        decoded.StreamSource = stream;
        decoded.EndInit();
        // Freezing makes the bitmap read-only, so it can be used from any thread and by any
        // control.
        decoded.Freeze();
        return decoded;
    }

    // --- Tile actions ---

    private async Task OpenInEditorAsync(ScreenshotSummary summary)
    {
        if (_syncService is null) return;
        StatusLabel.Text = "Opening…";
        try
        {
            // Fetches the full-size image instead of reusing the thumbnail, so the editor works at
            // the original resolution.
            var bytes = await _syncService.FetchImageAsync(summary.Id);
            if (bytes is null || bytes.Length == 0)
            {
                MessageBox.Show(
                    "Couldn't load that screenshot. Check your connection and try again.",
                    "Library",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var source = BitmapSourceFromBytes(bytes);

            var saveDir = StoragePath.NormalizeUserSaveDirectoryOrDefault(_settings.SavePath);
            // Builds the editor's file path inside the user's save directory from the cloud file
            // name, with Id plus ".png" as the fallback name.
            var filePath = StoragePath.CombineUnderDirectory(saveDir, summary.FileName, summary.Id + ".png");

            // Passing the screenshot Id lets the editor link its work to this cloud item. Setting
            // Owner to null keeps the editor open independently of this window.
            var editor = new MarkupEditorWindow(
                source,
                filePath,
                _settings,
                _fileService,
                _syncService,
                _cloudMappingStore,
                screenshotId: summary.Id)
            {
                Owner = null,
            };
            editor.Show();
            editor.Activate();
        }
        catch (Exception)
        {
            MessageBox.Show(
                "Couldn't open that screenshot. Try again in a moment.",
                "Library",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success, failure and early return alike, so the status line always goes back
            // to the screenshot count.
            StatusLabel.Text = $"{_screenshots.Count} screenshot{(_screenshots.Count == 1 ? "" : "s")}";
        }
    }

    private async Task CopyShareLinkAsync(ScreenshotSummary summary)
    {
        if (_syncService is null) return;
        StatusLabel.Text = "Creating share link…";
        var url = await _syncService.CreateShareLinkAsync(summary.Id);
        // A null or empty URL is treated as failure.
        if (string.IsNullOrEmpty(url))
        {
            MessageBox.Show(
                "Couldn't create a share link. Try again in a moment.",
                "Library",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            StatusLabel.Text = "Share link failed.";
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(url);
            StatusLabel.Text = "Share link copied to clipboard.";
        }
        catch
        {
            // The clipboard can be locked by another app; surface the
            // URL in a dialog so the user can still copy it.
            MessageBox.Show(
                $"Share link: {url}",
                "Share",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// The save location is asked for before anything is downloaded, so a cancelled dialog never
    /// triggers a fetch.
    /// </summary>
    private async Task DownloadAsync(ScreenshotSummary summary)
    {
        if (_syncService is null) return;

        // Suggest the captured file name and let the user pick where to
        // save it; cancel = abort.
        var defaultDir = StoragePath.NormalizeUserSaveDirectoryOrDefault(_settings.SavePath);
        var dialog = new SaveFileDialog
        {
            Title = "Download screenshot",
            Filter = "PNG Image (*.png)|*.png|JPEG Image (*.jpg;*.jpeg)|*.jpg;*.jpeg",
            DefaultExt = ".png",
            FileName = StoragePath.SanitizeLeafName(summary.FileName, summary.Id + ".png"),
            InitialDirectory = Directory.Exists(defaultDir)
                ? defaultDir
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (dialog.ShowDialog(this) != true) return;

        StatusLabel.Text = "Downloading…";
        var bytes = await _syncService.FetchImageAsync(summary.Id);
        if (bytes is null || bytes.Length == 0)
        {
            MessageBox.Show(
                "Couldn't fetch the image bytes. Try again in a moment.",
                "Library",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            StatusLabel.Text = "Download failed.";
            return;
        }

        try
        {
            // OpenFile creates or overwrites the chosen file. The bytes are written exactly as
            // received, without re-encoding them to match the chosen extension.
            using var output = dialog.OpenFile();
            await output.WriteAsync(bytes);
            StatusLabel.Text = $"Saved to {dialog.FileName}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to save: {ex.Message}",
                "Library",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async Task DeleteAsync(ScreenshotSummary summary)
    {
        if (_syncService is null) return;

        // The prompt shows the file name, or the Id when the name is empty, so the user can
        // confirm which item is being removed.
        var result = MessageBox.Show(
            $"Delete this screenshot from the cloud? This can't be undone.\n\n{(string.IsNullOrEmpty(summary.FileName) ? summary.Id : summary.FileName)}",
            "Delete screenshot",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (result != MessageBoxResult.OK) return;

        StatusLabel.Text = "Deleting…";
        if (!await _syncService.DeleteScreenshotAsync(summary.Id))
        {
            MessageBox.Show(
                "Couldn't delete. Try again in a moment.",
                "Library",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            StatusLabel.Text = "Delete failed.";
            return;
        }

        // The local list and the grid are only updated after the server confirms the delete, so a
        // failed delete leaves both as they were.
        _screenshots.RemoveAll(s => s.Id == summary.Id);
        // Strip the deleted card out without re-fetching the whole
        // page — keeps scroll position stable and avoids a flicker.
        for (var i = Tiles.Items.Count - 1; i >= 0; i--)
        {
            if (Tiles.Items[i] is Button btn && btn.Tag is ScreenshotSummary s && s.Id == summary.Id)
            {
                Tiles.Items.RemoveAt(i);
            }
        }

        // Switches to the empty panel when the last tile goes. The paging cursor is left
        // unchanged.
        if (_screenshots.Count == 0)
        {
            ShowPanel(EmptyPanel);
            EmptyPanelText(
                "No screenshots yet",
                "Take a screenshot with PrintScreen.ly and it will appear here as soon as it's uploaded.");
        }

        StatusLabel.Text = $"{_screenshots.Count} screenshot{(_screenshots.Count == 1 ? "" : "s")}";
    }

    // --- Header / footer wiring ---

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Sign-in is checked again here because a session or entitlement can lapse while the
        // window is open.
        if (!IsSignedIn())
        {
            ShowPanel(SignedOutPanel);
            return;
        }
        // Starting a new load bumps the generation, which discards any page still in flight.
        await LoadInitialAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // Opens Settings as a standalone dialog window.
    private void OpenSettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var settingsWindow = new Views.SettingsWindow(
                _settings,
                _licenseService,
                _deviceService,
                _hotkeyService,
                _syncService);
            // ShowDialog blocks until Settings closes, so the sign-in check that follows sees
            // whatever state the user left.
            settingsWindow.ShowDialog();
            // After Settings closes, re-pull the cloud library so the grid
            // reflects whichever auth state the user left them in.
            if (IsSignedIn()) _ = LoadInitialAsync();
        }
        catch (Exception)
        {
        }
    }

    private async void LoadMoreButton_Click(object sender, RoutedEventArgs e)
    {
        // With no cursor there is no next page, so the click is ignored.
        if (string.IsNullOrEmpty(_nextCursor)) return;
        await FetchPageAsync();
    }

    /// <summary>
    /// Attached through PreviewKeyDown, so Escape closes the window even when a focused child
    /// control would otherwise handle the key.
    /// </summary>
    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Prefers the email, then the account Id, then a fixed label, so the footer never shows a
    /// blank name.
    /// </summary>
    private string AccountDisplay()
    {
        var auth = _licenseService!.Auth;
        if (!string.IsNullOrWhiteSpace(auth.Email)) return auth.Email;
        if (!string.IsNullOrWhiteSpace(auth.TaldaToId)) return auth.TaldaToId;
        return "TaldaTo";
    }
}
