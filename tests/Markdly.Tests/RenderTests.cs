namespace Markdly.Tests;

/// <summary>The headless `--render` branch of Program.Main (no GTK, no window).</summary>
[Collection("app")]
public sealed class RenderTests(StandInServer server)
{
    [Fact]
    public void Render_writes_the_document_as_html()
    {
        var input = Path.Combine(server.Home, "render-me.md");
        File.WriteAllText(input, "# Title\n\nA **bold** word.\n\n- one\n- two\n");
        var output = Path.Combine(server.Home, "rendered.html");

        // Success returns 0, and "-o" names the output file.
        Assert.Equal(0, Program.Main(["--render", input, "-o", output]));

        var html = File.ReadAllText(output);
        Assert.Contains("<h1", html);
        Assert.Contains("Title</h1>", html);
        Assert.Contains("<strong>bold</strong>", html);
        Assert.Contains("<li>one</li>", html);
    }

    [Fact]
    public void Render_without_an_output_writes_beside_the_input()
    {
        var input = Path.Combine(server.Home, "beside.md");
        File.WriteAllText(input, "plain text\n");

        // Without "-o" the output takes the input's name with ".html" in the same folder.
        Assert.Equal(0, Program.Main(["--render", input]));

        Assert.Contains("plain text", File.ReadAllText(Path.Combine(server.Home, "beside.html")));
    }

    [Fact]
    public void Render_of_a_missing_file_fails_with_1()
        => Assert.Equal(1, Program.Main(["--render", Path.Combine(server.Home, "nowhere.md")]));

    [Fact]
    public void Render_to_an_unknown_format_fails_with_1()
    {
        var input = Path.Combine(server.Home, "format.md");
        File.WriteAllText(input, "x\n");

        // An unknown "--to" format returns 1.
        Assert.Equal(1, Program.Main(["--render", input, "--to", "rtf"]));
    }
}
