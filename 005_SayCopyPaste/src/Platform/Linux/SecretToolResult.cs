/*
 * Bundles whether a command ran with its exit code and output streams.
 */
namespace SayCopyPaste.Platform.Linux;

internal readonly record struct SecretToolResult(bool Ran, int ExitCode, string StdOut, string StdErr);
