using Gtk;

namespace Markdly.Services;

/// <summary>
/// Page setup for printing: portrait with 0.75in margins on all four sides.
/// Drives only the native print dialog and the system print queue; it never
/// writes @page into exported HTML.
/// </summary>
internal static class PrintPaper
{
    /// <summary>The 0.75in margin value.</summary>
    public const double MarginInches = 0.75;

    public static PageSetup Create()
    {
        // Built fresh on every call, so each print operation owns its own setup and one caller
        // changing it cannot affect another.
        var setup = PageSetup.New();
        setup.SetOrientation(PageOrientation.Portrait);
        // Each margin is set separately in inches; changing MarginInches moves all four together.
        setup.SetTopMargin(MarginInches, Unit.Inch);
        setup.SetBottomMargin(MarginInches, Unit.Inch);
        setup.SetLeftMargin(MarginInches, Unit.Inch);
        setup.SetRightMargin(MarginInches, Unit.Inch);
        return setup;
    }
}
