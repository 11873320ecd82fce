namespace Markdly.ViewModels;

/// <summary>
/// Immutable "what/when" passed to the app's cloud-sync sink when a document is saved:
/// the file's <see cref="Path"/> (the index key), its current <see cref="Text"/> — the raw
/// <c>.md</c> / encrypted envelope exactly as read — and whether it is an encrypted document.
/// The view-model never references the app's cloud services (same shape as
/// <see cref="CloudLibraryRow"/>).
/// </summary>
/// <remarks>
/// <see cref="DocumentKey"/> identifies the save origin (null for app-internal saves). A
/// record's value equality on <c>string</c> members alone could not distinguish two different
/// tabs holding the same text — both have <c>Path == null</c> and the same <c>Text</c> — so a
/// reference is the minimal key that distinguishes them.
/// </remarks>
public readonly record struct CloudDocumentSnapshot(string? Path, string? Text, bool IsEncrypted,
    object? DocumentKey = null);
