using NorlaTo.Services;

namespace NorlaTo.Tests;

/// <summary>Which launch arguments open an image in the markup editor (the rest are capture/record options).</summary>
public sealed class CommandLineTests
{
    [Fact]
    public void Only_existing_absolute_images_outside_the_capture_and_record_options_are_opened()
    {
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
        var files = OpenWith.FilesToOpen(["--capture", "--autostart", "/pics/a.png"], _ => true);

        Assert.Equal(["/pics/a.png"], files);
    }
}
