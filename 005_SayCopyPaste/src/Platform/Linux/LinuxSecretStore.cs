using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SayCopyPaste.Platform.Linux;

/// <summary>
/// Runs a bounded secret-tool operation. A null result means the process
/// could not run, timed out, or returned malformed output.
/// </summary>
internal delegate Task<SecretToolResult?> SecretToolRunner(
    IReadOnlyList<string> arguments,
    string? stdin,
    CancellationToken ct);
