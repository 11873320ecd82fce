using NorlaTo.Models;
using NorlaTo.Services;
using NorlaTo.Services.Capture;

namespace NorlaTo.Tests;

/// <summary>A region recording of the X display (ffmpeg x11grab) with a pause, ending in a playable file.</summary>
public sealed class RecordingTests
{
    [Fact]
    public async Task A_region_recording_with_a_pause_ends_in_a_video_file()
    {
        var folder = Directory.CreateTempSubdirectory("norlato-videos").FullName;
        using var recording = new RecordingService(new AppSettings { RecordingSavePath = folder, RecordMicrophone = false });
        var ended = new TaskCompletionSource<RecordingService.RecordingEndResult>();
        recording.Ended += ended.SetResult;

        // The 321 by 241 region must come out 320 by 240, so odd sizes end up even. A second start
        // while recording must fail.
        var start = await recording.StartAsync(new ScreenRegion(0, 0, 321, 241));
        Assert.True(start.Success, start.Error);
        Assert.False((await recording.StartAsync(null)).Success);
        await Task.Delay(1500);
        recording.RequestPause();
        await Task.Delay(500);
        recording.RequestResume();
        await Task.Delay(1500);
        recording.RequestStop();
        // Ended is awaited through the TaskCompletionSource, since stopping only requests the end.
        var end = await ended.Task.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.True(end.Saved, end.Error);
        Assert.True(end.IsRegion);
        Assert.StartsWith(folder, end.FilePath);
        var probe = CaptureTests.Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"{end.FilePath}\"");
        Assert.Equal("320,240", probe);
    }
}
