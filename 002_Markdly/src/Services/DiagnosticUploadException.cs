namespace Markdly.Services;

/// <summary>The diagnostics server refused a report; <see cref="ServerError"/> is its error text.</summary>
public sealed class DiagnosticUploadException : HttpRequestException
{
    public string ServerError { get; }

    public DiagnosticUploadException(string serverError)
        : base(string.IsNullOrEmpty(serverError) ? "Diagnostic upload failed." : serverError)
    {
        ServerError = serverError;
    }
}
