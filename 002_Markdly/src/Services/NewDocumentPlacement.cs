using System.Collections.Generic;

namespace Markdly.Services;

/// <summary>Where a newly opened document appears while one is already open.</summary>
public enum NewDocumentPlacement
{
    Tabs,
    Windows,
}

/// <summary>
/// Extension methods keep each enum value's label and stored form in one place beside the enum.
/// </summary>
public static class NewDocumentPlacements
{
    /// <summary>Settings copy. Lives here so the model, not the view, owns the wording.</summary>
    public const string SettingTitle = "Open new documents in";

    public const string SettingCaption = "Used when you open a document while another is already open.";

    /// <summary>The label each control renders. The control owns no copy.</summary>
    public static string Title(this NewDocumentPlacement placement) => placement == NewDocumentPlacement.Windows ? "New windows" : "Tabs";

    /// <summary>The persisted lowercase string form, read back with <see cref="Parse"/>.</summary>
    public static string StoredValue(this NewDocumentPlacement placement) => placement == NewDocumentPlacement.Windows ? "windows" : "tabs";

    /// <summary>Unknown or absent reads as tabs.</summary>
    public static NewDocumentPlacement Parse(string? stored) =>
        string.Equals(stored, "windows", System.StringComparison.Ordinal) ? NewDocumentPlacement.Windows : NewDocumentPlacement.Tabs;

    /// <summary>
    /// The order here is the order the settings control lists the choices.
    /// </summary>
    public static IReadOnlyList<NewDocumentPlacement> All { get; } = [NewDocumentPlacement.Tabs, NewDocumentPlacement.Windows];
}
