/*
 * Holds one update check's outcome: its status, a message for the user and, optionally, the
 * version found.
 */
namespace Diskaroo.Services.Updates;

public readonly record struct UpdateCheckResult(UpdateCheckStatus Status, string Message, string? Version = null);
