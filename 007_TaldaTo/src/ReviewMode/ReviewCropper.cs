namespace TaldaTo.ReviewMode;

/// <summary>
/// Cuts the region around a point of a window's screenshot, and tiles several such crops into one
/// sheet. A crop is "the region around (x, y), clamped to the window", scaled from window points
/// into the image's pixels.
/// </summary>
public static class ReviewCropper {
    /// <summary>The size of a crop, in window points.</summary>
    public const double CropWidth = 360, CropHeight = 240;

    /// <summary>The radius of a drawn pin.</summary>
    public const double PinRadius = 12;

    /// <summary>
    /// The region of <paramref name="image"/> around the window-relative (<paramref name="x"/>,
    /// <paramref name="y"/>): 360 x 240 points, clamped inside the window. The scale from window
    /// points to image pixels is the image's width over <paramref name="windowWidth"/>.
    /// </summary>
    public static ReviewImage? Crop(ReviewImage image, double x, double y,
        double windowWidth, double windowHeight) {
        ArgumentNullException.ThrowIfNull(image);
        // A zero or negative width has no scale, so there is no crop. The height is not checked
        // here.
        if (windowWidth <= 0) return null;

        // A window twice as wide in pixels as in points gives scale 2. The same scale applies
        // vertically, so the image is taken to share the window's aspect.
        double scale = image.Width / windowWidth;
        double width = Math.Min(CropWidth, windowWidth);
        double height = Math.Min(CropHeight, windowHeight);
        // Centered on the point, then pushed back inside the window: in an 800-point window, x =
        // 780 gives left = min(600, 440) = 440, so the crop spans 440 to 800.
        double left = Math.Min(Math.Max(0, x - width / 2), windowWidth - width);
        double top = Math.Min(Math.Max(0, y - height / 2), windowHeight - height);

        // Floor on the near edges and ceiling on the far ones keep every pixel the crop touches.
        // At scale 2, left 440.25 becomes 880 and a far edge of 800.25 becomes 1601.
        int minX = (int)Math.Floor(left * scale), minY = (int)Math.Floor(top * scale);
        int maxX = (int)Math.Ceiling((left + width) * scale),
            maxY = (int)Math.Ceiling((top + height) * scale);
        return image.Cropped(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>The gap around and between a sheet's crops.</summary>
    private const int SheetGap = 16;

    /// <summary>
    /// All the crops tiled at most two across in cells the size of the first crop, with a gap
    /// around and between them, painted the background behind them.
    /// </summary>
    public static ReviewImage? Sheet(IReadOnlyList<ReviewImage> crops,
        (byte Red, byte Green, byte Blue) background) {
        ArgumentNullException.ThrowIfNull(crops);
        if (crops.Count == 0) return null;

        int width = crops[0].Width, height = crops[0].Height;
        int columns = Math.Min(2, crops.Count);
        // Ceiling division: three crops in two columns take two rows, and one crop takes a single
        // column and row.
        int rows = (crops.Count + columns - 1) / columns;
        int sheetWidth = columns * width + (columns + 1) * SheetGap;
        int sheetHeight = rows * height + (rows + 1) * SheetGap;
        // The channels are passed blue, green, red, then alpha 255, so the sheet is opaque with
        // the given background colour.
        var sheet = ReviewImage.Solid(sheetWidth, sheetHeight,
            background.Blue, background.Green, background.Red, 255);

        for (int i = 0; i < crops.Count; i++) {
            ReviewImage crop = crops[i];
            // Cells are laid out by the first crop's size. A smaller later crop leaves background
            // showing in its cell, and a larger one spills toward the next cell.
            int left = SheetGap + i % columns * (width + SheetGap);
            int top = SheetGap + i / columns * (height + SheetGap);
            // Clamped so that a crop larger than its cell still stays inside the sheet.
            int copiedWidth = Math.Min(crop.Width, sheetWidth - left);
            int rows2 = Math.Min(crop.Height, sheetHeight - top);
            for (int row = 0; row < rows2; row++) {
                // The destination offset assumes four bytes per pixel and no row padding in the
                // sheet, while the source rows advance by the crop's own stride.
                Buffer.BlockCopy(crop.Pixels, row * crop.Stride,
                    sheet.Pixels, ((top + row) * sheetWidth + left) * 4, copiedWidth * 4);
            }
        }
        return sheet;
    }
}
