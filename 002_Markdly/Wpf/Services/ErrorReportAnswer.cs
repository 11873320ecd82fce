namespace Markdly.Services;

/// <summary>An answer to the choose-again question (<see cref="ErrorReportChoice.RecordAsync"/>).</summary>
internal enum ErrorReportAnswer
{
    SendReports,
    DontSend,
    AskLater,
}
