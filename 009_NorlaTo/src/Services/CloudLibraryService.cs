using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorlaTo.Services.Account;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

// The client side of the Lanvabex cloud library. The server keeps the
// screenshots against the account, but this client keeps no copy until
// the user looks. Its only memory is a session token and an account id,
// both handed to us by the account service.
//
// Never throws to a caller, except when the caller cancels. Every failure
// collapses to "no items" or an error string, because the library window
// renders one way whether the cloud is empty, the account is signed out,
// or the request died.
public sealed class CloudLibraryService
{
    /// <summary>
    /// One client is shared by every instance to reuse connections. The two-minute timeout covers
    /// full-image downloads as well as small calls.
    /// </summary>
    static readonly HttpClient SharedHttp = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

    // Given the cancellation token of the call it was asked under. Lets
    // the library hand its own fetch token to the request, so backing out
    // of the window stops the whole chain, not just the last hop.
    readonly Func<CancellationToken, Task<string>> _token;
    readonly Func<string> _accountId;
    readonly Func<bool> _isSignedIn;
    readonly HttpClient _http;

    const string SignedOutSentence = "Sign in to use your cloud library.";

    public CloudLibraryService(TaldaToService account)
        : this(ct => account.GetSessionTokenAsync(ct), () => account.TaldaToId,
               () => account.IsSignedIn, SharedHttp) { }

    /// <summary>
    /// This seam lets tests supply the token source, sign-in state and HTTP handler without going
    /// through the account service.
    /// </summary>
    internal CloudLibraryService(Func<CancellationToken, Task<string>> token,
        Func<string> accountId, Func<bool> isSignedIn, HttpClient http)
    {
        _token = token; _accountId = accountId; _isSignedIn = isSignedIn; _http = http;
    }

    // Cheap and local, so the window can decide at once whether there is
    // anything to sign in for.
    public bool IsSignedIn => _isSignedIn();

    // `Error` says why there are no items, so the window can say so
    // instead of pretending the library is empty.
    public async Task<CloudListResult> ListAsync(int limit = 200, CancellationToken ct = default)
    {
        var result = await SendAsync<IReadOnlyList<CloudItem>>(
            () => new HttpRequestMessage(HttpMethod.Get, CloudRequests.Base + $"?limit={limit}"),
            async resp => ParseList(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)),
            what: "list", ct).ConfigureAwait(false);

        if (!result.Ok) return CloudListResult.Failure(result.Error!);
        return result.Value is { } items
            ? CloudListResult.Success(items)
            : CloudListResult.Failure(CloudRequests.DescribeFailure(500));
    }

    public async Task<byte[]?> ThumbnailAsync(string id, CancellationToken ct = default)
    {
        var result = await SendAsync<byte[]?>(
            () => new HttpRequestMessage(HttpMethod.Get, CloudRequests.Base + $"/{Uri.EscapeDataString(id)}/thumbnail"),
            async resp => await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false),
            what: "thumbnail", ct).ConfigureAwait(false);
        // Any failure collapses to null here, because a missing thumbnail is simply drawn as
        // blank.
        return result.Value;
    }

    public Task<CloudResult<byte[]?>> ImageAsync(string id, CancellationToken ct = default) =>
        SendAsync<byte[]?>(
            () => CloudRequests.Image(id),
            async resp => await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false),
            what: "image", ct);

    public Task<CloudResult<bool>> DeleteAsync(string id, CancellationToken ct = default) =>
        SendAsync<bool>(
            () => CloudRequests.Delete(id),
            _ => Task.FromResult(true),
            what: "delete", ct);

    // Mints a share link for a screenshot and reports why it could not,
    // so the copy control can put the real reason in its tooltip.
    public async Task<CloudResult<ShareLink>> CreateShareLinkAsync(
        string id, ShareLinkDuration duration, CancellationToken ct = default)
    {
        var result = await SendAsync<ShareLink?>(
            () => CloudRequests.CreateShare(id, duration),
            async resp => CloudRequests.ParseCreatedShare(
                await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)),
            what: "share", ct).ConfigureAwait(false);

        if (!result.Ok) return new CloudResult<ShareLink>(null, result.Error!);
        // A 2xx response whose body could not be parsed becomes a failure, so a caller never sees
        // Ok with a null link.
        return result.Value is { } link
            ? new CloudResult<ShareLink>(link, null)
            : new CloudResult<ShareLink>(null, CloudRequests.DescribeFailure(500));
    }

    public async Task<CloudResult<IReadOnlyList<ShareLink>>> ListShareLinksAsync(
        string id, CancellationToken ct = default)
    {
        var result = await SendAsync<IReadOnlyList<ShareLink>?>(
            () => CloudRequests.ListShares(id),
            async resp => CloudRequests.ParseShareList(
                await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)),
            what: "share-list", ct).ConfigureAwait(false);

        if (!result.Ok) return new CloudResult<IReadOnlyList<ShareLink>>(null, result.Error!);
        return result.Value is { } links
            ? new CloudResult<IReadOnlyList<ShareLink>>(links, null)
            : new CloudResult<IReadOnlyList<ShareLink>>(null, CloudRequests.DescribeFailure(500));
    }

    // Every link across the library, for the Active sheet.
    public async Task<CloudResult<IReadOnlyList<AccountShareLink>>> ListAccountShareLinksAsync(
        CancellationToken ct = default)
    {
        var result = await SendAsync<IReadOnlyList<AccountShareLink>?>(
            CloudRequests.ListAccountShares,
            async resp => CloudRequests.ParseAccountShareList(
                await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)),
            what: "share-links", ct).ConfigureAwait(false);

        if (!result.Ok) return new CloudResult<IReadOnlyList<AccountShareLink>>(null, result.Error!);
        return result.Value is { } links
            ? new CloudResult<IReadOnlyList<AccountShareLink>>(links, null)
            : new CloudResult<IReadOnlyList<AccountShareLink>>(null, CloudRequests.DescribeFailure(500));
    }

    public Task<CloudResult<bool>> RevokeShareLinkAsync(string id, string token, CancellationToken ct = default) =>
        SendAsync<bool>(
            () => CloudRequests.RevokeShare(id, token),
            _ => Task.FromResult(true),
            what: "share-revoke", ct);

    // Every screenshot the server has deleted since `since` (epoch ms),
    // plus the server's own clock, so the follower can keep its delete
    // watermark monotonic without ever comparing with the local clock.
    public async Task<CloudResult<DeletedPage>> ListDeletedSinceAsync(
        long since, CancellationToken ct = default)
    {
        var result = await SendAsync<DeletedPage?>(
            () => new HttpRequestMessage(HttpMethod.Get,
                CloudRequests.Base + $"/deleted?since={Math.Max(0L, since)}"),
            async resp => ParseDeleted(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)),
            what: "deleted", ct).ConfigureAwait(false);

        if (!result.Ok) return new CloudResult<DeletedPage>(null, result.Error!);
        return result.Value is { } page
            ? new CloudResult<DeletedPage>(page, null)
            : new CloudResult<DeletedPage>(null, CloudRequests.DescribeFailure(500));
    }

    // Parses the `/deleted` response in isolation so it is testable without
    // an http client. An empty `deleted` array is a clean "nothing to
    // apply"; a missing one is treated as malformed. A body with no numeric
    // `now` is treated as malformed too: `now` is the whole point of the
    // field, and inventing one here is exactly the local-clock skew the
    // server-clock watermark exists to avoid. Never throws.
    internal static DeletedPage? ParseDeleted(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!root.TryGetProperty("deleted", out var deleted) || deleted.ValueKind != JsonValueKind.Array)
                return null;
            // TryGetInt64 also rejects fractional or out-of-range numbers, for example 1.5 or
            // 1e30.
            if (!root.TryGetProperty("now", out var now)
                || now.ValueKind != JsonValueKind.Number || !now.TryGetInt64(out var nowEpoch))
                return null;

            var rows = new List<DeletedRow>(deleted.GetArrayLength());
            foreach (var el in deleted.EnumerateArray())
            {
                // Any single bad row rejects the whole page. Applying part of a page and then
                // moving the watermark past it would lose the rows that were skipped.
                if (el.ValueKind != JsonValueKind.Object) return null;
                if (!el.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String) return null;
                var id = idEl.GetString();
                if (string.IsNullOrWhiteSpace(id)) return null;
                if (!el.TryGetProperty("deletedAt", out var atEl)
                    || atEl.ValueKind != JsonValueKind.Number || !atEl.TryGetInt64(out var at))
                    return null;
                rows.Add(new DeletedRow(id, at));
            }
            return new DeletedPage(rows, nowEpoch);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    async Task<CloudResult<T>> SendAsync<T>(
        Func<HttpRequestMessage> build, Func<HttpResponseMessage, Task<T>> read, string what,
        CancellationToken ct)
    {
        // Checked before the token is requested, so a signed-out user never touches the secret
        // store and always gets the same sentence.
        if (!_isSignedIn()) return new CloudResult<T>(default, SignedOutSentence);

        try
        {
            string? basToken;
            // Cancellation must pass through so the caller's token stops the chain. Any other
            // failure while reading the session is reported as a temporary state.
            try { basToken = await _token(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // The secret store can briefly refuse, and the session
                // store is async. Say it is still loading rather than
                // calling the account broken.
                Log.Warn($"Cloud {what}: session not readable ({e.GetType().Name})", "sync");
                return new CloudResult<T>(default, "Your account is still being checked. Try again in a moment.");
            }

            // A null or empty token means the account has no live session, even if the signed-in
            // flag says otherwise.
            if (string.IsNullOrEmpty(basToken))
                return new CloudResult<T>(default, SignedOutSentence);

            // The request is built fresh on each call through the factory, because an
            // HttpRequestMessage cannot be sent twice.
            using var req = build();
            AttachAuth(req, basToken);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);

            if (!resp.IsSuccessStatusCode)
            {
                string? body = null;
                // Reading the error body is best effort. If it fails, the reason is built from the
                // status code alone.
                try { body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); } catch { /* keep status */ }
                Log.Warn($"Cloud {what} returned {(int)resp.StatusCode}", "sync");
                return new CloudResult<T>(default,
                    CloudRequests.DescribeFailure((int)resp.StatusCode, CloudRequests.ParseServerError(body)));
            }

            return new CloudResult<T>(await read(resp).ConfigureAwait(false), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // window closed mid-fetch, not worth surfacing
        }
        catch (Exception e)
        {
            Log.Warn($"Cloud {what} failed: {e.GetType().Name}: {e.Message}", "sync");
            // A null status asks for the reason used when no response arrived at all.
            return new CloudResult<T>(default, CloudRequests.DescribeFailure(null));
        }
    }

    void AttachAuth(HttpRequestMessage req, string basToken)
    {
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", basToken);

        // The same header the entitlement check sends. The server verifies
        // the claim against the token, so a mismatch is a 403 rather than
        // somebody else's data.
        var acct = _accountId();
        // The header is left out when there is no account id. The bearer token alone still
        // authenticates the request.
        if (!string.IsNullOrEmpty(acct))
            req.Headers.TryAddWithoutValidation("X-TaldaTo-Id", acct);

        // Lets the server tell desktop platforms apart.
        req.Headers.TryAddWithoutValidation("X-Lanvabex-Client", "linux");
    }

    internal static IReadOnlyList<CloudItem>? ParseList(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            // A missing or non-array `screenshots` reads as an empty library, unlike `/deleted`,
            // where the same shape counts as malformed.
            if (!doc.RootElement.TryGetProperty("screenshots", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
                return Array.Empty<CloudItem>();

            var items = new List<CloudItem>(arr.GetArrayLength());
            foreach (var el in arr.EnumerateArray())
            {
                // A row without a usable id is dropped alone; one bad entry does not fail the
                // whole list.
                var id = el.TryGetProperty("id", out var v) ? v.GetString() : null;
                if (string.IsNullOrEmpty(id)) continue;
                var name = el.TryGetProperty("fileName", out v) ? v.GetString() : null;
                // A missing or unreadable capture time falls back to the current time, so such
                // items sort as newest.
                var at = el.TryGetProperty("capturedAt", out v) ? ReadEpochMs(v) : DateTimeOffset.UtcNow;
                // `updatedAt` is new on the server. Missing reads as 0,
                // which makes any editable copy older than whatever the
                // client already has presumed, so old servers never clobber.
                var updated = el.TryGetProperty("updatedAt", out v) && v.ValueKind == JsonValueKind.Number
                    && v.TryGetInt64(out var u) ? u : 0;
                // The id stands in for a missing or empty file name, so FileName is never empty.
                items.Add(new CloudItem(id, string.IsNullOrEmpty(name) ? id : name, at, updated));
            }
            return items;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Accepts either epoch milliseconds or a date string. Anything else, including out-of-range
    /// milliseconds that make FromUnixTimeMilliseconds throw, falls back to now.
    /// </summary>
    static DateTimeOffset ReadEpochMs(JsonElement el)
    {
        try
        {
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var ms))
                return DateTimeOffset.FromUnixTimeMilliseconds(ms);
            // DateTimeOffset.TryParse uses the current culture and takes the local offset when the
            // string has none.
            if (el.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(el.GetString(), out var d))
                return d;
        }
        catch { /* fall through to now */ }
        return DateTimeOffset.UtcNow;
    }

    public sealed record CloudItem(string Id, string FileName, DateTimeOffset CapturedAt,
        long UpdatedAt = 0);

    // `Ok` is false when the library could not be read at all, and `Error`
    // says why, so a declined fetch does not look like "nothing in the
    // cloud".
    public readonly record struct CloudListResult(bool Ok,
        IReadOnlyList<CloudItem>? Items, string? Error = null)
    {
        public static CloudListResult Success(IReadOnlyList<CloudItem> items)
            => new(true, items);
        /// <summary>
        /// Items is an empty array rather than null, so callers can enumerate without checking Ok
        /// first.
        /// </summary>
        public static CloudListResult Failure(string reason)
            => new(false, Array.Empty<CloudItem>(), reason);
    }

    // One screenshot the server removed, with the server's clock at the
    // moment of removal.
    public readonly record struct DeletedRow(string Id, long DeletedAt);

    // The whole `/deleted` answer. `Now` lets the follower base its next
    // watermark on the server clock, so client and server clock skew can
    // never make it skip or re-apply a deletion.
    public sealed record DeletedPage(IReadOnlyList<DeletedRow> Rows, long Now);

    // Result wrapper for calls where "nothing came back" and "it never
    // ran" must stay distinguishable so the caller can say which.
    public readonly record struct CloudResult<T>(T? Value, string? Error)
    {
        /// <summary>
        /// Ok depends only on Error. A success may still carry a null or default Value, for example
        /// a thumbnail with an empty body.
        /// </summary>
        public bool Ok => Error == null;
    }
}
