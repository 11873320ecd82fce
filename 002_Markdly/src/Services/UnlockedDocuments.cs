namespace Markdly.Services;

// The decisions that make an unlocked encrypted document behave consistently. An unlocked
// document is kept as plain text, so anything keyed on the file alone could treat it as a
// document that is not encrypted at all.
//
// Everything here is a pure function of state the caller already has, so the rules can be tested
// without constructing a window.
public static class UnlockedDocuments
{
    // Shown when an encrypted document is added to the cloud.
    public const string CloudRefusal = "Encrypted documents can't be added to the cloud yet.";

    // Shown when an unlocked document with unsaved changes is closed. Choosing Cancel keeps the
    // document open with its unsaved changes intact.
    public const string ClosePromptDetail =
        "Unlocked documents aren't kept after you close them. To keep your " +
        "changes encrypted, choose Cancel and use Encrypt Document.";

    // The restart dialog, shown when an update would restart Markdly while an unlocked document
    // holds unsaved changes.
    public const string RestartPromptMessage =
        "An unlocked document has unsaved changes, and Markdly never keeps a copy " +
        "of an unlocked document, so restarting to update now would lose them.";

    public const string RestartPromptDetail =
        "To keep them encrypted, choose Not Now and use Encrypt Document first. " +
        "The update installs the next time Markdly starts.";

    /// <summary>
    /// These button labels must match the choices named in RestartPromptDetail, which tells the
    /// user to pick Not Now.
    /// </summary>
    public const string RestartAnywayText = "Restart Anyway";
    public const string NotNowText = "Not Now";

    // Shown when an unlocked encrypted document is exported and the converter is not available.
    public const string ExportConverterMissing =
        "Unlocked encrypted documents are converted on this PC, and the converter isn't " +
        "available right now. HTML and PDF export still work from the Export menu.";

    /// <summary>
    /// The encrypted copy is separate from the open buffer, which stays plain text until the user
    /// saves or closes it.
    /// </summary>
    public const string EncryptedStillOpen =
        "The document is still open in Markdly as plain text. Save or close it separately.";

    // A document that has no file yet is marked after encrypting.
    public static bool ShouldMarkAfterEncrypting(string filePath) =>
        string.IsNullOrEmpty(filePath);

    // The buffer flag is the fast path; otherwise the file on disk is checked.
    public static bool IsEncryptedSource(bool bufferFromEncryptedSource, string filePath) =>
        bufferFromEncryptedSource
        || (!string.IsNullOrEmpty(filePath) && EncryptionService.IsEncryptedFile(filePath));

    /// <summary>
    /// The file name is inserted as given, so a null name leaves "Decrypted ." with nothing between
    /// the words.
    /// </summary>
    public static string UnlockedStatus(string fileName) =>
        $"Decrypted {fileName}. Unlocked documents aren't kept for crash recovery, " +
        "so use Encrypt Document to save your changes.";

    public static string RecoveryPromptDetail(int unlockedCount)
    {
        // Only a count of exactly one gets the singular wording; any other value, including zero,
        // is written as a number, such as "3 unlocked encrypted documents".
        if (unlockedCount == 1)
        {
            return "An unlocked encrypted document from that session can't be recovered, " +
                   "because Markdly never keeps a copy of an unlocked document.";
        }

        return $"{unlockedCount} unlocked encrypted documents from that session can't be " +
               "recovered, because Markdly never keeps a copy of an unlocked document.";
    }

    /// <summary>
    /// Same count rule as RecoveryPromptDetail, so the two messages agree in number.
    /// </summary>
    public static string NotRecoveredMessage(int unlockedCount)
    {
        if (unlockedCount == 1)
        {
            return "An unlocked encrypted document had unsaved changes when Markdly last closed. " +
                   "Markdly never keeps a copy of an unlocked document, so those changes couldn't " +
                   "be recovered. Open the encrypted file again to keep working on it.";
        }

        return $"{unlockedCount} unlocked encrypted documents had unsaved changes when Markdly " +
               "last closed. Markdly never keeps a copy of an unlocked document, so those " +
               "changes couldn't be recovered. Open the encrypted files again to keep working " +
               "on them.";
    }

    /// <summary>
    /// An update restart goes ahead once the recovery snapshot is written, unless unlocked
    /// documents hold changes the user hasn't agreed to lose (Restart Anyway).
    /// </summary>
    public static bool MayRestartForUpdate(bool snapshotWritten, int unlockedWithChanges, bool restartAnywayChosen) =>
        snapshotWritten && (unlockedWithChanges == 0 || restartAnywayChosen);

    public static ExportRoute RouteFor(PandocFormat format, bool encryptedSource, bool converterInstalled)
    {
        // HTML and PDF are exported by the built-in renderer.
        if (format == PandocFormat.Html || format == PandocFormat.Pdf)
        {
            // The format is checked before the source, so HTML and PDF always use the built-in
            // renderer, even for an encrypted source with no converter installed.
            return ExportRoute.BuiltIn;
        }

        // An encrypted source is never routed to NeedsInstall, so it can reach ThroughPandoc while
        // the converter is absent.
        return encryptedSource || converterInstalled
            ? ExportRoute.ThroughPandoc
            : ExportRoute.NeedsInstall;
    }
}
