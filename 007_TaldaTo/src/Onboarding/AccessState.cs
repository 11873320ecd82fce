namespace TaldaTo.Onboarding;

/// <summary>What the account may use in this app right now. Unknown (the default) is never entitled.</summary>
public sealed record AccessState(AccessStateKind Kind, Entitlement? Entitlement = null, TrialStatus? Trial = null)
{
    public static AccessState Unknown { get; } = new(AccessStateKind.Unknown);

    public static AccessState Unentitled { get; } = new(AccessStateKind.Unentitled);

    public static AccessState Entitled(Entitlement? entitlement) => new(AccessStateKind.Entitled, entitlement);

    /// <summary>Paid for: the app's pro entitlement from a paid store.</summary>
    public bool IsPurchased => Kind == AccessStateKind.Entitled;

    public bool IsTrialActive => Kind == AccessStateKind.TrialActive;

    /// <summary>An expired trial the service still lets the account extend.</summary>
    public bool ExtensionAvailable => Kind == AccessStateKind.TrialExpired && Trial?.ExtensionAvailable == true;

    /// <summary>What is left of the running trial at <paramref name="now"/>; zero otherwise.</summary>
    public TimeSpan Remaining(DateTimeOffset now)
        => IsTrialActive && Trial?.ExpiresAt is { } end && end > now ? end - now : TimeSpan.Zero;

    /// <summary>The kind as events name it: unknown, trial_active, reconnect_required...</summary>
    public string WireValue => System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(Kind.ToString());

    /// <summary>The app opens: paid, a running trial, or an onboarding pass.</summary>
    public bool IsUsable => Kind is AccessStateKind.Entitled or AccessStateKind.TrialActive or AccessStateKind.OnboardingPass;
}
