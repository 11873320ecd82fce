/*
 * Builds a package-manager install command for missing tools and shows it in a small GTK window
 * where the user can copy it and ask for a recheck. InstallCommand picks the first package manager
 * whose probe executable `which` can find, maps each tool to that manager's package names, and
 * prefixes them with the install verb. Show computes the command on the calling thread, then
 * builds the window on the UI thread through UiDispatcher.Post. Recheck runs the caller's
 * isSatisfied check on a worker task and posts the result back; the window closes and onReady runs
 * only when that check succeeds.
 */
using System.Diagnostics;
using TalviDex;
using Gtk;
using NorlaTo.Utilities;
namespace NorlaTo.Gtk;
/// <summary>
/// Shows the install command for missing tools, lets the user copy it to the clipboard,
/// and re-probes on "Recheck &amp; continue" before handing control back to the caller.
/// </summary>
internal static class DependencyGuide
{
    /// <summary>
    /// Key selects the column in Packages, Probe is the executable looked up on PATH, and
    /// InstallVerb is the prefix of the final command.
    /// </summary>
    private readonly record struct PackageManager(string Key, string Probe, string InstallVerb);

    // Ordered by how likely the host is to use it.
    private static readonly PackageManager[] Managers =
    [
        new("apt", "apt-get", "sudo apt install"),
        new("dnf", "dnf", "sudo dnf install"),
        new("pacman", "pacman", "sudo pacman -S"),
        new("zypper", "zypper", "sudo zypper install"),
    ];

    /// Package names per tool and package manager; most are the same name everywhere.
    private static readonly Dictionary<string, Dictionary<string, string>> Packages = new()
    {
        ["ffmpeg"] = new() { ["apt"] = "ffmpeg", ["dnf"] = "ffmpeg", ["pacman"] = "ffmpeg", ["zypper"] = "ffmpeg" },
        ["slop"] = new() { ["apt"] = "slop", ["dnf"] = "slop", ["pacman"] = "slop", ["zypper"] = "slop" },
        ["slurp"] = new() { ["apt"] = "slurp", ["dnf"] = "slurp", ["pacman"] = "slurp", ["zypper"] = "slurp" },
        ["grim"] = new() { ["apt"] = "grim", ["dnf"] = "grim", ["pacman"] = "grim", ["zypper"] = "grim" },
        ["maim"] = new() { ["apt"] = "maim", ["dnf"] = "maim", ["pacman"] = "maim", ["zypper"] = "maim" },
        ["gnome-screenshot"] = new() { ["apt"] = "gnome-screenshot", ["dnf"] = "gnome-screenshot", ["pacman"] = "gnome-screenshot", ["zypper"] = "gnome-screenshot" },
        // KDE's package is named differently on Debian-based systems.
        ["spectacle"] = new() { ["apt"] = "kde-spectacle", ["dnf"] = "spectacle", ["pacman"] = "spectacle", ["zypper"] = "spectacle" },
        // tesseract's English model is listed explicitly for pacman and zypper.
        ["tesseract"] = new() { ["apt"] = "tesseract-ocr", ["dnf"] = "tesseract", ["pacman"] = "tesseract tesseract-data-eng", ["zypper"] = "tesseract-ocr tesseract-ocr-traineddata-english" },
    };

    /// The one command to copy, for whichever package manager this box runs. Unknown tools
    /// pass through verbatim so the user can still see and paste the name.
    internal static string InstallCommand(IReadOnlyList<string> tools)
    {
        var mgr = DetectManager();
        // Each tool becomes its mapped package string, or stays as it is when the tool or manager
        // key is unmapped. Entries with several words are split, and Distinct drops repeats. For
        // example, ["tesseract", "ffmpeg"] under pacman yields tesseract, tesseract-data-eng and
        // ffmpeg after "sudo pacman -S".
        var packages = tools
            .Select(t => Packages.TryGetValue(t, out var byMgr) && byMgr.TryGetValue(mgr.Key, out var p) ? p : t)
            .SelectMany(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Distinct()
            .ToArray();
        // With an empty tool list the result is the verb followed by a single space.
        return $"{mgr.InstallVerb} {string.Join(' ', packages)}";
    }

    private static PackageManager DetectManager()
    {
        // Probes run in array order, so a host that has both apt-get and dnf gets apt. Each probe
        // starts its own `which` process.
        foreach (var mgr in Managers)
            if (OnPath(mgr.Probe)) return mgr;
        // Reached when no probe succeeds, including when `which` itself cannot be started.
        return Managers[0]; // Debian unless something says otherwise
    }

    /// Small window: explanation + the copyable command + Recheck.
    internal static void Show(global::Gtk.Application app, string title, string explanation,
        IReadOnlyList<string> tools, Func<bool> isSatisfied, Action onReady)
    {
        // Computed before posting, so the `which` probes run on the caller's thread rather than
        // the UI thread.
        var command = InstallCommand(tools);
        UiDispatcher.Post(() =>
        {
            var win = ApplicationWindow.New(app);
            win.Title = title;
            win.SetDefaultSize(480, -1);
            win.AddCssClass("norlato-root");

            var root = GtkUi.Box(Orientation.Vertical, 12);
            root.MarginStart = root.MarginEnd = root.MarginTop = root.MarginBottom = 20;

            var heading = new Label();
            heading.AddCssClass("h1");
            heading.SetText(title);
            heading.Halign = Align.Start;
            root.Append(heading);

            var body = new Label
            {
                Wrap = true,
                MaxWidthChars = 46,
                Xalign = 0,
                Halign = Align.Start,
            };
            body.AddCssClass("muted");
            // The explanation is shown first, then a fixed instruction that names the Recheck
            // button.
            body.SetText(explanation + "\n\nOpen a terminal, run the command below, then come back and click “Recheck & continue.”");
            root.Append(body);

            var cmdLabel = new Label
            {
                Xalign = 0,
                Halign = Align.Start,
                Selectable = true,
                Wrap = true,
                MaxWidthChars = 46,
            };
            cmdLabel.AddCssClass("dep-command");
            cmdLabel.SetText(command);
            // The command is styled as a monospace block. Because the label is selectable, the
            // text can still be copied by hand if the clipboard fails.
            GtkUi.AddInlineCss(cmdLabel,
                "label.dep-command { font-family: monospace; background: rgba(255,255,255,0.08); " +
                "border-radius: 6px; padding: 10px 12px; }");
            root.Append(cmdLabel);

            var status = new Label
            {
                Wrap = true,
                MaxWidthChars = 46,
                Xalign = 0,
                Halign = Align.Start,
            };
            status.AddCssClass("muted");
            status.SetVisible(false);
            root.Append(status);

            var buttons = GtkUi.Box(Orientation.Horizontal, 8);
            buttons.MarginTop = 4;

            var copyBtn = Button.NewWithLabel("Copy command");
            copyBtn.AddCssClass("cta-secondary");
            copyBtn.OnClicked += (_, _) =>
            {
                // A clipboard failure is only logged, and the status line still reports "Copied".
                try { Gdk.Display.GetDefault()?.GetClipboard()?.SetText(command); }
                catch (Exception ex) { Log.Warn($"Copy command failed: {ex.Message}", "app"); }
                status.SetText("Copied. Paste it into a terminal and run it, then click “Recheck & continue.”");
                status.SetVisible(true);
            };
            buttons.Append(copyBtn);

            var recheck = Button.NewWithLabel("Recheck & continue");
            recheck.AddCssClass("cta-primary");
            recheck.OnClicked += (_, _) =>
            {
                // Disabling the button stops overlapping checks while one is in flight. It is
                // re-enabled only on the failure path.
                recheck.SetSensitive(false);
                status.SetText("Checking…");
                status.SetVisible(true);
                Task.Run(() =>
                {
                    bool ok;
                    // An exception from isSatisfied counts as not satisfied, so the user sees the
                    // retry message instead of a crash on the worker thread.
                    try { ok = isSatisfied(); }
                    catch { ok = false; }
                    // The result is posted back because GTK widgets are touched only on the UI
                    // thread.
                    UiDispatcher.Post(() =>
                    {
                        if (ok)
                        {
                            // The window closes before onReady runs. Exceptions from onReady are
                            // logged and not rethrown into the UI callback.
                            win.Close();
                            try { onReady(); }
                            catch (Exception ex) { Log.Warn($"Dependency onReady failed: {ex.Message}", "app"); }
                        }
                        else
                        {
                            status.SetText("Still not detected. Make sure the install finished (and the " +
                                           "terminal shows no error), then try again.");
                            recheck.SetSensitive(true);
                        }
                    });
                });
            };
            buttons.Append(recheck);

            // This expanding spacer pushes Close to the right end of the button row.
            var spacer = GtkUi.Box(Orientation.Horizontal, 0);
            spacer.Hexpand = true;
            buttons.Append(spacer);

            var closeBtn = Button.NewWithLabel("Close");
            // Close only closes the window, so onReady never runs on this path.
            closeBtn.OnClicked += (_, _) => win.Close();
            buttons.Append(closeBtn);

            root.Append(buttons);
            win.SetChild(root);
            win.Present();
        });
    }

    /// "Is this on PATH", probed with `which` directly so there is no shell involved.
    private static bool OnPath(string tool)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "which",
                Arguments = tool,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Output and error are redirected so `which` prints nothing to the app's console. Only
            // its exit code decides the result.
            using var proc = Process.Start(psi);
            if (proc is null) return false;
            // This waits at most two seconds. If `which` is still running after that, reading
            // ExitCode throws, and the catch turns that into false.
            proc.WaitForExit(2000);
            return proc.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

}
