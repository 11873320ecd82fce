using Stickily.Services;

namespace Stickily.Gtk;

using Gtk = global::Gtk;

/// <summary>
/// Presents an <see cref="UpdateCheckResult"/> to the person, over the
/// GTK main loop. When the caller has a status line, messages go there;
/// without one, a notice falls back to a small modal window.
/// </summary>
internal static class UpdatePrompt
{
    /// <summary>
    /// Announce the result. <paramref name="setStatus"/> is the caller's
    /// status line; callers without one pass <c>null</c>, and a notice is
    /// then shown in a one-off modal instead.
    /// </summary>
    public static async Task PresentAsync(
        UpdateCheckResult result, Gtk.Window? parent, Action<string>? setStatus)
    {
        // The three cases are matched by type; any other result falls through with nothing
        // announced.
        switch (result)
        {
            case UpdateCheckResult.UpToDate upToDate:
                await Notify(setStatus, parent,
                    $"You're on the latest version ({upToDate.Version}).");
                break;
            case UpdateCheckResult.Error error:
                await Notify(setStatus, parent, error.Message);
                break;
            case UpdateCheckResult.UpdateReady ready:
                // Announced before the prompt, so the status line already names the version while
                // the person decides.
                setStatus?.Invoke($"Update {ready.Version} is available.");
                // Only the Install button applies the update. Every other
                // close (Esc, the title-bar control, Later) declines.
                bool install;
                try
                {
                    install = await ConfirmInstallAsync(ready.Version, parent);
                }
                catch (Exception confirmFault)
                {
                    // A window that cannot be shown is not an install
                    // decision — decline, and say so.
                    DiagnosticLogBuffer.Shared.Add("info", "update",
                        "Update confirmation could not be shown.", confirmFault);
                    await Notify(setStatus, parent,
                        $"Update {ready.Version} is available. Please try again to install it.");
                    break;
                }
                // Both Later and any window close land here, since only the Install button settles
                // the task with true.
                if (!install)
                {
                    setStatus?.Invoke(
                        $"Update {ready.Version} is available — choose Check for Updates when you're ready to install it.");
                    break;
                }
                // Shown before ApplyAsync because a successful apply may restart the app and never
                // return here.
                setStatus?.Invoke($"Installing update {ready.Version}…");
                try
                {
                    // A false result means the ready update went stale, not that it failed; it
                    // asks for a fresh check rather than a retry.
                    if (!await ready.ApplyAsync())
                        await Notify(setStatus, parent,
                            $"Update {ready.Version} is no longer the one to install. Choose Check for Updates to see what's available now.");
                }
                catch (Exception fault)
                {
                    // Log the fault; the person gets a short message, never a stack.
                    DiagnosticLogBuffer.Shared.Add("info", "update",
                        "Update apply failed.", fault);
                    await Notify(setStatus, parent,
                        "Couldn't finish the update. Please try again later.");
                }
                break;
        }
    }

    /// <summary>
    /// The caller's status line when it has one; otherwise a one-off modal.
    /// </summary>
    private static async Task Notify(
        Action<string>? setStatus, Gtk.Window? parent, string message)
    {
        // With a status line, nothing modal opens, so a caller in its own window is never
        // interrupted by a second one.
        if (setStatus is not null)
        {
            setStatus(message);
            return;
        }
        try
        {
            await ShowInfoAsync(message, parent);
        }
        catch (Exception fault)
        {
            // A notice that cannot be shown is logged. Never surface a stack.
            DiagnosticLogBuffer.Shared.Add("info", "update",
                "Update notice could not be shown.", fault);
        }
    }

    /// <summary>
    /// One quiet acknowledgement — same window discipline as the install
    /// prompt. Resolves when dismissed; any close path counts as "OK".
    /// </summary>
    private static Task ShowInfoAsync(string message, Gtk.Window? parent)
    {
        // Settled exactly once: by OK, or by any close request; the later path finds the task
        // settled and returns.
        var tcs = new TaskCompletionSource<bool>();
        var window = NewModal("Sticki.ly", parent, out var box);

        var label = Gtk.Label.New(message);
        label.Wrap = true;
        label.Xalign = 0f;
        label.Halign = Gtk.Align.Start;
        box.Append(label);

        var buttons = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        buttons.Halign = Gtk.Align.End;
        var ok = Gtk.Button.NewWithLabel("OK");
        try { ok.AddCssClass("suggested-action"); } catch { }
        buttons.Append(ok);
        box.Append(buttons);

        window.Child = box;
        ok.OnClicked += (_, _) => SettleClose();
        // Returning false lets GTK destroy the window itself; destroying here as well would run
        // teardown twice.
        window.OnCloseRequest += (_, _) =>
        {
            tcs.TrySetResult(true);
            return false;                                // let the default destroy run
        };
        window.Present();
        return tcs.Task;

        void SettleClose()
        {
            // Guards against a second click or a click racing the close, so Destroy runs at most
            // once.
            if (!tcs.TrySetResult(true)) return;
            try { window.Destroy(); } catch { }
        }
    }

    /// <summary>
    /// Resolves true only from the Install button; Later and every close request resolve false.
    /// </summary>
    private static Task<bool> ConfirmInstallAsync(string version, Gtk.Window? parent)
    {
        var tcs = new TaskCompletionSource<bool>();
        var window = NewModal("Update available", parent, out var box);

        var line1 = Gtk.Label.New($"Sticki.ly {version} is ready to install.");
        line1.Wrap = true;
        line1.Xalign = 0f;
        line1.Halign = Gtk.Align.Start;
        box.Append(line1);

        var line2 = Gtk.Label.New("Install it now and restart Sticki.ly?");
        line2.Wrap = true;
        line2.Xalign = 0f;
        line2.Halign = Gtk.Align.Start;
        try { line2.AddCssClass("muted"); } catch { }
        box.Append(line2);

        // Later first, Install last — the GNOME reading order.
        var buttons = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        buttons.Halign = Gtk.Align.End;
        var later = Gtk.Button.NewWithLabel("Later");
        var install = Gtk.Button.NewWithLabel("Install");
        try { install.AddCssClass("suggested-action"); } catch { }
        buttons.Append(later);
        buttons.Append(install);
        box.Append(buttons);

        window.Child = box;
        later.OnClicked += (_, _) => SettleClose(false);
        install.OnClicked += (_, _) => SettleClose(true);
        // A close through Esc or the title bar is a decline, matching Later.
        window.OnCloseRequest += (_, _) =>
        {
            tcs.TrySetResult(false);
            return false;                                // let the default destroy run
        };
        window.Present();
        return tcs.Task;

        void SettleClose(bool value)
        {
            // The first settlement wins; a repeat click after the window is going away does
            // nothing.
            if (!tcs.TrySetResult(value)) return;
            try { window.Destroy(); } catch { }
        }
    }

    /// <summary>
    /// The box is handed back unattached; each caller fills it and sets it as the window's child
    /// before presenting.
    /// </summary>
    private static Gtk.Window NewModal(string title, Gtk.Window? parent, out Gtk.Box box)
    {
        var window = Gtk.Window.New();
        window.Title = title;
        window.Modal = true;
        window.Resizable = false;
        // Without a parent the modal has nothing to sit above, so it is placed as a free window.
        if (parent is not null) window.TransientFor = parent;
        try { window.AddCssClass("stickily-root"); } catch { }
        box = Gtk.Box.New(Gtk.Orientation.Vertical, 16);
        box.MarginTop = 20;
        box.MarginBottom = 20;
        box.MarginStart = 24;
        box.MarginEnd = 24;
        return window;
    }
}
