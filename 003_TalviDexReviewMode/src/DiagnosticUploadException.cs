namespace TalviDex.Diagnostics;

/// <summary>
/// Server rejected the upload; <see cref="ServerError"/> is the error code the server returned.
/// </summary>
public sealed class DiagnosticUploadException : Exception
{
    /// <summary>
    /// Can be null when the server gave no code; the message then falls back to a generic text.
    /// </summary>
    public string ServerError { get; }

    public DiagnosticUploadException(string serverError)
        : base(serverError ?? "Diagnostic upload failed.")
    {
        ServerError = serverError;
    }
}
