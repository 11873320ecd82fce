/*
 * Defines a single async clipboard write that reports success as a bool and can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SayCopyPaste.Platform;

public interface IClipboardWriter
{
    Task<bool> WriteAsync(string text, CancellationToken ct = default);
}
