using System;
using System.Collections.Generic;
using System.Linq;

namespace Markdly.Utilities;

/// <summary>
/// One control on the toolbar: its id, kind and width, its give-way rank (zero never gives way), and
/// the width of its compact form (negative when it has none).
/// </summary>
internal sealed record ToolbarSlot(string Id, ToolbarSlotKind Kind, int Width, int GiveWay = 0, int CompactWidth = -1)
{
    /// <summary>True when the slot has a compact form to fall back to instead of leaving the bar.</summary>
    public bool Compacts => CompactWidth >= 0;
}

/// <summary>
/// The ids of the toolbar's controls in the order they give way as the bar narrows, earliest first.
/// </summary>
internal static class ToolbarGiveWay
{
    public const string Appearance = "appearance";
    public const string WordCount = "word_count";
    public const string TextSize = "text_size";
    public const string CopyFormatted = "copy_formatted";
    public const string Cloud = "cloud";
    public const string UndoRedo = "undo_redo";
    public const string PageBreak = "page_break";
    public const string Table = "table";
    public const string Rule = "rule";
    public const string TaskList = "task_list";
    public const string NumberedList = "numbered_list";
    public const string BulletList = "bullet_list";
    public const string Quote = "quote";
    public const string Link = "link";
    public const string CodeBlock = "code_block";
    public const string InlineCode = "inline_code";
    public const string Heading3 = "h3";
    public const string Heading2 = "h2";
    public const string Heading1 = "h1";
    public const string Italic = "italic";

    /// <summary>
    /// The list position drives Rank, so moving an id here changes when it gives way; an id absent
    /// from the list never gives way.
    /// </summary>
    public static readonly IReadOnlyList<string> Order =
    [
        Appearance, WordCount, TextSize, CopyFormatted, Cloud, UndoRedo, PageBreak, Table, Rule, TaskList,
        NumberedList, BulletList, Quote, Link, CodeBlock, InlineCode, Heading3, Heading2, Heading1, Italic,
    ];

    /// <summary>The 1-based give-way rank of <paramref name="id"/>, or zero when it never gives way.</summary>
    public static int Rank(string id)
    {
        for (int i = 0; i < Order.Count; i++)
        {
            if (Order[i] == id)
            {
                // Ranks start at one because zero is reserved for slots that never give way; the
                // first entry, Appearance, gets rank 1.
                return i + 1;
            }
        }
        return 0;
    }
}

/// <summary>
/// What the overflow resolver decided: which slots show and whether each is drawn in its compact
/// form, plus the bar's natural width.
/// </summary>
internal sealed record ToolbarPlan(bool[] Shown, bool[] Compact, int Width, int Steps)
{
    /// <summary>
    /// True when an overflow control is on the bar, which happens only once a slot has been moved off
    /// it. Keyed to the slots' own kind rather than to any widget name.
    /// </summary>
    public bool OverflowShown(IReadOnlyList<ToolbarSlot> slots)
        => slots.Select((s, i) => s.Kind == ToolbarSlotKind.Overflow && Shown[i]).Any(x => x);

    /// <summary>The ids a compaction step has moved off the bar, in bar order.</summary>
    public IEnumerable<string> HiddenIds(IReadOnlyList<ToolbarSlot> slots)
        => slots.Where((s, i) => s.Kind == ToolbarSlotKind.Item && !Shown[i]).Select(s => s.Id);
}

/// <summary>
/// Pure, step-based toolbar overflow resolution: (slots, available width) in, which slots show and
/// which are compact out. Each step either switches a slot to its compact form or moves it off the
/// bar into the overflow control. Separators are resolved per run between spacers, never over the
/// whole bar, so a divider never shows with nothing beside it.
/// </summary>
internal static class ToolbarOverflow
{
    /// <summary>
    /// Apply the give-way steps in order until the bar fits <paramref name="available"/>. When it
    /// never fits, every step is applied and the reported width is the floor the bar can reach.
    /// </summary>
    public static ToolbarPlan Plan(IReadOnlyList<ToolbarSlot> slots, int available, int spacing)
    {
        List<int> steps = Steps(slots);
        ToolbarPlan plan = null!;
        // k runs up to steps.Count inclusive, so k = 0 tries the bar with nothing shed and the
        // last pass applies every step. When nothing fits, plan is left at that last pass and
        // never stays null.
        for (int k = 0; k <= steps.Count; k++)
        {
            plan = Apply(slots, steps, k, spacing);
            // The first k that fits wins, so no more is shed than needed.
            if (plan.Width <= available)
            {
                break;
            }
        }
        return plan;
    }

    /// <summary>
    /// The narrowest width this model can reach, reported as a visible bar's own minimum width.
    /// </summary>
    public static int MinimumWidth(IReadOnlyList<ToolbarSlot> slots, int spacing)
    {
        List<int> steps = Steps(slots);
        return Apply(slots, steps, steps.Count, spacing).Width;
    }

    /// <summary>
    /// Steps outside 0 to the step count are clamped, so a stored or stale step count can never
    /// index past the list.
    /// </summary>
    public static ToolbarPlan WithSteps(IReadOnlyList<ToolbarSlot> slots, int steps, int spacing)
    {
        List<int> order = Steps(slots);
        return Apply(slots, order, Math.Clamp(steps, 0, order.Count), spacing);
    }

    /// <summary>
    /// The bar's width with nothing shed.
    /// </summary>
    public static int NaturalWidth(IReadOnlyList<ToolbarSlot> slots, int spacing)
        => Apply(slots, Steps(slots), 0, spacing).Width;

    /// <summary>
    /// The order slots give way in: ascending GiveWay, later slots first on a tie, fixed for a bar
    /// (slots never move). Slots with GiveWay zero are never entered here.
    /// </summary>
    private static List<int> Steps(IReadOnlyList<ToolbarSlot> slots)
        => Enumerable.Range(0, slots.Count)
            .Where(i => slots[i].Kind == ToolbarSlotKind.Item && slots[i].GiveWay > 0)
            .OrderBy(i => slots[i].GiveWay)
            .ThenByDescending(i => i)
            .ToList();

    /// <summary>
    /// Builds the plan from scratch for the first k steps rather than adjusting an earlier plan, so
    /// the result depends only on k.
    /// </summary>
    private static ToolbarPlan Apply(IReadOnlyList<ToolbarSlot> slots, List<int> steps, int k, int spacing)
    {
        int count = slots.Count;
        bool[] shown = new bool[count];
        bool[] compact = new bool[count];
        for (int i = 0; i < count; i++)
        {
            // Only items start shown: separators are decided by ResolveSeparators, and overflow
            // and spacer slots are set below.
            shown[i] = slots[i].Kind == ToolbarSlotKind.Item;
        }
        bool hasOverflow = false;
        for (int s = 0; s < k; s++)
        {
            int i = steps[s];
            // A compacting slot stays on the bar and so never brings up the overflow control by
            // itself; only a slot that leaves the bar does.
            if (slots[i].Compacts)
            {
                compact[i] = true;
            }
            else
            {
                shown[i] = false;
                hasOverflow = true;
            }
        }
        for (int i = 0; i < count; i++)
        {
            if (slots[i].Kind == ToolbarSlotKind.Overflow)
            {
                // The overflow control's own width counts only once some item has left the bar.
                shown[i] = hasOverflow;
            }
            // A spacer is layout, never content: always shown, and it bounds the runs that
            // separators and spacing are resolved over.
            if (slots[i].Kind == ToolbarSlotKind.Spacer)
            {
                shown[i] = true;
            }
        }

        // This runs after the overflow control's visibility is set, so that control can keep a
        // divider beside it.
        ResolveSeparators(slots, shown);

        // The bar's width: widths of what shows, plus one spacing per gap between neighbours within
        // each run; a spacer carries no width of its own.
        int width = 0;
        int visibleInRun = 0;
        for (int i = 0; i < count; i++)
        {
            ToolbarSlot slot = slots[i];
            if (slot.Kind == ToolbarSlotKind.Spacer)
            {
                // A run of n visible slots has n - 1 gaps. With three slots and a spacing of 6,
                // the gaps add 12.
                width += Math.Max(0, visibleInRun - 1) * spacing;
                visibleInRun = 0;
            }
            else if (shown[i])
            {
                // A compacted slot counts its CompactWidth in place of its full Width.
                width += compact[i] ? slot.CompactWidth : slot.Width;
                visibleInRun++;
            }
        }
        // Never below zero for an empty or single-member run.
        width += Math.Max(0, visibleInRun - 1) * spacing;
        return new ToolbarPlan(shown, compact, width, k);
    }

    /// <summary>
    /// Resolve the dividers inside each run of controls between spacers rather than over the whole bar.
    /// </summary>
    private static void ResolveSeparators(IReadOnlyList<ToolbarSlot> slots, bool[] shown)
    {
        int runStart = 0;
        // The extra pass at i == slots.Count closes the last run, which has no spacer after it.
        for (int i = 0; i <= slots.Count; i++)
        {
            if (i >= slots.Count || slots[i].Kind == ToolbarSlotKind.Spacer)
            {
                ResolveRun(slots, shown, runStart, i);
                // The next run starts past the spacer, so a spacer never belongs to any run.
                runStart = i + 1;
            }
        }
    }

    /// <summary>
    /// Within one run: a divider shows only when a visible member precedes it and another follows it;
    /// of several dividers between the same two members, only the last shows. A run with no visible
    /// members shows no divider.
    /// </summary>
    private static void ResolveRun(IReadOnlyList<ToolbarSlot> slots, bool[] shown, int from, int to)
    {
        bool previousShown = false;
        int dividerToRestore = -1;
        for (int i = from; i < to; i++)
        {
            ToolbarSlot slot = slots[i];
            if (slot.Kind == ToolbarSlotKind.Separator)
            {
                // Every divider starts hidden and is restored only once a visible member follows
                // it.
                shown[i] = false;
                if (previousShown)
                {
                    // A later divider between the same two members replaces the earlier one, so
                    // only the last divider shows.
                    dividerToRestore = i;
                }
                // Two dividers in a row never both show, because the second no longer has a
                // visible member before it.
                previousShown = false;
                continue;
            }
            if (!shown[i])
            {
                continue;
            }
            if (dividerToRestore >= 0)
            {
                // The divider shows only now that a visible member after it is seen; a divider at
                // the end of a run stays hidden.
                shown[dividerToRestore] = true;
                dividerToRestore = -1;
            }
            previousShown = true;
        }
    }
}
