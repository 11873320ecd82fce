using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Markdly.Services;

/// <summary>A document in the user's cloud library. `Content` may be null when the body was not included.</summary>
public sealed record CloudDocument(
    string Id, string Title, int Version, long SizeBytes, string ContentSha256,
    long CreatedAt, long UpdatedAt, string UpdatedByLabel, bool Deleted, string? Content);

/// <summary>
/// One page of a library listing; Limit is the page size the request used, and zero or less
/// disables the truncation check.
/// </summary>
public sealed record CloudLibraryPage(IReadOnlyList<CloudDocument> Documents, int Limit)
{
    /// <summary>A page that comes back full means there may be more to fetch, so callers must not
    /// prune against it (missing rows could be normal truncation).</summary>
    public bool MayBeTruncated => Limit > 0 && Documents.Count >= Limit;
}

/// <summary>A non-conflict cloud API failure; `Code` is the backend error code so callers can
/// branch without parsing messages.</summary>
public class CloudLibraryException : Exception
{
    /// <summary>
    /// HTTP status of the failed response.
    /// </summary>
    public int StatusCode { get; }
    /// <summary>
    /// Backend error code; callers branch on this rather than on the message text.
    /// </summary>
    public string Code { get; }

    public CloudLibraryException(string message, int statusCode, string code) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }
}

/// <summary>Asked for a cloud action while signed out.</summary>
public sealed class CloudSignedOutException(string message, int statusCode, string code)
    : CloudLibraryException(message, statusCode, code);

/// <summary>Optimistic save lost the race; `Server` is the server's view, if one was returned.</summary>
public sealed class CloudConflictException : CloudLibraryException
{
    public CloudDocument? Server { get; }

    /// <summary>
    /// Status is always 409, so a handler can treat this like any other library failure by status
    /// code.
    /// </summary>
    public CloudConflictException(string message, string code, CloudDocument? server)
        : base(message, (int)HttpStatusCode.Conflict, code)
    {
        // Null when the response carried no usable server copy; callers must not assume they can
        // merge.
        Server = server;
    }
}
