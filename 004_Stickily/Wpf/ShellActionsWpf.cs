using System.Diagnostics;
using System.Windows;
using Stickily.Services;

namespace Stickily.Utilities;

/// <summary>The Windows shell's side of <see cref="ShellActions"/>: window drags and Explorer; failures are logged, never thrown.</summary>
public static class ShellActionsWpf
{
    extension(ShellActions)
    {
        /// <summary>Starts a drag of the window; false when the mouse button was already up.</summary>
        public static bool TryBeginDragMove(Window window, string label)
        {
            try
            {
                window.DragMove();
                return true;
            }
            catch (InvalidOperationException ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "shell", $"Could not drag {label}.", ex);
                return false;
            }
        }

        /// <summary>Opens Explorer on the file's folder with the file selected.</summary>
        public static bool TryRevealInExplorer(string path, string label)
        {
            if (!File.Exists(path))
            {
                DiagnosticLogBuffer.Shared.Add("warn", "shell", $"Could not reveal {label}: the file is missing.");
                return false;
            }
            try
            {
                // The path is quoted because /select, would otherwise split at the first space.
                using var process = Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
                return process is not null;
            }
            catch (Exception ex)
            {
                DiagnosticLogBuffer.Shared.Add("warn", "shell", $"Could not reveal {label}.", ex);
                return false;
            }
        }
    }
}
