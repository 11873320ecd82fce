/*
 * Settings window that creates its own view model, listens for that model's diagnostic-report
 * result event and answers each result with a modal dialog offering a retry. The subscribed model
 * is kept in a field, so every data-context change or close first removes the handler from it.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SayCopyPaste.ViewModels;

namespace SayCopyPaste.Views;

public partial class SettingsWindow : Window
{
    // Currently-bound VM, if any. Used to unsubscribe in OnDataContextChanged
    // / OnClosed so the handler isn't stuck on a dead VM.
    private SettingsViewModel? _subscribed;

    public SettingsWindow()
    {
        InitializeComponent();
        DataContext = new SettingsViewModel();
        DataContextChanged += OnDataContextChanged;
        // The context was assigned before the handler was hooked, so one manual call subscribes to
        // that first model.
        OnDataContextChanged(this, EventArgs.Empty);
        Closed += OnClosed;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Dropping the old subscription first keeps a swapped-out model from still firing into
        // this window.
        if (_subscribed != null)
        {
            _subscribed.DiagnosticResultReady -= OnDiagnosticResultReady;
            _subscribed = null;
        }
        if (DataContext is SettingsViewModel vm)
        {
            vm.DiagnosticResultReady += OnDiagnosticResultReady;
            _subscribed = vm;
        }
    }

    private async void OnSendDiagnosticClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
            await vm.SendDiagnosticReportAsync();
    }

    private async void OnDiagnosticResultReady(DiagnosticReportOutcome outcome)
    {
        // The settings window may have closed between the fire and the
        // dialog opening. Skip rather than open a modal on a disposed
        // parent.
        if (!IsVisible) return;

        var dialog = new DiagnosticReportDialog();
        if (outcome.Succeeded) dialog.ShowSuccess(outcome.ShortCode);
        else                   dialog.ShowError(outcome.ServerError);

        // Awaiting until the dialog closes means Outcome is read only after the user has chosen.
        await dialog.ShowDialog(this);

        if (dialog.Outcome == DiagnosticDialogResult.Retry
            && DataContext is SettingsViewModel vm)
        {
            // A retry's result raises the event again, which opens a fresh dialog through this
            // same handler.
            await vm.SendDiagnosticReportAsync();
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Removing the handler stops the model's event from keeping a reference to the closed
        // window.
        if (_subscribed != null)
            _subscribed.DiagnosticResultReady -= OnDiagnosticResultReady;
        (DataContext as SettingsViewModel)?.Detach();
    }
}
