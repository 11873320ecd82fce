using System.Diagnostics;
using NorlaTo.Services;

namespace NorlaTo.Tests;

/// <summary>Which launch arguments open an image in the markup editor (the rest are capture/record options), and a
/// second launch handing its command line to the running app.</summary>
[Collection(StandInServer.Collection)]
public sealed class CommandLineTests
{
    [Fact]
    public async Task A_second_launch_hands_its_command_line_to_the_first_and_exits()
    {
        // A private session bus and home keep the handoff away from the real session and put the
        // log in a known place.
        var home = Directory.CreateTempSubdirectory("norlato-home").FullName;
        using var bus = Start("dbus-daemon", "--session --nofork --print-address=1", null, home);
        var address = await bus.StandardOutput.ReadLineAsync();
        using var first = Start("dotnet", "NorlaTo.dll", address, home);
        Process? second = null;
        try
        {
            var log = Path.Combine(home, ".local", "state", "NorlaTo", "norlato.log");
            // Wait up to a minute for the first instance to log its capture backend, so the second
            // launch finds it running.
            for (var i = 0; i < 600 && !(File.Exists(log) && File.ReadAllText(log).Contains("Capture backend")); i++)
                await Task.Delay(100);
            second = Start("dotnet", "NorlaTo.dll --capture bar", address, home);

            // The second launch must exit with 0 after handing over. The first logs the request
            // and keeps running.
            Assert.True(second.WaitForExit(30_000));
            Assert.Equal(0, second.ExitCode);
            Assert.Contains("Launch asks to capture: bar.", File.ReadAllText(log));
            Assert.False(first.HasExited);
        }
        finally
        {
            if (second is { HasExited: false }) second.Kill();
            first.Kill();
            bus.Kill();
        }
    }

    private static Process Start(string file, string args, string? bus, string home)
    {
        var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory };
        psi.Environment["HOME"] = home;
        // With the XDG variables removed, paths come from HOME, which is where the log is looked
        // for.
        foreach (var v in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_STATE_HOME" }) psi.Environment.Remove(v);
        if (bus is not null) psi.Environment["DBUS_SESSION_BUS_ADDRESS"] = bus;
        return Process.Start(psi)!;
    }

    [Fact]
    public void Only_existing_absolute_images_outside_the_capture_and_record_options_are_opened()
    {
        // "window" and "/pics/region" exist but are values of --capture and --record, so they must
        // not be opened. A relative name and a missing file are dropped, and the file URI is
        // decoded. The repeated path appears once, and a trailing --capture with no value is
        // allowed.
        var existing = new HashSet<string> { "/pics/a.png", "/pics/b c.png", "window", "/pics/region" };

        var files = OpenWith.FilesToOpen(
            ["--capture", "window", "/pics/a.png", "--record", "/pics/region", "--autostart",
             "file:///pics/b%20c.png", "a.png", "/pics/missing.png", "/pics/a.png", "--capture"],
            existing.Contains);

        Assert.Equal(["/pics/a.png", "/pics/b c.png"], files);
    }

    [Fact]
    public void A_flag_after_capture_is_not_taken_as_its_value()
    {
        // A flag right after --capture is not consumed as its value, so the file after it is still
        // opened.
        var files = OpenWith.FilesToOpen(["--capture", "--autostart", "/pics/a.png"], _ => true);

        Assert.Equal(["/pics/a.png"], files);
    }
}
