/*
 * Binds a theme dropdown, a custom-CSS switch, a CSS text buffer and two status labels to
 * ThemeEditorViewModel in both directions. User changes are written straight into view-model
 * properties. PropertyChanged notifications are posted to UiDispatcher and applied to the widgets
 * with _suppress raised, so the widget signals they trigger are not sent back. Initial widget
 * values are set before each handler is attached, so that filling them does not write to the view
 * model.
 */
using System;
using System.Linq;
using TalviDex;
using GObject;
using Gtk;
using Markdly.ViewModels;

namespace Markdly.Views;

/// <summary>Built-in theme picker plus the custom-CSS editor.</summary>
public sealed class ThemeEditorView : Box
{
    private readonly Markdly.ViewModels.ThemeEditorViewModel _vm;
    private DropDown _themeDrop;
    private Switch _customSwitch;
    private TextView _cssView;
    private Label _pathLabel;
    private Label _onlyCommentsLabel;
    /// <summary>
    /// Raised only while a view-model change is being applied to the widgets; the dropdown, switch
    /// and buffer handlers skip their writes while it is set.
    /// </summary>
    private bool _suppress;

    public ThemeEditorView(Markdly.ViewModels.ThemeEditorViewModel vm) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 12);
        _vm = vm;
        Hexpand = true;

        Append(FieldLabel("Theme"));
        // Items are copied from Themes once, and dropdown position i is taken to mean Themes[i].
        _themeDrop = DropDown.NewFromStrings(_vm.Themes.ToArray());
        _themeDrop.Hexpand = true;
        SelectThemeByName(_vm.SelectedThemeName);
        _themeDrop.OnNotify += (_, e) =>
        {
            // GetSelected returns a uint; the no-selection value, uint.MaxValue, casts to -1, so
            // the range check leaves SelectedThemeName unchanged.
            if (_suppress || e.Pspec.GetName() != "selected") return;
            int idx = (int)_themeDrop.GetSelected();
            if (idx >= 0 && idx < _vm.Themes.Count) _vm.SelectedThemeName = _vm.Themes[idx];
        };
        Append(_themeDrop);

        Box customRow = Box.New(Orientation.Horizontal, 8);
        customRow.MarginTop = 4;
        var lbl = new Label(System.Array.Empty<ConstructArgument>())
        {
            Halign = Align.Start,
            Hexpand = true
        };
        lbl.SetText("Use custom CSS");
        customRow.Append(lbl);

        _customSwitch = new Switch(System.Array.Empty<ConstructArgument>()) { Valign = Align.Center };
        _customSwitch.SetActive(_vm.UseCustomCss);
        // Returning false lets GTK apply the new switch state itself; the view model is updated
        // only for user toggles.
        _customSwitch.OnStateSet += (_, e) =>
        {
            if (!_suppress) _vm.UseCustomCss = e.State;
            return false;
        };
        customRow.Append(_customSwitch);
        Append(customRow);

        Box cssHeader = Box.New(Orientation.Horizontal, 8);
        cssHeader.MarginTop = 6;
        Label cssLabel = FieldLabel("Custom CSS");
        cssLabel.Hexpand = true;
        cssHeader.Append(cssLabel);
        Button btnReset = Button.NewWithLabel("Reset to template");
        btnReset.AddCssClass("flat");
        btnReset.OnClicked += (_, _) => _vm.ResetCssCommand.Execute(null);
        cssHeader.Append(btnReset);
        Append(cssHeader);

        _cssView = new TextView(System.Array.Empty<ConstructArgument>())
        {
            Monospace = true,
            WrapMode = WrapMode.None,
            Hexpand = true,
            Vexpand = true,
            TopMargin = 8,
            BottomMargin = 8,
            LeftMargin = 12,
            RightMargin = 12
        };
        // Filled before the Changed handler is attached, so the initial text is not written back.
        _cssView.GetBuffer().SetText(_vm.CustomCss ?? string.Empty, -1);
        _cssView.GetBuffer().OnChanged += (_, _) =>
        {
            if (_suppress) return;
            _vm.CustomCss = _cssView.GetBuffer().Text ?? string.Empty;
        };
        var cssScroll = new ScrolledWindow(System.Array.Empty<ConstructArgument>())
        {
            Hexpand = true,
            Vexpand = true
        };
        cssScroll.AddCssClass("card");
        cssScroll.SetSizeRequest(-1, 260);
        cssScroll.SetChild(_cssView);
        Append(cssScroll);

        _onlyCommentsLabel = new Label(System.Array.Empty<ConstructArgument>())
        {
            Halign = Align.Start,
            Hexpand = true,
            Xalign = 0f,
            Wrap = true
        };
        _onlyCommentsLabel.SetText(
            "Everything in the box is inside a comment, between /* and */, so nothing changes yet. Write your rules after the */ line.");
        _onlyCommentsLabel.Visible = _vm.OnlyComments;
        Append(_onlyCommentsLabel);

        _pathLabel = new Label(System.Array.Empty<ConstructArgument>())
        {
            Halign = Align.Start,
            Hexpand = true,
            Xalign = 0f
        };
        _pathLabel.AddCssClass("muted");
        _pathLabel.SetEllipsize(Pango.EllipsizeMode.Middle);
        _pathLabel.SetText(_vm.CustomCssFilePath ?? string.Empty);
        Append(_pathLabel);

        _vm.PropertyChanged += OnVmPropertyChanged;
    }

    /// <summary>
    /// Every handled change runs under _suppress, and the finally block clears the flag even if a
    /// widget update throws.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) =>
        UiDispatcher.Post(() =>
        {
            _suppress = true;
            try
            {
                switch (e.PropertyName)
                {
                    case nameof(ThemeEditorViewModel.SelectedThemeName):
                        SelectThemeByName(_vm.SelectedThemeName);
                        break;
                    case nameof(ThemeEditorViewModel.UseCustomCss):
                        _customSwitch.SetActive(_vm.UseCustomCss);
                        break;
                    case nameof(ThemeEditorViewModel.CustomCss):
                    {
                        TextBuffer buf = _cssView.GetBuffer();
                        string current = buf.Text ?? string.Empty;
                        string target = _vm.CustomCss ?? string.Empty;
                        // Setting identical text would still replace the whole buffer and lose the
                        // cursor while the user types, because a change that came from typing
                        // echoes back here with the same text.
                        if (current != target) buf.SetText(target, -1);
                        break;
                    }
                    case nameof(ThemeEditorViewModel.OnlyComments):
                        _onlyCommentsLabel.Visible = _vm.OnlyComments;
                        break;
                    case nameof(ThemeEditorViewModel.CustomCssFilePath):
                        _pathLabel.SetText(_vm.CustomCssFilePath ?? string.Empty);
                        break;
                }
            }
            finally
            {
                _suppress = false;
            }
        });

    /// <summary>
    /// If no theme matches the name, the dropdown keeps its current selection.
    /// </summary>
    private void SelectThemeByName(string name)
    {
        for (int i = 0; i < _vm.Themes.Count; i++)
        {
            if (_vm.Themes[i] == name)
            {
                _themeDrop.SetSelected((uint)i);
                return;
            }
        }
    }

    private static Label FieldLabel(string text)
    {
        var lbl = new Label(System.Array.Empty<ConstructArgument>())
        {
            Halign = Align.Start
        };
        lbl.AddCssClass("muted");
        lbl.SetText(text);
        return lbl;
    }
}
