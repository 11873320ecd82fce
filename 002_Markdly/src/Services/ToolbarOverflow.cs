namespace Markdly.Services;

/// <summary>
/// Pure give-way planning for the editor toolbar's overflow ("more") menu. Actions are hidden
/// in <see cref="GiveWayOrder"/> until the visible bar fits; hidden actions other than the
/// informational labels (word count, cloud label) move into the more menu.
/// </summary>
public static class ToolbarOverflow
{
    // Stable ids of the toolbar actions.

    public const string WordCount = "wordCount";
    public const string Appearance = "appearance";
    public const string TextSize = "textSize";
    /// <summary>
    /// CloudLabel and WordCount are informational; hiding them never brings up the more button.
    /// </summary>
    public const string CloudLabel = "cloudLabel";
    public const string CopyRich = "copyRich";
    public const string Workspace = "workspace";
    public const string Encrypt = "encrypt";
    public const string Export = "export";
    public const string Open = "open";
    public const string New = "new";
    public const string Save = "save";

    // Format group (left cluster).
    public const string Bold = "bold";
    public const string Italic = "italic";
    public const string InlineCode = "inlineCode";
    public const string CodeBlock = "codeBlock";
    public const string Link = "link";
    public const string Table = "table";
    public const string Heading1 = "h1";
    public const string Heading2 = "h2";
    public const string Heading3 = "h3";
    public const string Quote = "quote";
    public const string BulletList = "bulletList";
    public const string NumberedList = "numberedList";
    public const string TaskList = "taskList";
    public const string Rule = "rule";
    public const string PageBreak = "pageBreak";

    /// <summary>
    /// True for an action whose hidden form is an entry in the more menu; the word count and
    /// the cloud label just drop away.
    /// </summary>
    public static bool MovesToMore(string id) => id != CloudLabel && id != WordCount;

    /// <summary>True when any of the <paramref name="hidden"/> ids needs the more menu.</summary>
    public static bool ShowsMore(IReadOnlySet<string> hidden) => hidden.Any(MovesToMore);

    /// <summary>
    /// The give-way order: the informational labels and the right-hand actions first, then the
    /// format group from its last button back to its first.
    /// </summary>
    public static readonly IReadOnlyList<string> GiveWayOrder = new[]
    {
        WordCount, Appearance, TextSize, CloudLabel, CopyRich,
        Workspace, Encrypt, Export, Open, New, Save,
        PageBreak, Table, Rule, TaskList, NumberedList, BulletList, Quote,
        Link, CodeBlock, InlineCode, Heading3, Heading2, Heading1, Italic, Bold,
    };

    /// <summary>The format group's ids in toolbar order.</summary>
    public static readonly IReadOnlyList<string> FormatGroup = new[]
    {
        Bold, Italic, InlineCode, CodeBlock, Link, Table, Heading1, Heading2,
        Heading3, Quote, BulletList, NumberedList, TaskList, Rule, PageBreak,
    };

    /// <summary>The more menu's sections, in order.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<string>> MenuSections = new[]
    {
        new[] { New, Open, Save, Export, Encrypt }, FormatGroup, new[] { Workspace, CopyRich }, new[] { TextSize }, new[] { Appearance }, new[] { WordCount },
    };

    /// <summary>The more-menu header and gesture text per id.</summary>
    public static readonly IReadOnlyDictionary<string, (string Header, string? Gesture)> MenuText =
        new Dictionary<string, (string Header, string? Gesture)>
        {
            [New] = ("New", "Ctrl+N"),
            [Open] = ("Open…", "Ctrl+O"),
            [Save] = ("Save", "Ctrl+S"),
            [Export] = ("Export…", "Ctrl+E"),
            [Encrypt] = ("Encrypt Document…", null),
            [Bold] = ("Bold", "Ctrl+B"),
            [Italic] = ("Italic", "Ctrl+I"),
            [InlineCode] = ("Inline code", "Ctrl+Shift+E"),
            [CodeBlock] = ("Code block", null),
            [Link] = ("Link", "Ctrl+K"),
            [Table] = ("Table", null),
            [Heading1] = ("Heading 1", null),
            [Heading2] = ("Heading 2", null),
            [Heading3] = ("Heading 3", null),
            [Quote] = ("Blockquote", null),
            [BulletList] = ("Bullet list", null),
            [NumberedList] = ("Numbered list", null),
            [TaskList] = ("Task list", null),
            [Rule] = ("Horizontal rule", null),
            [PageBreak] = ("Page break", null),
            [Workspace] = ("Show AI Workspace", "Ctrl+Alt+0"),
            [CopyRich] = ("Copy rich", "Ctrl+Shift+C"),
        };

    /// <summary>
    /// Decides which actions are hidden so the visible bar fits <paramref name="available"/>.
    /// <para>
    /// <paramref name="widths"/> maps an action id to its rendered width; missing or
    /// non-positive entries contribute 0. <paramref name="fixedWidth"/> is the width of the
    /// always-visible parts. <paramref name="moreWidth"/> is the more button's own width, added
    /// once an action that moves to the more menu is hidden.
    /// </para>
    /// <para>
    /// Ids are hidden in <see cref="GiveWayOrder"/> while the needed width exceeds
    /// available + 0.5. A format group left with exactly one visible button folds that button too.
    /// </para>
    /// </summary>
    public static IReadOnlySet<string> Plan(
        double available,
        double fixedWidth,
        IReadOnlyDictionary<string, double> widths,
        double moreWidth)
    {
        // Missing, zero, negative or NaN widths count as 0, so an unmeasured action is hidden at
        // no gain.
        double Width(string id) => widths.TryGetValue(id, out var w) && w > 0 ? w : 0;

        var hidden = new HashSet<string>(StringComparer.Ordinal);

        // Starts with every action visible and subtracts each hidden width in turn.
        double needed = fixedWidth + GiveWayOrder.Sum(Width);
        var any = false;
        foreach (var id in GiveWayOrder)
        {
            // The 0.5 slack absorbs sub-pixel layout rounding. The more button's width counts only
            // once something that moves to the menu is hidden. Example: available 500, needed 520,
            // more 30: hiding a 40-wide label gives 480 fits; hiding a 40-wide Appearance gives
            // 480+30=510 and continues.
            if (needed + (any ? moreWidth : 0) <= available + 0.5) break;
            hidden.Add(id);
            needed -= Width(id);
            // Once the more button is charged it stays charged for the rest of the loop.
            any |= MovesToMore(id);
        }

        var remainingFormat = FormatGroup.Where(id => !hidden.Contains(id)).ToList();
        // A lone format button is folded too, so the group is never left as a single stray button;
        // the plan may then be narrower than required.
        if (remainingFormat.Count == 1)
            hidden.Add(remainingFormat[0]);

        return hidden;
    }
}
