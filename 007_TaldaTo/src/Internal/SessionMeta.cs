namespace TaldaTo.Internal;

/// <summary>When the stored session's access token expires and when it was signed in; kept as <c>session_meta.v1</c>.</summary>
internal sealed record SessionMeta(DateTimeOffset ExpiresAt, DateTimeOffset SignedInAt);
