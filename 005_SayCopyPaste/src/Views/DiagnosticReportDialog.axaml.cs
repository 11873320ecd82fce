using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace SayCopyPaste.Views;

/// <summary>
/// Modal that reports the result of a "Send diagnostic report" upload.
/// Pops in two modes: success shows the support code with Copy/Done, and
/// failure shows the server's reason with Try again/Done. The caller
/// inspects <see cref="Outcome"/> after ShowDialog returns to decide
/// whether to re-upload (Retry) or just close (Done).
/// </summary>
public partial class DiagnosticReportDialog : Window
{
    // Cached template controls - looked up once in the ctor and mutated
    // by ShowSuccess/ShowError rather than re-queried per call.
    private readonly TextBlock _titleLabel;
    private readonly TextBlock _bodyLabel;
    private readonly Border _codeBox;
    private readonly SelectableTextBlock _codeLabel;
    private readonly TextBlock _copiedLabel;
    private readonly Button _primaryActionButton;

    private bool _isSuccess;
    private string? _shortCode;

    public DiagnosticReportDialog()
    {
        InitializeComponent();
        // The null-forgiving lookups rely on these x:Name values in the XAML; renaming one there
        // leaves a null field here.
        _titleLabel = this.FindControl<TextBlock>("TitleLabel")!;
        _bodyLabel = this.FindControl<TextBlock>("BodyLabel")!;
        _codeBox = this.FindControl<Border>("CodeBox")!;
        _codeLabel = this.FindControl<SelectableTextBlock>("CodeLabel")!;
        _copiedLabel = this.FindControl<TextBlock>("CopiedLabel")!;
        _primaryActionButton = this.FindControl<Button>("PrimaryActionButton")!;
    }

    /// <summary>
    /// Stays at the enum's default value if the window is closed any way other than Done or Try
    /// again.
    /// </summary>
    public DiagnosticDialogResult Outcome { get; private set; }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void ShowSuccess(string shortCode)
    {
        _isSuccess = true;
        _shortCode = shortCode;

        Title = "Diagnostic report sent";
        _titleLabel.Text = "Diagnostic report sent";
        _bodyLabel.Text = "Share this code with support so we can find your report:";

        // A blank code hides both the code box and the Copy button, leaving only Done.
        if (!string.IsNullOrWhiteSpace(shortCode))
        {
            _codeLabel.Text = shortCode;
            _codeBox.IsVisible = true;
            _primaryActionButton.Content = "Copy code";
            _primaryActionButton.IsVisible = true;
        }
        else
        {
            _codeBox.IsVisible = false;
            _primaryActionButton.IsVisible = false;
        }
    }

    public void ShowError(string serverError)
    {
        _isSuccess = false;
        // Clearing the code and the success flag routes the shared button to Retry.
        _shortCode = null;

        Title = "Couldn't send diagnostic report";
        _titleLabel.Text = "Couldn't send diagnostic report";
        _bodyLabel.Text = string.IsNullOrWhiteSpace(serverError)
            ? "Something went wrong. Please try again."
            : serverError;

        _codeBox.IsVisible = false;
        _primaryActionButton.Content = "Try again";
        _primaryActionButton.IsVisible = true;
    }

    /// <summary>
    /// Async void because it is a Click handler. On success it only copies and leaves the dialog
    /// open; only the failure mode records Retry and closes.
    /// </summary>
    private async void OnPrimaryAction(object? sender, RoutedEventArgs e)
    {
        if (_isSuccess)
        {
            await CopyCodeAsync();
        }
        else
        {
            Outcome = DiagnosticDialogResult.Retry;
            Close();
        }
    }

    private void OnDone(object? sender, RoutedEventArgs e)
    {
        Outcome = DiagnosticDialogResult.Done;
        Close();
    }

    private async Task CopyCodeAsync()
    {
        if (string.IsNullOrWhiteSpace(_shortCode))
        {
            return;
        }

        // Clipboard can be null, so the copy is silently skipped.
        var clipboard = Clipboard;
        if (clipboard is null)
        {
            return;
        }

        try
        {
            await clipboard.SetTextAsync(_shortCode);
            // Runs only after the write succeeded, so the label never claims a failed copy.
            await FlashCopiedAsync();
        }
        catch
        {
            // Clipboard write can fail on unsupported platforms / sandboxed
            // headless environments. Ignore so the flash doesn't fire.
        }
    }

    private async Task FlashCopiedAsync()
    {
        _copiedLabel.IsVisible = true;
        try { await Task.Delay(TimeSpan.FromSeconds(2)); } catch { }
        // Hides the label on the UI thread whatever thread the delay resumed on.
        await Dispatcher.UIThread.InvokeAsync(() => _copiedLabel.IsVisible = false);
    }
}
