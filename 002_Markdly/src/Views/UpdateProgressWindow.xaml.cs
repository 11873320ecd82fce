/*
 * Shows progress for an update download. The caller opens the window with ShowFor, feeds
 * percentages to Report, switches to ShowInstalling before the install step, and calls Finish when
 * done. Closing the window by any route other than Finish, including the Cancel button, cancels
 * the CancellationToken the caller reads.
 */
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Markdly.Services;
using Lanvabex.Updates;
using Markdly.Utilities;

namespace Markdly.Views;

public sealed partial class UpdateProgressWindow : Window
{
    private readonly CancellationTokenSource _cancel = new();
    private bool _finished;

    private UpdateProgressWindow(string version)
    {
        InitializeComponent();
        LanvabexWindowChrome.Apply(this, !AppTheme.IsLight);
        HeadlineLabel.Text = UpdateProgressText.Headline(version);
        // Starts the bar and message at zero, so the window shows progress text before the first
        // real report arrives.
        Report(0);
        Closing += OnClosing;
    }

    public CancellationToken CancellationToken => _cancel.Token;

    public static UpdateProgressWindow ShowFor(string version)
    {
        var window = new UpdateProgressWindow(version);
        // Pin this window to the visible Markdly window that triggered the
        // update, so it never lands on a remembered/off-screen position. Only
        // fall back to the OS-positioned default with no visible window to own it.
        var target = System.Windows.Application.Current?.Windows
                        .OfType<Window>()
                        .FirstOrDefault(w => w.IsActive && w.IsVisible)
                     ?? System.Windows.Application.Current?.MainWindow;
        // The ReferenceEquals guard keeps the new window from being set as its own owner. With no
        // visible target, the OS centres the window instead.
        if (target is { IsVisible: true } && !ReferenceEquals(target, window))
        {
            window.Owner = target;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        window.Show();
        return window;
    }

    public void Report(int percent)
    {
        var value = UpdateProgressText.Clamp(percent);
        Bar.Value = value;
        MessageLabel.Text = UpdateProgressText.Downloading(value);
    }

    public void ShowInstalling()
    {
        // The Cancel button is disabled here, but closing the window by other means still cancels
        // the token, because _finished is still false.
        Bar.IsIndeterminate = true;
        MessageLabel.Text = "Markdly will close and reopen on the new version.";
        CancelButton.IsEnabled = false;
    }

    public void Finish()
    {
        // Set before Close, so that OnClosing sees it and leaves the token uncancelled.
        _finished = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_finished) _cancel.Cancel();
    }
}
