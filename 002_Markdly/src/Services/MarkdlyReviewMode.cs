/*
 * Works out whether the app is covered for Review Mode, starts Review Mode on the UI thread and
 * routes its keyboard shortcut out of embedded WebView2 controls. A shared context turns five
 * window facts into a covered flag and raises a change event only when that flag flips. The static
 * class refreshes that context, starts Review Mode with it and a colour palette, then attaches
 * every open document window. Most failures are logged as warnings and swallowed, so Review Mode
 * stays off or partly attached rather than stopping the app.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TaldaTo;
using TaldaTo.ReviewMode;
using GalviRex;
using GalviRex.ReviewMode;
using Markdly.Utilities;

namespace Markdly.Services;

internal sealed class MarkdlyReviewContext : IReviewModeContext
{
    /// <summary>
    /// Settable, so another source of facts can be swapped in; a null delegate makes Refresh report
    /// covered.
    /// </summary>
    internal Func<(bool Document, bool Editor, bool Tab, bool Preview, bool Source)> Facts { get; set; } =
        MainWindow.ReviewCoverFacts;

    public static MarkdlyReviewContext Shared { get; } = new();

    /// <summary>
    /// Starts covered, so the event fires on the first Refresh that finds the app not covered.
    /// </summary>
    private bool _covered = true;
    private MarkdlyReviewContext() { }

    public bool IsAppCovered => _covered;
    public event EventHandler? IsAppCoveredChanged;

    /// <summary>
    /// A missing delegate or any exception while reading or judging the facts counts as covered.
    /// </summary>
    public void Refresh()
    {
        bool covered;
        try
        {
            var facts = Facts;
            if (facts is not null)
            {
                var f = facts.Invoke();
                covered = ReviewModeCover.IsCovered(f.Document, f.Editor, f.Tab, f.Preview, f.Source);
            }
            else
            {
                covered = true;
            }
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("review_mode", "The Review Mode cover could not be read; hiding the control.", ex);
            covered = true;
        }
        // Unchanged results raise no event, so repeated refreshes stay quiet.
        if (covered == _covered) return;
        _covered = covered;
        IsAppCoveredChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null window, or one whose native object is not a MainWindow, yields no context lines.
    /// </summary>
    public IReadOnlyList<ReviewContextLine> ContextLines(ReviewWindow window) =>
        window?.Native is MainWindow w ? w.ReviewContextLines() : Array.Empty<ReviewContextLine>();

    public IReadOnlySet<string> PrivateIdentifiers => ReviewModeCover.PrivateIdentifiers;

    public IReadOnlySet<string> PrivateHeadingIdentifiers => ReviewModeCover.PrivateHeadingIdentifiers;

    /// <summary>
    /// A heading is private if its identifier is in the private set, or if its text names a file
    /// according to the cover's own test.
    /// </summary>
    public bool HeadingIsPrivate(ReviewHeading heading) =>
        (heading.Identifier is { } id && ReviewModeCover.PrivateHeadingIdentifiers.Contains(id))
        || ReviewModeCover.HeadingNamesAFile(heading.Text);
}

static class MarkdlyReviewMode
{
    /// <summary>
    /// Called off the UI thread, it posts itself to the dispatcher and returns at once. The context
    /// is refreshed before ReviewModeWpf.Start so the covered flag is current. Windows already open
    /// are then attached. A failure is logged, and Review Mode stays off.
    /// </summary>
    public static void Start(TaldaToManager manager, Func<string> channel)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => Start(manager, channel)));
            return;
        }
        try
        {
            MarkdlyReviewContext.Shared.Refresh();
            ReviewModeWpf.Start(manager,
                new ReviewModeConfiguration("Markdly", "markdly", channel, Constants.Version),
                MarkdlyReviewContext.Shared, Palette());
            foreach (MainWindow window in MainWindow.DocumentWindows)
                Attach(window);
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("review_mode", "Review Mode could not start; it stays off for this launch.", ex);
        }
    }

    public static void Attach(Window window)
    {
        try { ReviewModeWpf.AttachWindow(window); }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("review_mode", "A window could not be attached to Review Mode.", ex);
        }
    }

    public static void ForwardFromWebView(Window window, System.Windows.Input.KeyEventArgs e)
    {
        // Acts only on keys that come from a WebView2 and that nothing has handled yet.
        if (e.Handled || e.OriginalSource is not Microsoft.Web.WebView2.Wpf.WebView2) return;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var gesture = ReviewModeWpf.DefaultShortcut;
        if (key != gesture.Key || System.Windows.Input.Keyboard.Modifiers != gesture.Modifiers)
            return;
        // The key passes through unless the session is showing the control.
        if (!ReviewModeSession.Shared.ShowsControl)
            return;
        // Marks the key handled now, but runs the command later and only if the window is still
        // loaded.
        e.Handled = true;
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (window.IsLoaded)
                ReviewModeCommands.SendReview.Execute(null, window);
        }));
    }

    /// <summary>
    /// Runs the same chord test as ForwardFromWebView, but ignores where the key came from and
    /// whether it is handled, and has no side effects.
    /// </summary>
    public static bool IsReviewChord(System.Windows.Input.KeyEventArgs e)
    {
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        var gesture = ReviewModeWpf.DefaultShortcut;
        return key == gesture.Key
            && System.Windows.Input.Keyboard.Modifiers == gesture.Modifiers
            && ReviewModeSession.Shared.ShowsControl;
    }

    /// <summary>
    /// Reads five brushes from the app's colour dictionary. A missing or non-brush key throws, and
    /// the method returns null.
    /// </summary>
    internal static ManualReportPalette? Palette()
    {
        try
        {
            var dark = new ResourceDictionary { Source = new Uri("pack://application:,,,/Resources/MarkdlyColors.xaml") };
            System.Windows.Media.Brush Read(string key) => dark[key] as System.Windows.Media.Brush ?? throw new KeyNotFoundException(key);
            return new ManualReportPalette(
                Read("SurfaceBrush"), Read("TextBrush"), Read("TextSecondaryBrush"),
                Read("AccentBrush"), Read("MarkdlyOnAccentBrush"));
        }
        catch (Exception ex)
        {
            MarkdlyDiagnosticLog.Warn("review_mode", "Markdly's palette could not be read for Review Mode; using the family's.", ex);
            return null;
        }
    }
}
