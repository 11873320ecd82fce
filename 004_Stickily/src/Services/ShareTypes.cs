namespace Stickily.Services;

/// <summary>The current sharing state of a cached Sticki.</summary>
public sealed record StickiShare(
    bool Shared,
    string? Url,
    bool AllowEdit,
    DateTimeOffset? CreatedAt)
{
    /// <summary>Not shared — the initial cached value for fresh notes.</summary>
    public static readonly StickiShare NotShared =
        new(Shared: false, Url: null, AllowEdit: false, CreatedAt: null);
}

/// <summary>The result of a share/unshare/refresh attempt.</summary>
public sealed record ShareResult(
    ShareOutcome Outcome,
    StickiShare? Share = null,
    int? StatusCode = null)
{
    /// <summary>True when the operation succeeded and <see cref="Share"/> is populated.</summary>
    public bool IsOk => Outcome is ShareOutcome.Ok && Share is not null;

    /// <summary>Human-readable reason for display — used in toasts and status lines.</summary>
    public string? Reason => Outcome switch
    {
        ShareOutcome.Ok => null,
        ShareOutcome.NotSynced => "Sync this Sticki first",
        ShareOutcome.Offline => "You're offline",
        ShareOutcome.SignedOut => "Sign in to share this Sticki",
        _ => "Couldn't reach Sticki.ly. Try again."
    };
}
