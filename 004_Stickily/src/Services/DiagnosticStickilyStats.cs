namespace Stickily.Services;

/// <summary>The note figures a diagnostic report carries.</summary>
public sealed record DiagnosticStickilyStats(int StickiCount, bool ProActive, bool SyncEnabled)
{
    public Dictionary<string, object?> ToContext() => new()
    {
        ["sticki_count"] = StickiCount,
        ["pro_active"] = ProActive,
        ["sync_enabled"] = SyncEnabled,
    };
}
