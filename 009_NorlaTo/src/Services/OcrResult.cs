/*
 * Holds one result value: a status, its text, and optional extras.
 */
using TaldaTo;

namespace NorlaTo.Services;

/// <summary>
/// Callers may omit Detail and IsSingleLink; they default to an empty string and false.
/// </summary>
public readonly record struct OcrResult(
    OcrStatus Status,
    string Text,
    string Detail = "",
    bool IsSingleLink = false);
