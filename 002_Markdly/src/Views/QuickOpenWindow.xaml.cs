/*
 * Shows a file picker that fills its list from an index built on a thread-pool task, narrows it on
 * each keystroke and hands the chosen path to the caller's callback. The constructor starts the
 * build, and the results arrive through a continuation on the UI synchronization context, which
 * then runs ApplyFilter over the full entry list. The window closes itself when it loses
 * activation, after a pick, or on Escape.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Markdly.Services;
using Markdly.Utilities;

namespace Markdly.Views;

/// <summary>
/// VS Code-style quick open: lists markdown files in the workspace and
/// the recent list, type-ahead filters them, Enter opens the pick in a
/// tab. Index builds off the UI thread so large workspaces don't stall.
/// </summary>
public partial class QuickOpenWindow : Window
{
    private readonly List<QuickOpenEntry> _allEntries = new();
    private readonly Action<string, int> _onOpen;
    private bool _closing;

    public QuickOpenWindow(string root, IEnumerable<string> recentPaths, Action<string, int> onOpen)
    {
        InitializeComponent();
        LanvabexWindowChrome.Apply(this, !AppTheme.IsLight);
        _onOpen = onOpen;

        // The continuation is scheduled on the context captured here, so _allEntries and the list
        // are only touched on the UI thread; if the build faults or is cancelled, the list stays
        // empty.
        var token = CancellationToken.None;
        System.Threading.Tasks.Task.Run(() => QuickOpenIndex.Build(root, recentPaths, token))
            .ContinueWith(t =>
            {
                if (!t.IsCompletedSuccessfully)
                    return;
                _allEntries.Clear();
                _allEntries.AddRange(t.Result);
                ApplyFilter();
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());

        Loaded += (_, _) => QueryBox.Focus();
        // The flag keeps Deactivated from calling Close again on a window that is already closing.
        Closing += (_, _) => _closing = true;
        Deactivated += (_, _) => { if (!_closing) Close(); };
    }

    private void ApplyFilter()
    {
        var results = QuickOpenIndex.Filter(_allEntries, QueryBox.Text);
        ResultsList.ItemsSource = results;
        // The first result is preselected so Enter opens it without any arrow-key press.
        if (results.Count > 0)
            ResultsList.SelectedIndex = 0;
        EmptyText.Visibility = results.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyText.Text = string.IsNullOrWhiteSpace(QueryBox.Text)
            ? "Type part of a file name"
            : "No matching files";
    }

    private void OpenSelected()
    {
        if (ResultsList.SelectedItem is not QuickOpenEntry entry)
            return;
        // The path is read first, and the window is closed before the callback runs.
        var path = entry.Path;
        Close();
        _onOpen(path, 1);
    }

    private void MoveSelection(int delta)
    {
        int count = ResultsList.Items.Count;
        if (count == 0)
            return;
        // Clamped to the list bounds, not wrapped: with 5 items, Down at index 4 stays at 4, and
        // Up with nothing selected (index -1) goes to 0.
        int next = ResultsList.SelectedIndex + delta;
        if (next < 0) next = 0;
        if (next > count - 1) next = count - 1;
        ResultsList.SelectedIndex = next;
        ResultsList.ScrollIntoView(ResultsList.SelectedItem);
    }

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void QueryBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                MoveSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                MoveSelection(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                OpenSelected();
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }

    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();
}
