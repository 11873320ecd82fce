/*
 * Five text recognition results: success, no text, or three kinds of failure.
 */
namespace NorlaTo.Services;

public enum OcrStatus
{
    Success = 0,
    NoText = 1,
    NotInstalled = 2,
    MissingLanguageData = 3,
    ProcessError = 4,
}
