using System;
using TaldaTo;
using TaldaTo.Onboarding;

namespace SayCopyPaste.Services;

public sealed class SubscriptionService
{
    private static SubscriptionService? _instance;
    public static SubscriptionService Instance => _instance ??= new();

    public event Action? Changed;

    public DateTimeOffset? TrialExpiresAt => CentralAuthService.Instance.Access.Trial?.ExpiresAt;
    public bool TrialActive => CentralAuthService.Instance.Access.Kind == AccessStateKind.TrialActive;
    /// <summary>
    /// Computed against the current time on every read.
    /// </summary>
    public TimeSpan TrialRemaining => CentralAuthService.Instance.Access.Remaining(DateTimeOffset.UtcNow);

    /// <summary>
    /// Usage is enabled when the account's LANVABEX ACCESS is active (paid SayCopyPaste
    /// Pro), or — until entitlement status is first known — when the BACKEND-RECORDED
    /// desktop subscription state says it is (see ServerReportedPro). Trial /
    /// device-trial and "purchase pending" states still mean "not yet".
    /// </summary>
    public bool IsPro
    {
        get
        {
            // The billed state is authoritative.
            var auth = CentralAuthService.Instance;
            if (auth.HasActiveEntitlement) return true;
            // Fallback applies only until entitlement status is FIRST KNOWN. Once the
            // SDK has resolved the account's access (including a signed-in trial),
            // the stale server value must not override it.
            return ServerReportedPro && !auth.HasResolvedAccess;
        }
    }

    /// <summary>
    /// App-level fallback: what the backend last RECORDED for this account's desktop
    /// subscription, fetched independently of the TaldaTo entitlement
    /// routes. It is superseded (gated off) once central entitlement status has resolved.
    /// </summary>
    public bool ServerReportedPro { get; private set; }

    /// <summary>
    /// True while entitlement status has not yet been determined. Callers (the trial
    /// countdown) must stay hidden in this state — with a trial still active this
    /// resolves to Pro in a moment, and labelling it "trial" first would flash a
    /// misleading countdown before the correction lands.
    /// </summary>
    public bool AccessPending => !CentralAuthService.Instance.HasResolvedAccess && !ServerReportedPro;

    /// <summary>
    /// The instance lives for the whole process, so this handler is never removed.
    /// </summary>
    private SubscriptionService()
    {
        // Sign-in/out changes which access state applies (ADR-0011). Re-evaluate so the
        // desktop-state fallback is dropped on sign-out and the UI follows.
        CentralAuthService.Instance.Changed += OnAuthChanged;
    }

    private void OnAuthChanged()
    {
        if (!CentralAuthService.Instance.IsSignedIn)
        {
            // Cleared so the next account to sign in does not inherit a Pro fallback.
            ServerReportedPro = false;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Same rule as IsPro.
    /// </summary>
    public bool CanDictate() => IsPro;

    /// <summary>
    /// Applies the server-recorded PRO state (see ServerReportedPro) and
    /// re-evaluates the menu gates. Called independent of entitlement responses.
    /// </summary>
    public void ApplyServerState(bool isPro)
    {
        // Ignore updates once signed out (stops a racing post-logout async write
        // from re-applying a stale positive value).
        if (!CentralAuthService.Instance.IsSignedIn) return;
        // An unchanged value raises no Changed, so the gates are not re-evaluated for nothing.
        if (isPro == ServerReportedPro) return;
        ServerReportedPro = isPro;
        Changed?.Invoke();
    }
}
