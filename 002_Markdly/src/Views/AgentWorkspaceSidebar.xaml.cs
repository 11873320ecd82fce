/*
 * Keeps this sidebar in step with an AgentWorkspaceService and passes user actions back to it.
 * Each Changed event from the bound service re-runs Render, which switches between the
 * empty-folder prompt and the folder bar with its tree, then fills in the spinner, file count and
 * truncation note. Folder picking, the overflow menu and the pin buttons call service methods. Row
 * clicks raise OpenFileRequested or expand folders instead. The handlers that use the service do
 * nothing until Bind has been called.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Markdly.Services;
using Markdly.Utilities;
using MessageBox = System.Windows.MessageBox;

namespace Markdly.Views;

/// <summary>
/// Left-hand workspace sidebar for agent mode: the project folder header, folder switcher,
/// overflow menu, pinned-file section, and the markdown file tree.
/// </summary>
public partial class AgentWorkspaceSidebar : UserControl
{
    /// <summary>
    /// Stays null until Bind is called; Render, PickFolder and the menu and pin handlers return or
    /// skip their calls while it is null.
    /// </summary>
    private AgentWorkspaceService? _service;

    public AgentWorkspaceSidebar()
    {
        InitializeComponent();
    }

    /// <summary>Raised when the user wants to hide the sidebar (the header collapse chevron).</summary>
    public event Action? HideRequested;

    /// <summary>Raised when the user wants to open the file at a node path in the editor.</summary>
    public event Action<string>? OpenFileRequested;

    /// <summary>
    /// Wire the sidebar to the window's workspace service. Safe to call again when the service
    /// is replaced.
    /// </summary>
    public void Bind(AgentWorkspaceService service)
    {
        // Detach from the previous service so its Changed events stop re-rendering this control
        // once it is replaced.
        if (_service is not null)
            _service.Changed -= OnServiceChanged;
        _service = service;
        service.Changed += OnServiceChanged;

        // The favorites list binds straight to the service's collection here; Render only shows or
        // hides its section.
        FavoritesList.ItemsSource = service.Favorites;
        Render();
    }

    private void OnServiceChanged(object? sender, EventArgs e) => Render();

    private void Render()
    {
        if (_service is null) return;

        var hasRoot = !string.IsNullOrEmpty(_service.RootPath);
        EmptyPromptPanel.Visibility = hasRoot ? Visibility.Collapsed : Visibility.Visible;
        FolderBar.Visibility = hasRoot ? Visibility.Visible : Visibility.Collapsed;
        ContentScroll.Visibility = hasRoot ? Visibility.Visible : Visibility.Collapsed;

        // With no root folder only the empty prompt is visible, so the rest of the view is left as
        // is.
        if (!hasRoot) return;

        FolderNameText.Text = _service.RootDisplayName ?? "Folder";
        ScanSpinner.Visibility = _service.IsScanning ? Visibility.Visible : Visibility.Collapsed;
        FavoritesSection.Visibility = _service.Favorites.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (!ReferenceEquals(FileTree.ItemsSource, _service.Tree))
            FileTree.ItemsSource = _service.Tree;

        // When the tree is empty the placeholder reflects the scan state, for example "Scanning…"
        // while IsScanning is true and the no-files message once it is false.
        if (_service.Tree.Count == 0)
        {
            EmptyTreeText.Visibility = Visibility.Visible;
            EmptyTreeText.Text = _service.IsScanning ? "Scanning…" : "No markdown files in this folder.";
            CountHeader.Visibility = Visibility.Collapsed;
        }
        else
        {
            EmptyTreeText.Visibility = Visibility.Collapsed;
            CountHeader.Visibility = Visibility.Visible;
            // Singular wording is used only when FileCount is exactly 1; FileCount 3 gives "3
            // MARKDOWN FILES".
            CountHeader.Text = _service.FileCount == 1 ? "1 MARKDOWN FILE" : $"{_service.FileCount} MARKDOWN FILES";
        }

        if (_service.Truncated)
        {
            TruncationNote.Visibility = Visibility.Visible;
            // When truncated, FileCount is reported as the number shown; FileCount 500 gives
            // "Showing the first 500 files…".
            TruncationNote.Text = $"Showing the first {_service.FileCount} files. Narrow the folder to see everything.";
        }
        else
        {
            TruncationNote.Visibility = Visibility.Collapsed;
        }
    }

    private void Hide_Click(object sender, RoutedEventArgs e) => HideRequested?.Invoke();

    // ----- folder picking -----

    private void ChooseFolder_Click(object sender, RoutedEventArgs e) => PickFolder();

    private void ChangeFolder_Click(object sender, RoutedEventArgs e) => PickFolder();

    /// <summary>Programmatic equivalent of clicking "Change folder" — opens the folder dialog.</summary>
    public void PromptChooseFolder() => PickFolder();

    private void PickFolder()
    {
        // Without a bound service there is nowhere to apply a choice, so no dialog opens.
        if (_service is null) return;

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose your AI working directory",
        };
        if (!string.IsNullOrEmpty(_service.RootPath))
            dialog.InitialDirectory = _service.RootPath;

        // Only a confirmed dialog with a non-blank folder name changes the root; cancelling leaves
        // the current workspace untouched.
        if (dialog.ShowDialog(Window.GetWindow(this)) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
            _service.SetRoot(dialog.FolderName);
    }

    // ----- overflow menu -----

    private void Overflow_Click(object sender, RoutedEventArgs e)
    {
        // The menu opens on a plain click rather than a right-click, positioned against the
        // button; nothing happens if no ContextMenu is attached.
        if (OverflowButton.ContextMenu is { } menu)
        {
            menu.PlacementTarget = OverflowButton;
            menu.IsOpen = true;
        }
    }

    private void RefreshWorkspace_Click(object sender, RoutedEventArgs e) => _service?.Refresh();

    private void Reveal_Click(object sender, RoutedEventArgs e) => _service?.RevealInFileManager();

    private void CloseWorkspace_Click(object sender, RoutedEventArgs e) => _service?.ClearRoot();

    // ----- file rows -----

    private void Row_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A click from an embedded pin button stops there rather than activating the row.
        if (IsFromButton(e.OriginalSource))
            return;

        // Only rows whose DataContext is an AgentFileNode react; any other row is ignored.
        if (sender is not FrameworkElement element || element.DataContext is not AgentFileNode node) return;
        if (node.IsDirectory)
        {
            // Clicking a folder row toggles it, so the whole row is a handle rather than just
            // the chevron.
            if (FindAncestor<TreeViewItem>(element) is { } item)
                item.IsExpanded = !item.IsExpanded;
            return;
        }

        // The sidebar only reports the path; opening the file is left to whoever handles
        // OpenFileRequested.
        OpenFileRequested?.Invoke(node.Path);
    }

    private void PinStar_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not AgentFileNode node) return;
        _service?.ToggleFavorite(node);
    }

    private void FavoriteRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (IsFromButton(e.OriginalSource))
            return;
        // Pinned entries open by their stored path through the same event as tree rows.
        if (sender is FrameworkElement element && element.DataContext is AgentFavorite favorite)
            OpenFileRequested?.Invoke(favorite.Path);
    }

    private void Unpin_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not AgentFavorite favorite) return;
        _service?.RemoveFavorite(favorite);
    }

    private static bool IsFromButton(object original)
    {
        // Walks the visual parents from the click source upward, starting with the source itself.
        // Any Button along the way counts, so a click on content inside a button's template is
        // also caught.
        for (System.Windows.DependencyObject? d = original as System.Windows.DependencyObject; d is not null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
        {
            if (d is Button)
                return true;
        }
        return false;
    }

    private static T? FindAncestor<T>(System.Windows.DependencyObject d) where T : System.Windows.DependencyObject
    {
        // Returns d itself if it is already a T, or null once the walk passes the top of the
        // visual tree without finding one.
        while (d is not null && d is not T)
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        return d as T;
    }

}
