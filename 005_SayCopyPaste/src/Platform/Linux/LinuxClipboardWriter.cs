namespace SayCopyPaste.Platform.Linux;

/// <summary>
/// Writes text to the desktop clipboard through GDK on the GTK main loop. The app keeps
/// owning the clipboard while it runs, so pasted text stays available after the write.
/// </summary>
public sealed class LinuxClipboardWriter : IClipboardWriter
{
    public Task<bool> WriteAsync(string text, CancellationToken ct = default)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT, () =>
        {
            try
            {
                var clipboard = Gdk.Display.GetDefault()?.GetClipboard();
                if (clipboard is null) { done.TrySetResult(false); return false; }
                clipboard.SetText(text);
                // Local means this process now holds the clipboard content.
                done.TrySetResult(clipboard.IsLocal());
            }
            catch (Exception ex)
            {
                Services.DiagnosticLogBuffer.Shared.Add("warn", "clipboard", "clipboard_write_failed", ex);
                done.TrySetResult(false);
            }
            return false;
        });
        return done.Task.WaitAsync(ct);
    }
}
