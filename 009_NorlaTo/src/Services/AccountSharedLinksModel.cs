using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace NorlaTo.Services;

/// <summary>
/// Pure behavior and copy of the account shared-links window (portal design
/// reference §3.6), kept free of GTK so the load lifecycle is unit-testable.
/// The view binds to this model and never reconstructs state outside it.
/// </summary>
public sealed class AccountSharedLinksModel
{
    /// <summary>The product's one window title — also the window behavior re-locate selector's value (§3.9).</summary>
    public const string WindowTitle = "Shared links";

    /// <summary>The single empty title.</summary>
    public const string EmptyTitle = "No active links.";

    /// <summary>The single empty supporting line.</summary>
    public const string EmptyLine = "Make one from a screenshot's menu or the markup editor.";

    /// <summary>The signed-out header line (fork additive; screen window §3.9).</summary>
    public const string SignedOutLine = "Sign in to see the links you've shared.";

    /// <summary>The row's Copy inline acknowledgement copy (§3.6.7).</summary>
    public const string LinkCopied = "Link copied";

    /// <summary>The destructive acknowledgement copy (§3.6.9, Turn off row).</summary>
    public const string LinkTurnedOff = "Link turned off";

    private List<AccountShareLink> _rows = new List<AccountShareLink>();
    private int _generation;

    /// <summary>Current lifecycle state.</summary>
    public AccountSharedLinksState State { get; private set; }

    /// <summary>The load-failure reason line (§3.6.5), when <see cref="State"/> is Failed.</summary>
    public string? Error { get; private set; }

    /// <summary>Current rows, newest-created first (backend order preserved).</summary>
    public IReadOnlyList<AccountShareLink> Rows => _rows;

    /// <summary>
    /// Starts a load for a session state. A signed-out open (fork additive,
    /// §3.9) settles on SignedOut synchronously with generation 0 — the
    /// rendering is present before the window is.
    /// </summary>
    public int BeginLoad(bool signedIn)
    {
        // Every call advances the generation, including a signed-out one, so any in-flight load
        // result becomes stale.
        _generation++;
        Error = null;
        if (!signedIn)
        {
            _rows = new List<AccountShareLink>();
            State = AccountSharedLinksState.SignedOut;
            // Generation 0 is never current for Apply, so nothing can land after a signed-out
            // open.
            return 0;
        }
        State = AccountSharedLinksState.Loading;
        return _generation;
    }

    /// <summary>
    /// Applies a load result if it is still current. A stale result (a newer
    /// load began, or the surface changed) is dropped, or it could overwrite
    /// current state with a superseded one.
    /// </summary>
    public bool Apply(int generation, CloudLibraryService.CloudResult<IReadOnlyList<AccountShareLink>> result)
    {
        // Zero is rejected explicitly, so the SignedOut token can never apply results even when
        // _generation is not 0.
        if (generation == 0 || generation != _generation)
        {
            return false;
        }
        // A success result with a null value counts as a failure, so Rows is never null.
        if (!result.Ok || result.Value is null)
        {
            // The fallback reason matches FailedLine's own fallback.
            Error = result.Error ?? "Try again in a moment.";
            State = AccountSharedLinksState.Failed;
            return true;
        }
        // The result is copied, so later Remove calls do not change the caller's list.
        _rows = result.Value.ToList();
        Error = null;
        State = _rows.Count == 0
            ? AccountSharedLinksState.Empty
            : AccountSharedLinksState.Rows;
        return true;
    }

    /// <summary>
    /// Removes a revoked row from the visible list, settling on Empty when
    /// the list empties (§3.6.7: the empty state replaces the list).
    /// </summary>
    public bool Remove(string token)
    {
        // Matching is ordinal and removes all rows with the token; a token that is not present
        // returns false and leaves state unchanged.
        var removed = _rows.RemoveAll(l => string.Equals(l.Token, token, StringComparison.Ordinal)) > 0;
        // Only the Rows state drops to Empty; a removal while Loading or Failed does not change
        // the state.
        if (removed && _rows.Count == 0 && State == AccountSharedLinksState.Rows)
        {
            State = AccountSharedLinksState.Empty;
        }
        return removed;
    }

    /// <summary>Turn off, backend unchanged (§3.9, policy.revoke).</summary>
    public static Task<CloudLibraryService.CloudResult<bool>> TurnOffAsync(
        CloudLibraryService cloud, AccountShareLink link) =>
        cloud.RevokeShareLinkAsync(link.ScreenshotId, link.Token);

    /// <summary>
    /// The one muted metadata line (§3.6.6): the link's own expiry label,
    /// then "current of max viewed" — or bare "current viewed" for an
    /// uncapped link. Both halves come from the backend's list response.
    /// </summary>
    public static string Meta(AccountShareLink link, TimeZoneInfo zone, CultureInfo culture) =>
        ShareLinkPolicy.ExpiresOnLabel(link.ExpiresAt, zone, culture) + " · " +
        ShareLinkPolicy.ViewsLabel(link.ViewCount, link.MaxViews);

    /// <summary>The failure reason line (§3.6.5).</summary>
    public static string FailedLine(string? reason) => "Couldn't load your shared links. " + (reason ?? "Try again in a moment.");
}
