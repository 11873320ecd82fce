/*
 * Builds a markup tool palette from code: rows of tool buttons, color swatches, line-thickness
 * pills and text-size pills, each kept in a dictionary from its value to its button. A click on
 * any button assigns the matching Selected property. Each setter stores the value, restyles its
 * group through a Refresh method, and then raises the matching event. The constructor must build
 * every group before the first refresh, and that first refresh paints the defaults without raising
 * any event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using NorlaTo.Models;

namespace NorlaTo.Views.Markup;

public partial class ToolPalette : UserControl
{
    private static readonly Color CoralHighlight =
        (Color)ColorConverter.ConvertFromString("#FF6B6B");

    /// <summary>
    /// Fixes the order and the accessible labels of the tool buttons; each Tool value is also the
    /// key into _toolButtons.
    /// </summary>
    private static readonly (MarkupTool Tool, string Glyph, string Label)[] ToolOrder =
    {
        (MarkupTool.Pen, "\uEC87", "Pen"),
        (MarkupTool.Highlighter, "\uEE56", "Highlight"),
        (MarkupTool.Eraser, "\uE75C", "Eraser"),
        (MarkupTool.Arrow, "\uE74A", "Arrow"),
        (MarkupTool.Rectangle, "\uE7C1", "Rectangle"),
        (MarkupTool.Ellipse, "\uEA3A", "Ellipse"),
        (MarkupTool.Text, "\uE8D2", "Text"),
        (MarkupTool.Blur, "\uE890", "Blur"),
        (MarkupTool.Crop, "\uE7A8", "Crop"),
    };

    /// <summary>
    /// These four maps let each Refresh method restyle every button in a group without walking the
    /// visual tree.
    /// </summary>
    private readonly Dictionary<MarkupTool, Button> _toolButtons = new();
    private readonly Dictionary<Color, Button> _colorSwatches = new();
    private readonly Dictionary<LineThickness, Button> _thicknessButtons = new();
    private readonly Dictionary<double, Button> _textSizeButtons = new();

    private MarkupTool _selectedTool;
    private Color _selectedColor = EditorPalette.Default;
    private LineThickness _selectedThickness = LineThickness.Medium;
    /// <summary>
    /// Starts at 24, so the text-size pill keyed 24 appears selected at startup, if
    /// TextFontSize.All contains that size.
    /// </summary>
    private double _selectedTextSize = 24;

    public ToolPalette()
    {
        // InitializeComponent runs first because the Build methods add children to panels named in
        // XAML, and FindResource needs resources that the markup loads. The Refresh calls come
        // after every Build, because they only iterate buttons already in the dictionaries.
        InitializeComponent();
        BuildToolButtons();
        BuildColorSwatches();
        BuildThicknessButtons();
        BuildTextSizeButtons();
        RefreshToolSelection();
        RefreshColorSelection();
        RefreshThicknessSelection();
        RefreshTextSizeSelection();
    }

    public event Action<MarkupTool>? ToolChanged;
    public event Action<Color>? ColorChanged;
    public event Action<LineThickness>? ThicknessChanged;
    public event Action<double>? TextSizeChanged;

    public MarkupTool SelectedTool
    {
        get => _selectedTool;
        // Setting the value it already holds returns at once, so no event is raised and the
        // visibility of TextSizePanel is left alone.
        set
        {
            if (_selectedTool == value) return;
            _selectedTool = value;
            RefreshToolSelection();
            // The text-size row only shows while the Text tool is chosen.
            TextSizePanel.Visibility =
                value == MarkupTool.Text ? Visibility.Visible : Visibility.Collapsed;
            ToolChanged?.Invoke(value);
        }
    }

    public Color SelectedColor
    {
        get => _selectedColor;
        set
        {
            if (_selectedColor == value) return;
            _selectedColor = value;
            RefreshColorSelection();
            ColorChanged?.Invoke(value);
        }
    }

    public LineThickness SelectedThickness
    {
        get => _selectedThickness;
        set
        {
            if (_selectedThickness == value) return;
            _selectedThickness = value;
            RefreshThicknessSelection();
            ThicknessChanged?.Invoke(value);
        }
    }

    public double SelectedTextSize
    {
        get => _selectedTextSize;
        set
        {
            // Sizes within 0.01 count as equal, so 24.005 after 24 returns here with no refresh
            // and no event.
            if (Math.Abs(_selectedTextSize - value) < 0.01) return;
            _selectedTextSize = value;
            RefreshTextSizeSelection();
            TextSizeChanged?.Invoke(value);
        }
    }

    private void BuildToolButtons()
    {
        // The foreach variable is a fresh copy on each pass, so each click handler assigns its own
        // tool and not the last one in ToolOrder.
        foreach (var (tool, glyph, label) in ToolOrder)
        {
            var button = new Button
            {
                Style = (Style)FindResource("ToolButtonStyle"),
                Tag = tool,
                Content = BuildToolContent(glyph, label),
            };
            // The automation id uses the enum name, for example Tool_Pen, and the accessible name
            // uses the label.
            AutomationProperties.SetAutomationId(button, $"Tool_{tool}");
            AutomationProperties.SetName(button, label);
            button.Click += (_, _) => SelectedTool = tool;
            _toolButtons[tool] = button;
            ToolButtons.Children.Add(button);
        }
    }

    /// <summary>
    /// Stacks the icon glyph, drawn in the Segoe MDL2 Assets font, above a small caption.
    /// </summary>
    private static StackPanel BuildToolContent(string glyph, string label)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical };
        panel.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 9,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0),
        });
        return panel;
    }

    private void BuildColorSwatches()
    {
        foreach (var color in EditorPalette.All)
        {
            // The translucent white 1px border matches what RefreshColorSelection uses for
            // unselected swatches, so a swatch looks the same before and after the first refresh.
            var swatch = new Button
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(3),
                Background = new SolidColorBrush(color),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = color,
                Template = BuildSwatchTemplate(),
            };
            // EditorPaletteNames.Name supplies both the automation id suffix and the accessible
            // name, and RefreshColorSelection uses it again for the indicator text.
            var name = EditorPaletteNames.Name(color);
            AutomationProperties.SetAutomationId(swatch, "Swatch_" + name);
            AutomationProperties.SetName(swatch, name);
            swatch.Click += (_, _) => SelectedColor = color;
            _colorSwatches[color] = swatch;
            ColorSwatches.Children.Add(swatch);
        }
    }

    /// <summary>
    /// Replaces the default button chrome with a rounded Border. Every swatch gets its own template
    /// from a separate call.
    /// </summary>
    private static ControlTemplate BuildSwatchTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        // These template bindings pass the button's own Background, BorderBrush and
        // BorderThickness down to the Border. Without them, the border changes made by
        // RefreshColorSelection would not appear.
        border.SetBinding(
            Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
            });
        border.SetBinding(
            Border.BorderBrushProperty,
            new System.Windows.Data.Binding("BorderBrush")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
            });
        border.SetBinding(
            Border.BorderThicknessProperty,
            new System.Windows.Data.Binding("BorderThickness")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
            });
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));

        return new ControlTemplate(typeof(Button))
        {
            VisualTree = border,
        };
    }

    private void BuildThicknessButtons()
    {
        foreach (var thickness in new[]
                 {
                     LineThickness.Thin,
                     LineThickness.Medium,
                     LineThickness.Thick,
                 })
        {
            var button = new Button
            {
                Style = (Style)FindResource("PillButtonStyle"),
                Tag = thickness,
                Content = BuildThicknessContent(thickness),
            };
            AutomationProperties.SetAutomationId(button, $"Thickness_{thickness}");
            AutomationProperties.SetName(button, thickness.ToString());
            button.Click += (_, _) => SelectedThickness = thickness;
            _thicknessButtons[thickness] = button;
            ThicknessButtons.Children.Add(button);
        }
    }

    private static StackPanel BuildThicknessContent(LineThickness t)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The bar height is the thickness enum's integer value, and a corner radius of half that
        // height rounds the ends. For example, a value of 4 gives a 28×4 bar with radius 2.
        panel.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Width = 28,
            Height = (int)t,
            RadiusX = (int)t / 2.0,
            RadiusY = (int)t / 2.0,
            Fill = new SolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = t.ToString(),
            FontSize = 10,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        return panel;
    }

    private void BuildTextSizeButtons()
    {
        foreach (var size in TextFontSize.All)
        {
            var button = new Button
            {
                Style = (Style)FindResource("PillButtonStyle"),
                Tag = size,
                Content = new TextBlock
                {
                    Text = size.ToString("0"),
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            };
            // The automation id and the name use the same rounded form, for example TextSize_24
            // and "24 pt".
            AutomationProperties.SetAutomationId(button, $"TextSize_{size:0}");
            AutomationProperties.SetName(button, $"{size:0} pt");
            button.Click += (_, _) => SelectedTextSize = size;
            // Double keys are matched exactly here, but RefreshTextSizeSelection compares with a
            // 0.01 tolerance instead of looking the size up.
            _textSizeButtons[size] = button;
            TextSizeButtons.Children.Add(button);
        }
    }

    private void RefreshToolSelection()
    {
        foreach (var (tool, button) in _toolButtons)
        {
            // The selected button gets the highlight background with white text, and every other
            // button goes transparent with grey text. A new brush is built for each button on each
            // refresh.
            button.Background = tool == _selectedTool
                ? new SolidColorBrush(CoralHighlight)
                : Brushes.Transparent;
            button.Foreground = tool == _selectedTool
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(0xB8, 0xB8, 0xBE));
        }

        // Updates the indicator text only when that named element is not null.
        if (CurrentToolIndicator is not null)
            CurrentToolIndicator.Text = _selectedTool.ToString();
    }

    private void RefreshColorSelection()
    {
        foreach (var (color, swatch) in _colorSwatches)
        {
            // The chosen swatch is marked with a solid white border 2px thick. All others go back
            // to the faint 1px border set when they were built.
            if (color == _selectedColor)
            {
                swatch.BorderBrush = new SolidColorBrush(Colors.White);
                swatch.BorderThickness = new Thickness(2);
            }
            else
            {
                swatch.BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
                swatch.BorderThickness = new Thickness(1);
            }
        }

        if (CurrentColorIndicator is not null)
            CurrentColorIndicator.Text = EditorPaletteNames.Name(_selectedColor);
    }

    private void RefreshThicknessSelection()
    {
        foreach (var (thickness, button) in _thicknessButtons)
        {
            button.Background = thickness == _selectedThickness
                ? new SolidColorBrush(CoralHighlight)
                : Brushes.Transparent;
            button.Foreground = thickness == _selectedThickness
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(0xB8, 0xB8, 0xBE));
        }

        if (CurrentThicknessIndicator is not null)
            CurrentThicknessIndicator.Text = _selectedThickness.ToString();
    }

    private void RefreshTextSizeSelection()
    {
        foreach (var (size, button) in _textSizeButtons)
        {
            // The same 0.01 tolerance as the setter decides which pill is highlighted. A size of
            // 24.004 therefore lights the 24 pill.
            button.Background = Math.Abs(size - _selectedTextSize) < 0.01
                ? new SolidColorBrush(CoralHighlight)
                : Brushes.Transparent;
            button.Foreground = Math.Abs(size - _selectedTextSize) < 0.01
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(0xB8, 0xB8, 0xBE));
        }

        // The indicator shows the size rounded to a whole number, in the same format as the pill
        // captions.
        if (CurrentTextSizeIndicator is not null)
            CurrentTextSizeIndicator.Text = _selectedTextSize.ToString("0");
    }
}
