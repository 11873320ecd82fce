using System;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SayCopyPaste.Services;

public sealed class TranscriptionResult
{
    public string Text { get; set; } = "";
    /// <summary>
    /// IsPro and IsPaidPro are separate flags. Only IsPaidPro is documented as excluding a trial.
    /// </summary>
    public bool IsPro { get; set; }
    /// <summary>True only for a paid Pro transcription. Drives the accurate plan
    /// label in the UI; don't conflate with trial state.</summary>
    public bool IsPaidPro { get; set; }
    public bool TrialActive { get; set; }
    public DateTimeOffset? TrialExpiresAt { get; set; }
}

/// <summary>
/// Both carry only a message, so callers tell them apart by type.
/// </summary>
public sealed class SubscriptionRequiredException(string message) : Exception(message);
public sealed class ServiceUnavailableException(string message) : Exception(message);
