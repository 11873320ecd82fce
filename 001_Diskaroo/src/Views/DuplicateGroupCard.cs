/*
 * Shows one group of duplicate files as a bordered card: a header with copy count, size and a
 * trash button, and below it one row per copy with a checkbox and a reveal button. Checkbox events
 * keep the set of selected file IDs current, and each change refreshes the trash button's
 * visibility and label. Pressing the button passes the selected files, along with the card itself,
 * to the callback the caller supplied. The constructor must fill the default selection before the
 * rows are built, and create both the row panel and the button before the first UpdateTrashButton
 * call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Diskaroo.Models;
using Diskaroo.Services;
using Diskaroo.Utilities;

namespace Diskaroo.Views;

/// <summary>
/// One content-group in the duplicates list: a header (size + "Trash N"), a compact checkbox
/// list of every copy, and a Reveal button per row.
/// </summary>
internal class DuplicateGroupCard : Border
{
    private readonly DuplicateGroup _group;
    /// <summary>
    /// Called with this card and the chosen files; the card deletes nothing itself.
    /// </summary>
    private readonly Action<DuplicateGroupCard, IReadOnlyList<FileNode>> _onTrash;
    /// <summary>
    /// Selection is tracked by file ID rather than by checkbox, so it is the single state shared by
    /// the row checkboxes, the button label and the click handler.
    /// </summary>
    private readonly HashSet<string> _selectedIds = new();
    private readonly StackPanel _fileListPanel;
    private readonly TextBlock _trashButtonLabel;
    private readonly Button _trashButton;
    private bool _expanded = true;
    private readonly TextBlock _chevron;

    public DuplicateGroupCard(DuplicateGroup group, Action<DuplicateGroupCard, IReadOnlyList<FileNode>> onTrash)
    {
        _group = group;
        _onTrash = onTrash;

        // Default selection = every copy except the first ("keep the first" — a starting point
        // the user can freely change; nothing is actually chosen until they press Trash).
        foreach (var f in group.Files.Skip(1))
            _selectedIds.Add(f.Id);

        // The hard-coded colours are used only when FindDynamicBrush returns null, that is, when
        // there is no current Application or the key is absent.
        Background = FindDynamicBrush("SurfaceElevatedBrush") ?? new SolidColorBrush(Color.FromArgb(0xFF, 0x20, 0x27, 0x2F));
        BorderBrush = FindDynamicBrush("BorderBrush") ?? new SolidColorBrush(Color.FromArgb(0xFF, 0x33, 0x3A, 0x44));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Margin = new Thickness(0, 0, 0, 8);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Header row.
        var header = new Grid { Margin = new Thickness(12) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _chevron = new TextBlock
        {
            Text = "\uE70D", // ChevronDown
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Foreground = FindDynamicBrush("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Only the chevron glyph reacts to clicks; the title text does not toggle the card.
        _chevron.MouseDown += (_, _) => ToggleExpanded();
        Grid.SetColumn(_chevron, 0);
        header.Children.Add(_chevron);

        var titleStack = new StackPanel();
        titleStack.Children.Add(new TextBlock
        {
            Text = $"{group.Files.Count} copies · {SizeFormatter.Format(group.SizeBytes)} each",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = FindDynamicBrush("TextBrush"),
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = SizeFormatter.Format(group.BytesWasted) + " recoverable",
            FontSize = 11,
            Foreground = FindDynamicBrush("AccentBrush"),
            Margin = new Thickness(0, 2, 0, 0),
        });
        Grid.SetColumn(titleStack, 1);
        header.Children.Add(titleStack);

        _trashButton = new Button
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(10, 5, 10, 5),
            Background = new SolidColorBrush(Color.FromArgb(0xFF, 0xDC, 0x26, 0x26)),
            Foreground = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0xDC, 0x26, 0x26)),
            BorderThickness = new Thickness(1),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
        };
        _trashButtonLabel = new TextBlock();
        _trashButton.Content = _trashButtonLabel;
        _trashButton.Click += OnTrashClick;
        Grid.SetColumn(_trashButton, 2);
        header.Children.Add(_trashButton);

        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // File list.
        _fileListPanel = new StackPanel { Margin = new Thickness(12, 0, 12, 12) };
        // Must run after the default selection above, because BuildRow reads _selectedIds to set
        // each checkbox's initial state.
        BuildFileRows();
        Grid.SetRow(_fileListPanel, 1);
        root.Children.Add(_fileListPanel);

        Child = root;
        // Sets the initial label, e.g. "Trash 2" for a three-copy group. A one-copy group starts
        // with nothing selected, so its button starts collapsed.
        UpdateTrashButton();
    }

    private void BuildFileRows()
    {
        // Clearing first means a second call replaces the rows instead of appending a duplicate
        // set.
        _fileListPanel.Children.Clear();
        foreach (var file in _group.Files)
            _fileListPanel.Children.Add(BuildRow(file));
    }

    private UIElement BuildRow(FileNode file)
    {
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var check = new CheckBox
        {
            IsChecked = _selectedIds.Contains(file.Id),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // The handlers are attached after IsChecked is initialised, so building a row fires
        // neither of them. HashSet Add and Remove ignore repeats, so the count stays equal to the
        // number of distinct checked IDs.
        check.Checked += (_, _) => { _selectedIds.Add(file.Id); UpdateTrashButton(); };
        check.Unchecked += (_, _) => { _selectedIds.Remove(file.Id); UpdateTrashButton(); };
        Grid.SetColumn(check, 0);
        row.Children.Add(check);

        var nameStack = new StackPanel();
        nameStack.Children.Add(new TextBlock
        {
            Text = file.Name,
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            Foreground = FindDynamicBrush("TextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        nameStack.Children.Add(new TextBlock
        {
            Text = AbbreviatePath(Path.GetDirectoryName(file.Path) ?? ""),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 10,
            Foreground = FindDynamicBrush("TextSecondaryBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(nameStack, 1);
        row.Children.Add(nameStack);

        var reveal = new Button
        {
            Content = new TextBlock
            {
                Text = "\uE8A7", // OpenInNewWindow
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 11,
                Foreground = FindDynamicBrush("TextSecondaryBrush"),
            },
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(6),
            ToolTip = "Reveal in Explorer",
        };
        reveal.Click += (_, _) => RevealInExplorer(file.Path);
        Grid.SetColumn(reveal, 2);
        row.Children.Add(reveal);

        return row;
    }

    private void UpdateTrashButton()
    {
        var count = _selectedIds.Count;
        _trashButton.IsEnabled = count > 0;
        // With nothing selected the button is collapsed as well as disabled, so the bare "Trash"
        // label is only ever set while the button is hidden.
        _trashButton.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _trashButtonLabel.Text = count > 0 ? $"Trash {count}" : "Trash";
    }

    private void OnTrashClick(object sender, RoutedEventArgs e)
    {
        // Filtering _group.Files rather than the ID set hands the callback the actual FileNode
        // objects, in the group's own order.
        var selected = _group.Files.Where(f => _selectedIds.Contains(f.Id)).ToList();
        // Guards the callback against an empty list even if the button is somehow clicked while
        // nothing is selected.
        if (selected.Count == 0) return;
        // Passing this lets the caller tell which card the request came from, for example to
        // update or remove it afterwards.
        _onTrash(this, selected);
    }

    private void ToggleExpanded()
    {
        _expanded = !_expanded;
        _fileListPanel.Visibility = _expanded ? Visibility.Visible : Visibility.Collapsed;
        // The glyph points down while the list is shown and right while it is collapsed.
        _chevron.Text = _expanded ? "\uE70D" : "\uE76C"; // ChevronDown / ChevronRight
    }

    private static void RevealInExplorer(string path)
    {
        // Uses explorer's /select switch with the path quoted so that paths containing spaces or
        // commas stay one argument. Any failure to start the process is swallowed, so the button
        // simply does nothing.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
        catch (Exception) { /* best effort */ }
    }

    private static string AbbreviatePath(string path)
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The comparison ignores case, matching Windows paths. With a profile of C:\Users\me, the
        // path C:\Users\me\Documents becomes "~\Documents".
        if (!string.IsNullOrEmpty(userProfile) && path.StartsWith(userProfile, StringComparison.OrdinalIgnoreCase))
            return "~" + path[userProfile.Length..];
        return path;
    }

    private static Brush? FindDynamicBrush(string key)
        => Application.Current?.Resources?[key] as Brush;
}
