using System.Windows;
using System.Windows.Controls;
using NorlaTo.Models;
using Key = System.Windows.Input.Key;

namespace NorlaTo.Views;

/// <summary>
/// Modal prompt that lets the user type a filename (without extension) and
/// pick PNG or JPEG via a dropdown ("Export As"). Shown ownerless via
/// ShowDialog().
/// </summary>
public partial class FileNamePromptDialog : Window
{
    public string ConfirmedFileName { get; private set; }
    public ImageFormat ConfirmedFormat { get; private set; }

    private FileNamePromptDialog(string defaultName, ImageFormat defaultFormat)
    {
        InitializeComponent();
        // The defaults are stored first so that a closed dialog or a format without a tag still
        // yields usable values.
        ConfirmedFileName = defaultName;
        ConfirmedFormat = defaultFormat;
        FileNameBox.Text = defaultName;
        FileNameBox.SelectAll();
        // Preselects the dropdown item matching the default format; if none matches, nothing is
        // selected and Confirm keeps the default format.
        foreach (ComboBoxItem item in FormatBox.Items)
        {
            if (item.Tag is string tag &&
                ((defaultFormat == ImageFormat.Jpeg && tag == "jpeg") ||
                 (defaultFormat == ImageFormat.Png && tag == "png")))
            {
                item.IsSelected = true;
                break;
            }
        }

        // Focus the filename TextBox right after WPF finishes layout so the
        // caret blinks correctly and Enter / Esc route to the right window.
        // We use Loaded rather than constructor-time Focus() because WPF
        // doesn't allow keyboard focus on a window that isn't shown yet.
        Loaded += (_, _) =>
        {
            FileNameBox.Focus();
            // Focus() alone sets logical focus; Keyboard.Focus is needed as well so typing goes
            // straight into the box.
            System.Windows.Input.Keyboard.Focus(FileNameBox);
        };
    }

    /// <summary>
    /// Never returns null or an empty name. Cancel, the X, or a blank entry all fall back to
    /// defaultName, and the name carries no extension.
    /// </summary>
    public static (string FileName, ImageFormat Format) Prompt(string defaultName, ImageFormat defaultFormat)
    {
        var dialog = new FileNamePromptDialog(defaultName, defaultFormat);
        var accepted = dialog.ShowDialog() == true;
        return accepted
            ? (
                string.IsNullOrWhiteSpace(dialog.ConfirmedFileName) ? defaultName : dialog.ConfirmedFileName,
                dialog.ConfirmedFormat)
            : (defaultName, defaultFormat);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Confirm();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void FileNameBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Handled stops Enter from also reaching a default button or any other handler.
            e.Handled = true;
            Confirm();
        }
    }

    private void Confirm()
    {
        // Trimmed here, and Prompt replaces a blank result with the default name.
        ConfirmedFileName = (FileNameBox.Text ?? string.Empty).Trim();
        if (FormatBox.SelectedItem is ComboBoxItem item &&
            item.Tag is string tag)
        {
            // Any tag other than "jpeg" maps to PNG.
            ConfirmedFormat = tag == "jpeg" ? ImageFormat.Jpeg : ImageFormat.Png;
        }

        DialogResult = true;
        Close();
    }
}
