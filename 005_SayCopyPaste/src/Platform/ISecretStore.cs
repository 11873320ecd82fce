/*
 * Defines async storage of raw byte values under string keys: set, get and delete, each taking an
 * optional cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SayCopyPaste.Platform;

public interface ISecretStore
{
    Task SetAsync(string key, byte[] value, CancellationToken ct = default);
    Task<byte[]> GetAsync(string key, CancellationToken ct = default);
    Task DeleteAsync(string key, CancellationToken ct = default);
}
