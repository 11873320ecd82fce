/*
 * Update-check outcome: current version, a ready update carrying an async bool-returning apply
 * callback, or error text.
 */
using System;
using System.Threading.Tasks;

namespace Stickily.Services;

public abstract record UpdateCheckResult
{
    public sealed record UpToDate(string Version) : UpdateCheckResult;
    public sealed record UpdateReady(string Version, Func<Task<bool>> ApplyAsync) : UpdateCheckResult;
    public sealed record Error(string Message) : UpdateCheckResult;
}
