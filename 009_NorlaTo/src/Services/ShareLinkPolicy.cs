/*
 * Builds the user-facing text for choosing, confirming and listing share links, plus the wording
 * for the cloud-delete confirmation. A ShareLinkDuration's numeric value is read as its length in
 * hours, and ExpiryFrom adds that many hours to the current time. Absolute expiry text converts
 * the instant into the given time zone and formats it with the given culture, using one shared
 * short month-day pattern. Relative text compares the expiry against a supplied now. A null expiry
 * means the link never expires.
 */
using System.Globalization;

namespace NorlaTo.Services;

public sealed record ShareLink(string Url, string Token, DateTimeOffset? ExpiresAt, int ViewCount, int? MaxViews);

public sealed record AccountShareLink(string Id, string Url, string Token, string ScreenshotId, string FileName, DateTimeOffset? ExpiresAt, int ViewCount, int? MaxViews, DateTimeOffset? CreatedAt);

public static class ShareLinkPolicy
{
    /// <summary>
    /// Default is one of the three Choices, so a preselected picker entry always has a Label.
    /// </summary>
    public const ShareLinkDuration Default = ShareLinkDuration.OneDay;

    public const string PickerTitle = "How long should the link work?";

    /// <summary>
    /// The enum's underlying number is used as the hour count, so a member declared with any other
    /// number would make ExpiryFrom disagree with its Label.
    /// </summary>
    public static int Hours(this ShareLinkDuration duration) => (int)duration;

    /// <summary>
    /// Any value other than the three named members, such as a cast integer, throws instead of
    /// producing a blank label.
    /// </summary>
    public static string Label(this ShareLinkDuration duration) => duration switch
    {
        ShareLinkDuration.OneDay => "1 day",
        ShareLinkDuration.SevenDays => "7 days",
        ShareLinkDuration.ThirtyDays => "30 days",
        _ => throw new ArgumentOutOfRangeException(nameof(duration)),
    };

    public static DateTimeOffset ExpiryFrom(this ShareLinkDuration duration, DateTimeOffset now) => now.AddHours(duration.Hours());

    public static string CopiedSentence(ShareLinkDuration duration, DateTimeOffset expiresAt, TimeZoneInfo zone, CultureInfo culture) =>
        $"Link copied. {MadeSentence(duration, expiresAt, zone, culture)}";

    public static string MadeSentence(ShareLinkDuration duration, DateTimeOffset expiresAt, TimeZoneInfo zone, CultureInfo culture)
    {
        // Converting first makes the day and time read in the given zone rather than in whatever
        // offset the value carries.
        var local = TimeZoneInfo.ConvertTime(expiresAt, zone);
        var day = local.ToString(ShortMonthDayPattern(culture), culture);
        var time = local.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
        return $"Anyone with the link can view this screenshot until {day} at {time} ({duration.Label()}). You can turn the link off sooner.";
    }

    /// Always reads "May 5" rather than "May 5, 2026" — expiry dates are within the picker's 30-day range, so the year is noise, and a locale's full day pattern mostly carries it.
    private static string ShortMonthDayPattern(CultureInfo culture)
    {
        var pattern = culture.DateTimeFormat.MonthDayPattern;
        // A pattern like "MMMM d" becomes "MMM d" and keeps the culture's order. A pattern without
        // a full month name, such as a numeric one, falls back to "MMM d".
        return pattern.Contains("MMMM", StringComparison.Ordinal) ? pattern.Replace("MMMM", "MMM", StringComparison.Ordinal) : "MMM d";
    }

    public static string ExpiresOnLabel(DateTimeOffset? expiresAt, TimeZoneInfo zone, CultureInfo culture)
    {
        // A null expiry matches the nullable ExpiresAt on both records.
        if (expiresAt is not { } expires) return "Doesn't expire";
        var local = TimeZoneInfo.ConvertTime(expires, zone);
        var day = local.ToString(ShortMonthDayPattern(culture), culture);
        var time = local.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
        return $"Expires {day} at {time}";
    }

    public static string ExpiresLabel(DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        if (expiresAt is not { } expires) return "Doesn't expire";
        var remaining = expires - now;
        // Under a minute, including an expiry already past, gives "Expires soon" instead of a zero
        // or negative count.
        if (remaining.TotalMinutes < 1) return "Expires soon";
        if (remaining.TotalHours < 1) return $"Expires in {Plural((int)Math.Floor(remaining.TotalMinutes), "minute")}";
        // Counts are floored, and hours are shown up to two days. So 47.5 hours left reads
        // "Expires in 47 hours", and 50 hours reads "Expires in 2 days".
        if (remaining.TotalDays < 2) return $"Expires in {Plural((int)Math.Floor(remaining.TotalHours), "hour")}";
        return $"Expires in {Plural((int)Math.Floor(remaining.TotalDays), "day")}";
    }

    public static string ViewsLabel(int viewCount, int? maxViews)
    {
        // Without a cap, the count alone is pluralised. With a cap, the noun stays plural, so 1 of
        // 1 reads "1 of 1 views".
        if (maxViews is not { } max) return Plural(viewCount, "view");
        return $"{viewCount} of {max} views";
    }

    public static readonly IReadOnlyList<ShareLinkDuration> Choices = [ShareLinkDuration.OneDay, ShareLinkDuration.SevenDays, ShareLinkDuration.ThirtyDays];

    /// <summary>
    /// Only exactly 1 is singular, so 0 reads "0 minutes".
    /// </summary>
    private static string Plural(int n, string noun) => n == 1 ? $"1 {noun}" : $"{n} {noun}s";
}

/// Shared words for "remove this capture from the cloud library", so the dashboard, the Clips tab,
/// and the clipboard menu ask the same question with the same reassurance.
public static class CloudDeleteCopy
{
    public const string Title = "Delete from your cloud library?";
    public const string Message = "It's removed from the cloud library on all your devices. Files saved on your computers stay, unless a computer is set to delete them too.";
    public const string MessageThisComputerFollows = "It's removed from the cloud library on all your devices, and this computer moves its file to the Trash.";
    public const string Confirm = "Delete";
    public const string Cancel = "Cancel";

    /// <summary>
    /// Picks the Trash wording when this computer also deletes its own copy, and otherwise the
    /// wording that says local files stay.
    /// </summary>
    public static string MessageFor(bool thisComputerFollows) => thisComputerFollows ? MessageThisComputerFollows : Message;
}
