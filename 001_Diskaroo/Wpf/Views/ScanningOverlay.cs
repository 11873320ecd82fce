using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Diskaroo.Services;
using Diskaroo.Utilities;

namespace Diskaroo.Views;

/// <summary>
/// The card over the map while a scan runs, as the GTK scan page's overlay: running totals, the folder being read,
/// an indeterminate bar and Cancel; plus the Turbo banner (<see cref="TurboUpsellVariant"/>) with its action,
/// dismiss and a status line.
/// </summary>
public sealed class ScanningOverlay : UserControl
{
    private readonly TextBlock _stats = new() { FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _path = new() { Opacity = 0.7, MaxWidth = 420, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly ProgressBar _bar = new() { Width = 320, Height = 4, IsIndeterminate = true, Margin = new Thickness(0, 8, 0, 8) };
    private readonly Border _upsell = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray };
    private readonly TextBlock _upsellText = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 320 };
    private readonly Button _upsellAction = new() { Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 6, 0) };
    private readonly TextBlock _upsellStatus = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 320, Visibility = Visibility.Collapsed };
    private TurboUpsellVariant? _variant;

    public event EventHandler? Cancelled;
    public event EventHandler<TurboUpsellVariant>? TurboUpsellRequested;
    public event EventHandler? TurboUpsellDismissed;

    public ScanningOverlay()
    {
        var cancel = new Button { Content = "Cancel", Padding = new Thickness(14, 4, 14, 4), HorizontalAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Cancelled?.Invoke(this, EventArgs.Empty);
        _upsellAction.Click += (_, _) =>
        {
            if (_variant is not { } variant) return;
            // Locked until the host resets it, so a second click can't start a second checkout or UAC prompt.
            _upsellAction.IsEnabled = false;
            TurboUpsellRequested?.Invoke(this, variant);
        };
        var dismiss = new Button { Content = "Not now", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 6, 0, 0) };
        dismiss.Click += (_, _) =>
        {
            UpdateTurboUpsell(null);
            TurboUpsellDismissed?.Invoke(this, EventArgs.Empty);
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_upsellAction);
        buttons.Children.Add(dismiss);
        var upsell = new StackPanel();
        upsell.Children.Add(_upsellText);
        upsell.Children.Add(buttons);
        upsell.Children.Add(_upsellStatus);
        _upsell.Child = upsell;

        var card = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        card.Children.Add(new TextBlock { Text = "Scanning…", FontSize = 20, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        card.Children.Add(_stats);
        card.Children.Add(_path);
        card.Children.Add(_bar);
        card.Children.Add(cancel);
        card.Children.Add(_upsell);
        Foreground = Brushes.White;
        Content = new Border
        {
            Child = card,
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x14, 0x1A, 0x22)),
            CornerRadius = new CornerRadius(10),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    public void StartScan(string path)
    {
        _stats.Text = "";
        _path.Text = path;
        _upsellStatus.Visibility = Visibility.Collapsed;
    }

    /// <summary>Called from the scanner's thread; the update runs on the UI thread.</summary>
    public void UpdateProgress(ScanProgress progress)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => UpdateProgress(progress));
            return;
        }
        _stats.Text = $"{progress.FilesScanned:N0} files · {SizeFormatter.Format(progress.BytesScanned)}";
        _path.Text = progress.CurrentPath;
    }

    /// <summary>Shows the banner for <paramref name="variant"/>, or hides it for null.</summary>
    public void UpdateTurboUpsell(TurboUpsellVariant? variant)
    {
        _variant = variant;
        _upsell.Visibility = variant is null ? Visibility.Collapsed : Visibility.Visible;
        _upsellText.Text = variant == TurboUpsellVariant.EnableTurbo
            ? "This drive can scan much faster with Turbo Scan, included with your Pro plan."
            : "This drive can scan much faster with Turbo Scan, part of Diskaroo Pro.";
        _upsellAction.Content = variant == TurboUpsellVariant.EnableTurbo ? "Enable Turbo Scan" : "Get Pro";
    }

    public void ResetTurboUpsellActionButton() => _upsellAction.IsEnabled = true;

    public void ShowTurboUpsellStatus(string message)
    {
        _upsellStatus.Text = message;
        _upsellStatus.Visibility = Visibility.Visible;
    }
}
