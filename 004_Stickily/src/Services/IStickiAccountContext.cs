namespace Stickily.Services;

/// <summary>The signed-in account as the app sees it.</summary>
public interface IStickiAccountContext
{
    bool IsPro { get; }

    string TaldaToId { get; }

    /// <summary>
    /// A method, not a property, so the id may be worked out on each call.
    /// </summary>
    string AnalyticsId();

    event Action EntitlementChanged;
}
