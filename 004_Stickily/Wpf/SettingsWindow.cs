using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Stickily.Models;
using Stickily.Services;
using Stickily.ViewModels;

namespace Stickily.Views;

/// <summary>
/// Settings over <see cref="SettingsWindowViewModel"/>: the account (with the account surfaces),
/// sync, launch at login, Auto Sticki, privacy and diagnostics, updates and the links. The rows
/// are built once the store is attached, since the view model needs it.
/// </summary>
public sealed class SettingsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly LicenseService _licenseService;
    private readonly SyncService _syncService;
    private readonly AutoStickiService _autoSticki;
    private readonly IUpdateProvider _updateProvider;
    private readonly AccountSurfacesControl _accountSurfaces = new();
    private SettingsWindowViewModel? _vm;

    public SettingsWindow(
        AppSettings settings,
        LicenseService licenseService,
        DeviceService deviceService,
        SyncService syncService,
        AutoStickiService autoSticki,
        IUpdateProvider updateProvider)
    {
        _settings = settings;
        _licenseService = licenseService;
        _syncService = syncService;
        _autoSticki = autoSticki;
        _updateProvider = updateProvider;
        Title = "Sticki.ly Settings";
        Width = 460;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = StickiTheme.CreamBrush;
        // The license service outlives this window, so this handler is removed again on Closed;
        // otherwise a closed window would stay referenced and keep refreshing.
        _licenseService.EntitlementChanged += RefreshAccountSurfaces;
        Closed += (_, _) =>
        {
            _licenseService.EntitlementChanged -= RefreshAccountSurfaces;
            _vm?.Detach();
        };
    }

    public void AttachStore(StickiStore store)
    {
        // AttachStore can run more than once, so the previous view model is detached before it is
        // replaced, leaving only one listening.
        _vm?.Detach();
        _vm = new SettingsWindowViewModel(_settings, _licenseService, _syncService, store, _updateProvider, App.Diagnostics!)
        {
            AutoSticki = _autoSticki,
        };
        _vm.SeePlansRequested = () => _ = ((App)Application.Current).ShowAccountGateDialogAsync(this, "settings_plans");
        // The result is shown through the dispatcher, so the message box opens on the window's
        // thread whichever thread raises the event.
        _vm.DiagnosticResultReady += outcome => Dispatcher.BeginInvoke(() => MessageBox.Show(this,
            outcome.Succeeded ? $"Report sent. Reference: {outcome.ShortCode}" : outcome.ServerError ?? "The report couldn't be sent.", "Sticki.ly"));
        DataContext = _vm;

        var column = new StackPanel { Margin = new Thickness(20) };
        // Each helper appends to the column, so the order of the calls below is the order of the
        // rows on screen.
        void Heading(string text) => column.Children.Add(new TextBlock { Text = text, FontFamily = StickiTheme.SansFont, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = StickiTheme.InkBrush, Margin = new Thickness(0, 14, 0, 6) });
        void Line(string path) => column.Children.Add(Bound(new TextBlock { FontFamily = StickiTheme.SansFont, Foreground = StickiTheme.InkBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) }, TextBlock.TextProperty, path));
        void Toggle(string label, string path) => column.Children.Add(Bound(new CheckBox { Content = label, Margin = new Thickness(0, 3, 0, 3) }, System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, path));
        void Action(string label, string command) => column.Children.Add(Bound(new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 3, 0, 3) }, Button.CommandProperty, command));

        Heading("Account");
        Line(nameof(SettingsWindowViewModel.AccountDisplayValue));
        Line(nameof(SettingsWindowViewModel.SubscriptionStatusLabel));
        column.Children.Add(_accountSurfaces);
        Action("See plans", nameof(SettingsWindowViewModel.SeePlansCommand));
        Action("Manage subscription", nameof(SettingsWindowViewModel.ManageAccountCommand));
        Action("Sync purchases", nameof(SettingsWindowViewModel.SyncPurchasesCommand));
        Action("Sign out", nameof(SettingsWindowViewModel.SignOutCommand));
        Action("Reset local data", nameof(SettingsWindowViewModel.ResetLocalDataCommand));
        Line(nameof(SettingsWindowViewModel.StatusMessage));

        Heading("General");
        Toggle("Cloud sync", nameof(SettingsWindowViewModel.CloudSyncEnabled));
        Line(nameof(SettingsWindowViewModel.LastSyncLabel));
        Toggle("Launch at login", nameof(SettingsWindowViewModel.LaunchAtLoginEnabled));
        Toggle("Auto Sticki", nameof(SettingsWindowViewModel.AutoStickiEnabled));

        Heading("Privacy & diagnostics");
        Toggle("Opt out of analytics", nameof(SettingsWindowViewModel.AnalyticsOptOut));
        Toggle("Send diagnostics automatically", nameof(SettingsWindowViewModel.DiagnosticsEnabled));
        Toggle("Verbose logging (24 hours)", nameof(SettingsWindowViewModel.VerboseDiagnosticsEnabled));
        Line(nameof(SettingsWindowViewModel.DiagnosticsHelperText));
        Action("Send Diagnostic Report", nameof(SettingsWindowViewModel.SendDiagnosticCommand));

        Heading("Updates");
        Line(nameof(SettingsWindowViewModel.VersionLabel));
        Toggle("Beta updates", nameof(SettingsWindowViewModel.BetaUpdatesEnabled));
        Action("Check for Updates", nameof(SettingsWindowViewModel.CheckForUpdatesCommand));
        Line(nameof(SettingsWindowViewModel.UpdateMessage));

        Heading("About");
        Action("Support", nameof(SettingsWindowViewModel.OpenSupportCommand));
        Action("Refund policy", nameof(SettingsWindowViewModel.OpenRefundCommand));
        Action("Terms", nameof(SettingsWindowViewModel.OpenTermsCommand));
        Action("Privacy", nameof(SettingsWindowViewModel.OpenPrivacyCommand));

        Content = new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // EntitlementChanged fires only on a change, so the surfaces are filled once here for the
        // current state.
        RefreshAccountSurfaces();
    }

    private void RefreshAccountSurfaces() => _accountSurfaces.Refresh(_licenseService);

    private static T Bound<T>(T element, DependencyProperty property, string path) where T : FrameworkElement
    {
        // Commands and text lines only read from the view model, so they bind one way; check boxes
        // bind two way so a toggle writes back.
        element.SetBinding(property, new Binding(path) { Mode = property == Button.CommandProperty || property == TextBlock.TextProperty ? BindingMode.OneWay : BindingMode.TwoWay });
        return element;
    }
}
