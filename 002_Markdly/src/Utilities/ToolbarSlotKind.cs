namespace Markdly.Utilities;

/// <summary>What kind of slot a visible toolbar item occupies.</summary>
internal enum ToolbarSlotKind
{
    /// <summary>A clickable control with its own width (button, section menu).</summary>
    Item,

    /// <summary>A hairline between two item slots.</summary>
    Separator,

    /// <summary>The "more" button, present whenever at least one item is collapsed.</summary>
    Overflow,

    /// <summary>Pure padding, which takes no clicks of its own.</summary>
    Spacer,
}
