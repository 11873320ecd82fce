using NorlaTo.Services;
using SkiaSharp;

namespace NorlaTo.Tests;

/// <summary>Text capture: tesseract reads a rendered image of known text.</summary>
public sealed class OcrTests
{
    [Fact]
    public async Task The_text_of_a_rendered_image_is_read_back()
    {
        var path = Path.Combine(Path.GetTempPath(), $"norlato-ocr-test-{Guid.NewGuid():N}.png");
        using (var bitmap = new SKBitmap(900, 160))
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFamilyName("DejaVu Sans"), 56))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("HELLO NORLATO 42", 30, 100, font, paint);
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(path, data.ToArray());
        }

        var result = await OcrService.RunAsync(path, OcrTrigger.Library);

        Assert.Equal(OcrStatus.Success, result.Status);
        Assert.Equal("HELLO NORLATO 42", result.Text.Trim());
    }

    [Fact]
    public async Task An_image_without_text_says_so()
    {
        var path = Path.Combine(Path.GetTempPath(), $"norlato-ocr-test-{Guid.NewGuid():N}.png");
        using (var bitmap = new SKBitmap(300, 100))
        {
            bitmap.Erase(SKColors.White);
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(path, data.ToArray());
        }

        Assert.Equal(OcrStatus.NoText, (await OcrService.RunAsync(path, OcrTrigger.Library)).Status);
    }

    [Fact]
    public void A_prose_line_takes_the_text_of_its_overlapping_literal_line()
    {
        var box = OcrTextAssembler.Box.FromEdges(0, 0, 1, 0.1);
        var result = OcrTextAssembler.Assemble([new("He1lo world", box)], [new("Hello world", box)]);

        Assert.Equal("Hello world", result.Text);
    }
}
