namespace TaldaTo.Onboarding;

/// <summary>The onboarding's shared wording, so every app and toolkit says the same.</summary>
public static class OnboardingCopy
{
    /// <summary>How long a completed step's success beat stays up.</summary>
    public static TimeSpan SuccessBeatDuration { get; } = TimeSpan.FromMilliseconds(1200);

    /// <summary>The annual upsell's line, without a closing full stop.</summary>
    public static string AnnualPitch(string appName) => $"Premium Annual unlocks {appName} and every other Larkspur app";

    /// <summary>The one-time purchase's name, as the hook card titles it.</summary>
    public static string HookTitle(string appName) => appName + " Pro";

    public static string ChipText(TimeSpan remaining) => $"Free trial: {Remaining(remaining)} left";

    public static string TrialTooltip(TimeSpan remaining) => $"{Remaining(remaining)} left in your free trial";

    /// <summary>Time left, rounded up: days past a day, hours past an hour, else minutes ("3 days", "2 hours", "1 minute").</summary>
    public static string Remaining(TimeSpan left)
    {
        static string Count(double value, string unit)
        {
            var n = Math.Max(1, (long)Math.Ceiling(value));
            return n == 1 ? $"1 {unit}" : $"{n} {unit}s";
        }
        return left.TotalHours > 24 ? Count(left.TotalDays, "day")
            : left.TotalMinutes > 60 ? Count(left.TotalHours, "hour")
            : Count(left.TotalMinutes, "minute");
    }
}
