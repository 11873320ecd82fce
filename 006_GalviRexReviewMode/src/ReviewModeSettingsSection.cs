/*
 * Builds a heading, a checkbox and a wrapping caption, stacked vertically, and keeps them in step
 * with the shared session's service. The panel collapses unless the service reports eligible. The
 * checkbox mirrors the service's shown setting and writes back to it when the user toggles it.
 * Refresh runs at construction, on Loaded, and whenever the session raises Changed while the panel
 * is loaded.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace GalviRex.ReviewMode;

/// <summary>
/// The in-app switch for whether the Review button and the Send Review menu row are showing.
/// </summary>
/// <remarks>
/// Shown only when the session's <see cref="TaldaTo.ReviewMode.ReviewModeService"/> is
/// eligible, since it changes the one per-user setting on it. The switch's text follows
/// <see cref="Label"/>, and the caption names the host app through
/// <see cref="ReviewModeWpf.Session"/>. <see cref="HeadingStyle"/> and <see cref="CaptionStyle"/>
/// let a host restyle the heading and the caption.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class ReviewModeSettingsSection : StackPanel
{
    public const string Title = "Review Mode";
    public const string ButtonLabel = "Show the Review button";
    public const string MenuLabel = "Show Send Review in the menu";

    public static readonly DependencyProperty HeadingStyleProperty = DependencyProperty.Register(
        nameof(HeadingStyle), typeof(Style), typeof(ReviewModeSettingsSection),
        new PropertyMetadata(null, static (d, e) =>
        {
            var section = (ReviewModeSettingsSection)d;
            // A host style can't override the local FontWeight and FontSize set in the
            // constructor, since local values outrank style setters, so they are cleared. Setting
            // the style back to null leaves them cleared, so the built-in look does not come back.
            section.Heading.Style = (Style?)e.NewValue;
            if (e.NewValue != null)
            {
                section.Heading.ClearValue(TextBlock.FontWeightProperty);
                section.Heading.ClearValue(TextBlock.FontSizeProperty);
            }
        }));

    public static readonly DependencyProperty CaptionStyleProperty = DependencyProperty.Register(
        nameof(CaptionStyle), typeof(Style), typeof(ReviewModeSettingsSection),
        new PropertyMetadata(null, static (d, e) =>
        {
            var section = (ReviewModeSettingsSection)d;
            section.Caption.Style = (Style?)e.NewValue;
            if (e.NewValue != null)
            {
                section.Caption.ClearValue(TextBlock.FontWeightProperty);
                // Opacity is cleared here too, so the host style's opacity replaces the muted
                // 0.72.
                section.Caption.ClearValue(UIElement.OpacityProperty);
                section.Caption.ClearValue(TextBlock.FontSizeProperty);
            }
        }));

    public Style? HeadingStyle { get => (Style?)GetValue(HeadingStyleProperty); set => SetValue(HeadingStyleProperty, value); }
    public Style? CaptionStyle { get => (Style?)GetValue(CaptionStyleProperty); set => SetValue(CaptionStyleProperty, value); }

/// <summary>
/// The default matches the checkbox's initial Content, and any change re-runs Refresh, which copies
/// the new label onto the switch.
/// </summary>
public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(ReviewModeSettingsSection),
        new PropertyMetadata(ButtonLabel, static (d, _) => ((ReviewModeSettingsSection)d).Refresh()));

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    internal TextBlock Heading { get; }
    internal CheckBox Switch { get; }
    internal TextBlock Caption { get; }

    public ReviewModeSettingsSection()
    {
        Heading = new TextBlock
        {
            Text = Title, FontWeight = FontWeights.SemiBold, FontSize = 14,
            Margin = new Thickness(0, 0, 0, 6),
        };
        AutomationProperties.SetHeadingLevel(Heading, AutomationHeadingLevel.Level2);

        Switch = new CheckBox { Content = ButtonLabel };
        AutomationProperties.SetAutomationId(Switch, "lanvabex.reviewMode.shownSwitch");

        // Muted rather than at Normal contrast: this is a note about the switch above it and
        // reads as such.
        Caption = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 12, FontWeight = FontWeights.Normal, Opacity = 0.72,
            Margin = new Thickness(0, 6, 0, 0),
        };

        Children.Add(Heading);
        Children.Add(Switch);
        Children.Add(Caption);

        // These also fire when Refresh assigns IsChecked, which is why Set checks the refreshing
        // flag.
        Switch.Checked += (_, _) => Set(true);
        Switch.Unchecked += (_, _) => Set(false);

        Loaded += (_, _) =>
        {
            // Subscribing only while loaded keeps the shared session from holding on to a section
            // that is off screen. Refreshing on load picks up changes made while it was detached.
            ReviewModeWpf.Session.Changed += Follow;
            Refresh();
        };
        Unloaded += (_, _) => ReviewModeWpf.Session.Changed -= Follow;

        Refresh();
    }

    private bool refreshing = false;

    private void Set(bool shown)
    {
        // Nothing is written when there is no service, or when the change comes from Refresh
        // rather than from the user.
        if (refreshing || ReviewModeWpf.Session.Service is not { } service) return;
        service.IsShownSetting = shown;
    }

    private void Follow(object? sender, EventArgs e)
    {
        // Changed may be raised off the UI thread, so the update is posted to the dispatcher.
        if (Dispatcher.CheckAccess()) Refresh();
        else Dispatcher.BeginInvoke(Refresh);
    }

    internal void Refresh()
    {
        var service = ReviewModeWpf.Session.Service;
        Visibility = service?.IsEligible == true ? Visibility.Visible : Visibility.Collapsed;

        // The finally block resets the flag even if an assignment throws, so later user toggles
        // still reach the service.
        refreshing = true;
        try
        {
            Switch.Content = Label;
            // With no service, the switch shows as checked.
            Switch.IsChecked = service?.IsShownSetting ?? true;
            Caption.Text = $"Send what you see straight to the {ReviewModeWpf.Session.AppName} board, with a screenshot. Only you see this setting.";
        }
        finally { refreshing = false; }
    }
}
