using TaldaTo.Onboarding;

namespace TalviDex.Tests;

/// <summary>A journey whose events land in a list, to see what a screen reports.</summary>
public sealed class JourneyLog : IJourneySink
{
    public List<(string Step, IReadOnlyDictionary<string, object> Props)> Events { get; } = new();

    public LanvabexJourney Journey => new(this, "test", "linux", "1.0", "1.0", null);

    public void Capture(string step, IReadOnlyDictionary<string, object> props) => Events.Add((step, props));
}
