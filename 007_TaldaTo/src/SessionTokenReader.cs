using System.Text;
using TaldaTo.Internal;

namespace TaldaTo;

/// <summary>Reads the stored session straight from the app's storage, for a report sent where no manager is at hand
/// (a crash off the UI thread): the signed-out tombstone first, then the stored session token. A store that cannot
/// answer is Unavailable, never signed out.</summary>
public static class SessionTokenReader
{
    public static async Task<DiagnosticsSessionRead> ReadAsync(ILanvabexStorage storage, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(storage);
        var lane = new StorageLane(storage, TaldaToManager.DefaultStorageTimeout);
        var tombstone = await lane.ReadSecretAsync(TaldaToManager.SignOutTombstoneKey, ct).ConfigureAwait(false);
        if (tombstone.Status == StorageReadStatus.Found)
            return DiagnosticsSessionRead.SignedOut;
        if (tombstone.Status != StorageReadStatus.Missing)
            return DiagnosticsSessionRead.Unavailable;
        var bas = await lane.ReadSecretAsync(TaldaToManager.BasKey, ct).ConfigureAwait(false);
        if (bas.Status == StorageReadStatus.Missing)
            return DiagnosticsSessionRead.SignedOut;
        if (bas.Status != StorageReadStatus.Found || bas.Value is null)
            return DiagnosticsSessionRead.Unavailable;
        string token;
        try { token = new UTF8Encoding(false, true).GetString(bas.Value).Trim(); }
        catch (DecoderFallbackException) { return DiagnosticsSessionRead.Unavailable; }
        return token.Length == 0
            ? DiagnosticsSessionRead.SignedOut
            : new DiagnosticsSessionRead(DiagnosticsSessionStatus.Present, token);
    }
}
