/*
 * Lets the user pick an export format. The combo box lists one display name per entry of
 * PandocExporter.AllFormats in the same order, so the selected index maps straight back to that
 * array. Confirming stores the format and closes with DialogResult true.
 */
using System.Windows;
using Markdly.Services;
using Markdly.Utilities;

namespace Markdly.Views;

public partial class ExportFormatDialog : Window
{
    /// <summary>The format chosen when the dialog was confirmed.</summary>
    public PandocFormat SelectedFormat { get; private set; }

    public ExportFormatDialog()
    {
        InitializeComponent();
        LanvabexWindowChrome.Apply(this, isDark: !AppTheme.IsLight);

        foreach (var format in PandocExporter.AllFormats)
            FormatCombo.Items.Add(PandocFormatInfo.DisplayName(format));

        FormatCombo.SelectedIndex = 0;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var index = FormatCombo.SelectedIndex;
        // An out-of-range index falls back to the first format, for example -1 when nothing is
        // selected.
        if (index < 0 || index >= PandocExporter.AllFormats.Length)
            index = 0;

        SelectedFormat = PandocExporter.AllFormats[index];
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
