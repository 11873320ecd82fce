using System.Diagnostics;
using NorlaTo.Models;
using NorlaTo.Services;
using NorlaTo.Services.Capture;
using SkiaSharp;

namespace NorlaTo.Tests;

/// <summary>A full-screen capture of the X display (maim) filed by FileService, and the naming rules it rests on.</summary>
[Collection(StandInServer.Collection)]
public sealed class CaptureTests
{
    // Under the profile: FileService files only into folders there (else the default folder).
    private readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "norlato-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Each access builds a new FileService over the same folder, so nothing is carried in memory
    /// between saves.
    /// </summary>
    private FileService Files => new(new AppSettings { SavePath = folder });

    [Fact]
    public async Task A_full_screen_capture_is_saved_under_the_asked_name_at_the_screen_size()
    {
        var shot = await new LinuxCaptureService().CaptureAsync(CaptureMode.Fullscreen);
        Assert.True(shot.Success, shot.Error);

        // Saving moves the capture, so the temporary file must be gone afterwards. The given name
        // is kept as is, space included.
        var saved = await Files.SaveCaptureAsync(shot.FilePath!, "Known scene.png", "fullscreen");

        Assert.Equal(Path.Combine(folder, "Known scene.png"), saved);
        Assert.False(File.Exists(shot.FilePath));
        using var image = SKBitmap.Decode(saved);
        // xdotool prints the display size as "width height".
        var size = Run("xdotool", "getdisplaygeometry").Split(' ');
        Assert.Equal((int.Parse(size[0]), int.Parse(size[1])), (image.Width, image.Height));
    }

    [Fact]
    public async Task A_cancelled_region_capture_ends_its_selection_tool()
    {
        // Cancelling during region selection must report Cancelled. After a short wait, no maim
        // child of this process may remain.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var shot = await new LinuxCaptureService().CaptureAsync(CaptureMode.Region, cancel.Token);

        Assert.True(shot.Cancelled, shot.Error);
        await Task.Delay(500);
        Assert.Equal("", Run("pgrep", $"-P {Environment.ProcessId} maim"));
    }

    [Fact]
    public async Task A_taken_name_gets_a_number_and_no_name_gets_the_dated_one()
    {
        var first = await Files.SaveCaptureAsync(TempPng(), "Shot", "region");
        // A second save under a taken name gets " (2)". A blank name falls back to the dated form,
        // and MostRecentScreenshot returns that last save.
        var second = await Files.SaveCaptureAsync(TempPng(), "Shot", "region");
        var unnamed = await Files.SaveCaptureAsync(TempPng(), "  ", "region");

        Assert.Equal(Path.Combine(folder, "Shot.png"), first);
        Assert.Equal(Path.Combine(folder, "Shot (2).png"), second);
        Assert.Matches(@"^Screenshot \d{4}-\d\d-\d\d at \d\d\.\d\d\.\d\d\.png$", Path.GetFileName(unnamed));
        Assert.Equal(unnamed, Files.MostRecentScreenshot());
    }

    private static string TempPng()
    {
        var path = Path.Combine(Path.GetTempPath(), $"norlato-test-{Guid.NewGuid():N}.png");
        using var bitmap = new SKBitmap(4, 3);
        using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    internal static string Run(string tool, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        // Output is read to the end before waiting, so a full pipe cannot stall the tool.
        var output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }
}
