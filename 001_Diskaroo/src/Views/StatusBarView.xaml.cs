using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Diskaroo.Utilities;

namespace Diskaroo.Views;

/// <summary>
/// Coordinated status bar that lives at the bottom of the main shell. Three sections:
///
///   1. Totals — files / folders / bytes for the current scan, or "No scan loaded"
///      when nothing has been counted.
///   2. Scan state — ready / scanning / complete / cancelled / failed glyph + label, plus an
///      optional detail tagline (e.g. "scanning C:\Users…").
///   3. Right rail — Pro / Free badge and version chip.
///
/// Owns no logic outside of UI mutation; callers drive it through the
/// public setters.
/// </summary>
public partial class StatusBarView : UserControl
{
    public StatusBarView()
    {
        InitializeComponent();
    }

    public void SetTotals(long files, long folders, long bytes)
    {
        // Zero or negative counts all count as empty, so the placeholder shows only when none of
        // the three is positive. A scan that found one folder and nothing else still shows totals.
        if (files <= 0 && folders <= 0 && bytes <= 0)
        {
            TotalsLabel.Text = "No scan loaded";
            return;
        }

        TotalsLabel.Text = $"{files:N0} files · {folders:N0} folders · {SizeFormatter.Format(bytes)}";
    }

    public void SetScanState(ScanPhase phase, string? detail = null)
    {
        // A phase not listed here leaves the previous glyph, label and colour in place.
        switch (phase)
        {
            case ScanPhase.Ready:
                StateGlyph.Text = "\uE930";
                StateLabel.Text = "Ready";
                ApplyStateBrush(false, false);
                break;
            case ScanPhase.Scanning:
                StateGlyph.Text = "\uE895";
                // A blank or whitespace detail falls back to the bare label. Ready and Cancelled
                // ignore detail entirely.
                StateLabel.Text = string.IsNullOrWhiteSpace(detail) ? "Scanning…" : $"Scanning {detail}";
                ApplyStateBrush(true, false);
                break;
            case ScanPhase.Completed:
                StateGlyph.Text = "\uE73E";
                StateLabel.Text = string.IsNullOrWhiteSpace(detail) ? "Scan complete" : $"Scan complete · {detail}";
                ApplyStateBrush(false, false);
                break;
            case ScanPhase.Cancelled:
                StateGlyph.Text = "\uE711";
                StateLabel.Text = "Scan cancelled";
                ApplyStateBrush(false, false);
                break;
            case ScanPhase.Failed:
                StateGlyph.Text = "\uE783";
                StateLabel.Text = string.IsNullOrWhiteSpace(detail) ? "Scan failed" : $"Scan failed: {detail}";
                ApplyStateBrush(false, true);
                break;
        }
    }

    public void SetProBadge(bool isPro)
    {
        if (isPro)
        {
            // FindResource looks the brush up once, at call time. A later theme change is not
            // picked up until this is called again.
            ProBadge.Background = (System.Windows.Media.Brush)FindResource("AccentBrush");
            ProBadgeLabel.Text = "Pro";
            ProBadgeLabel.Foreground = System.Windows.Media.Brushes.White;
        }
        else
        {
            ProBadge.Background = (System.Windows.Media.Brush)FindResource("BorderBrush");
            ProBadgeLabel.Text = "Free";
            ProBadgeLabel.Foreground = (System.Windows.Media.Brush)FindResource("TextBrush");
        }
    }

    public void SetVersion(string version)
    {
        // A null or blank version shows the product name instead of an empty chip.
        VersionLabel.Text = string.IsNullOrWhiteSpace(version) ? "Diskaroo" : version;
    }

    private void ApplyStateBrush(bool isAccent, bool isError)
    {
        // Error wins over accent. Only Failed passes isError and only Scanning passes isAccent, so
        // every other phase gets the secondary text brush.
        var brush = isError
            ? (Brush)FindResource("DangerBrush")
            : isAccent
                ? (Brush)FindResource("AccentBrush")
                : (Brush)FindResource("TextSecondaryBrush");

        StateGlyph.Foreground = brush;
        StateLabel.Foreground = brush;
    }
}
