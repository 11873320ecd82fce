using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Diskaroo.Views;

/// <summary>
/// Inviting empty-state shown when no scan is active. The built-in
/// "Scan your Windows drive" button is the prominent call to action because that is the
/// single most common reason someone launches Diskaroo. A secondary "pick any folder"
/// button covers the secondary use-case (external drive, USB stick, network share).
/// </summary>
public partial class EmptyStateView : UserControl
{
    /// <summary>
    /// Carries the drive root to scan, such as "C:\", not a bare letter.
    /// </summary>
    public event EventHandler<string>? ScanDriveRequested;
    public event EventHandler? ScanFolderRequested;

    public EmptyStateView()
    {
        InitializeComponent();
        SetDefaultDriveLabel();
    }

    private void SetDefaultDriveLabel()
    {
        // The Windows folder root is where usable space on the system drive lives.
        // Defaults to C:\ if the OS or the environment cannot report it for some reason.
        try
        {
            var windowsRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (!string.IsNullOrEmpty(windowsRoot))
            {
                // Strips the trailing separator and colon so only the letter remains, e.g. "D:\"
                // becomes "D" and the label reads "Scan D: Drive".
                var driveLetter = windowsRoot.TrimEnd(Path.DirectorySeparatorChar, '\\').TrimEnd(':');
                ScanDriveLabel.Text = $"Scan {driveLetter}: Drive";
            }
        }
        catch
        {
            // If no root is reported, the label from the markup is left as it is; only an
            // exception resets it here.
            ScanDriveLabel.Text = "Scan C: Drive";
        }
    }

    private void ScanDriveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Resolved again on each click rather than cached, so the path sent always matches
            // this lookup; a null root falls back to C:\.
            var windowsRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            ScanDriveRequested?.Invoke(this, windowsRoot ?? "C:\\");
        }
        catch
        {
            ScanDriveRequested?.Invoke(this, "C:\\");
        }
    }

    private void ScanFolderButton_Click(object sender, RoutedEventArgs e)
    {
        ScanFolderRequested?.Invoke(this, EventArgs.Empty);
    }
}
