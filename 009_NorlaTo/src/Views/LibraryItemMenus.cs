/*
 * Builds the sectioned MenuEntry lists for the local and cloud screenshot context menus from
 * records of caller-supplied actions. Each tuple in a returned array is one divider-separated
 * group with an optional heading, in the form ItemMenu.Build and Popup take. The share-link entry
 * is used by both menus and carries a submenu with one choice per ShareLinkPolicy.Choices value.
 */
using NorlaTo.Services;

namespace NorlaTo.Views;

/// <summary>
///     Wiring for the shared local / cloud screenshot menu.
/// </summary>
internal sealed record LocalMenuActions(
    Action Edit, Action CopyImage, Action<ShareLinkDuration> CopyShareLink, Action SharedLinks,
    Action ShowInFolder, Action ExtractText, Action MoveToTrash);

/// <summary>
/// This has the same shape as LocalMenuActions, but with web, download and delete actions. Each
/// field becomes the Run of one entry in Cloud.
/// </summary>
internal sealed record CloudMenuActions(
    Action OpenOnWeb, Action CopyImage, Action<ShareLinkDuration> CopyShareLink, Action SharedLinks,
    Action Download, Action ExtractText, Action Delete);

internal static class LibraryItemMenus
{
    /// <summary>
    ///     A share menu item with the expiry choices in a submenu headed by the parent item.
    ///     <paramref name="make" /> null gives a disabled item without choices.
    /// </summary>
    public static MenuEntry CopyShareLink(Action<ShareLinkDuration>? make)
    {
        // A null Run makes ItemMenu add the action disabled.
        if (make is null) return new MenuEntry("Copy share link", null);
        var children = new List<MenuEntry>();
        foreach (var d in ShareLinkPolicy.Choices)
        {
            var duration = d;
            // Each choice's closure passes its own duration to make.
            children.Add(new MenuEntry(ShareLinkPolicy.Label(duration), () => make(duration)));
        }
        // The header's Run is not used, because ItemMenu turns entries that have a Submenu into
        // nested menus and not into actions.
        return new MenuEntry("Copy share link", null,
            new[] { ("How long should the link work?", children.ToArray()) });
    }

    /// <summary>
    /// When inCloud is false, the share group gets a heading. Both of its entries get a null Run,
    /// so they show as disabled. Every other entry keeps its action.
    /// </summary>
    public static (string? Heading, MenuEntry[] Items)[] Local(LocalMenuActions a, bool inCloud) => new[]
    {
        ((string?)null, new[]
        {
            new MenuEntry("Edit", a.Edit), new MenuEntry("Copy image", a.CopyImage),
        }),
        (inCloud ? null : "Not in your cloud library yet", new[]
        {
            CopyShareLink(inCloud ? a.CopyShareLink : null),
            new MenuEntry("Shared links", inCloud ? a.SharedLinks : null),
        }),
        ((string?)null, new[]
        {
            new MenuEntry("Show in Folder", a.ShowInFolder), new MenuEntry("Extract text", a.ExtractText),
        }),
        ((string?)null, new[] { new MenuEntry("Move to Trash", a.MoveToTrash) }),
    };

    /// <summary>
    /// Unlike Local, no group here is headed or forced to be disabled.
    /// </summary>
    public static (string? Heading, MenuEntry[] Items)[] Cloud(CloudMenuActions a) => new[]
    {
        ((string?)null, new[]
        {
            new MenuEntry("Open on the web", a.OpenOnWeb), new MenuEntry("Copy image", a.CopyImage),
        }),
        ((string?)null, new[]
        {
            CopyShareLink(a.CopyShareLink), new MenuEntry("Shared links", a.SharedLinks),
        }),
        ((string?)null, new[] { new MenuEntry("Download…", a.Download), new MenuEntry("Extract text", a.ExtractText) }),
        ((string?)null, new[] { new MenuEntry("Delete", a.Delete) }),
    };

}
