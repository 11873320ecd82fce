using Markdly.Models;
using Markdly.Onboarding;
using Markdly.Services;

namespace Markdly;

// ============================================================================
// MainWindow: Cloud Library
// ============================================================================
// Two rules:
//
//  1. The server wins only after the user is asked. There is no automatic
//     conflict resolution: a conflict always ends in an explicit choice.
//
//  2. A failed action never pretends it worked. Every path reports its
//     outcome to the document's cloud status; the user only sees
//     "up to date" when the server acknowledged the change.
// ============================================================================

public partial class MainWindow
{
    private enum CloudState
    {
        NotInCloud,
        Uploading,
        InCloud,
        Stale,
    }

    private struct MONITORINFO
    {
        public uint cbSize;
        public WinRect rcMonitor;
        public WinRect rcWork;
        public uint dwFlags;
    }

    private struct WinRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// "Add to Cloud" / "Save to Cloud". The first upload creates the account
    /// document; later uploads update the bound document at its known version.
    /// </summary>
    private async Task PushToCloudAsync(DocumentSession? session = null, bool retried = false)
    {
        // With no session given, this acts on the active one. A session already in a cloud call is
        // skipped, so a second click cannot start an overlapping push.
        session ??= _activeSession;
        if (session == null || session.CloudBusy) return;
        if (RefuseIfEncrypted(session)) return;

        // An onboarding upload may still be running; waiting on that same task
        // keeps a second create from racing it. Bounded, so a stuck upload can
        // never lock the document in "Adding to cloud…" forever.
        if (_onboardingPassRequest is { IsCompleted: false } hand)
        {
            SetCloudBusy(session, true);
            ReportCloud(session, "Adding this document to your cloud library…");
            await CloudStepPass.WaitBoundedAsync(hand, CloudStepPass.UploadWaitBudget).ConfigureAwait(true);
            SetCloudBusy(session, false);
        }

        // A null document text is uploaded as an empty string, and that same string is later
        // passed to AdoptCloudDocument.
        var content = session.Document.Text ?? "";
        var title = session.Title;
        var device = CloudLibraryService.DeviceLabel();
        var binding = session.CloudBinding;
        // There is no binding yet, so this call creates the account document. With a binding, the
        // update is sent at the bound version, so the server can report a conflict instead of
        // overwriting.
        var create = binding == null;

        SetCloudBusy(session, true);
        ReportCloud(session, create ? "Adding this document to your cloud library…" : "Updating your cloud library…");
        CloudLibraryService.Result<CloudLibraryService.CloudDocument> result;
        try
        {
            result = create
                ? await CloudLibraryService.CreateAsync(content, title, device).ConfigureAwait(true)
                : await CloudLibraryService.UpdateAsync(binding!.DocId, content, binding.Version, title, device).ConfigureAwait(true);
        }
        finally
        {
            // Cleared on every exit, so a failing call cannot leave the
            // document stuck busy.
            SetCloudBusy(session, false);
        }

        // The session may have been closed while the call was in flight;
        // applying the result to a dead session would be worse than dropping it.
        var alive = _sessions.Contains(session);
        // The result is always reported to the session's status. Dialogs and retries happen only
        // while the session is still open.
        switch (result)
        {
            case CloudLibraryService.Result<CloudLibraryService.CloudDocument>.Success ok:
                AdoptCloudDocument(session, ok.Value, content);
                ReportCloud(session, create ? "Added to your cloud library. Open it on your other devices." : "Your cloud library is up to date.");
                AnalyticsService.Track(create ? "cloud_document_added" : "cloud_document_updated");
                // Fires once per window instance, on the first successful upload of any kind.
                if (!_firstCloudUploadFired)
                {
                    _firstCloudUploadFired = true;
                    _flow?.Signals.Fire("first_cloud_upload");
                }
                break;

            case CloudLibraryService.Result<CloudLibraryService.CloudDocument>.NotSignedIn notIn:
                ReportCloud(session, notIn.Message);
                // Once per call: a second sign-in mid-retry would prompt twice.
                if (alive && !retried && OfferExistingAccountSurface())
                    await PushToCloudAsync(session, retried: true).ConfigureAwait(true);
                break;

            case CloudLibraryService.Result<CloudLibraryService.CloudDocument>.NeedsPurchase needsPurchase:
                ReportCloud(session, needsPurchase.Message);
                // Once per call, as above.
                if (alive && !retried && OfferExistingAccountSurface())
                    await PushToCloudAsync(session, retried: true).ConfigureAwait(true);
                break;

            case CloudLibraryService.Result<CloudLibraryService.CloudDocument>.NotFound notFound:
                // The linked cloud copy is gone. Forget the link and tell the
                // user, rather than silently creating a brand-new document.
                ForgetCloudBindingFor(session);
                ReportCloud(session, notFound.Message);
                if (alive)
                    MarkdlyDialog.Alert(this,
                        "Cloud Library",
                        notFound.Message,
                        buttonText: "OK");
                break;

            case CloudLibraryService.Result<CloudLibraryService.CloudDocument>.Conflict conflict:
                ReportCloud(session, conflict.Message);
                await ResolveCloudConflictAsync(session, conflict).ConfigureAwait(true);
                break;

            case CloudLibraryService.Result<CloudLibraryService.CloudDocument>.Failed failed:
                ReportCloud(session, failed.Message);
                // A retryable failure offers one retry, and only on the first attempt. A
                // non-retryable failure gets a plain notice. A retryable failure during a retry is
                // only reported to the status, so retries cannot chain.
                if (alive && failed.Retryable && !retried &&
                    MarkdlyDialog.Confirm(this, "Cloud Library", failed.Message,
                        confirmText: "Try Again", cancelText: "Not Now"))
                    await PushToCloudAsync(session, retried: true).ConfigureAwait(true);
                else if (alive && !failed.Retryable)
                    MarkdlyDialog.Alert(this, "Cloud Library", failed.Message, buttonText: "OK");
                break;
        }
    }

    /// <summary>
    /// A conflict ends here with an explicit choice, never a silent winner.
    /// </summary>
    private async Task ResolveCloudConflictAsync(
        DocumentSession session,
        CloudLibraryService.Result<CloudLibraryService.CloudDocument>.Conflict conflict)
    {
        var server = conflict.Server;
        // The session was closed before the choice could be offered. It gets the message but no
        // dialog.
        if (!_sessions.Contains(session))
        {
            ReportCloud(session, conflict.Message);
            return;
        }

        // Bring the conflicting document to the front so the dialog clearly refers to it.
        SelectSession(session);

        // The extra sentence depends on whether the editor text also exists in a file. An empty
        // path means "Use Cloud" overwrites the only copy.
        var consequence = string.IsNullOrEmpty(session.FilePath)
            ? "\n\nThis document isn't saved on this computer yet, so choosing the cloud version replaces what is in the editor."
            : "\n\nNothing is lost either way. The version on this computer stays in its own file.";

        var choice = MarkdlyDialog.ConfirmThreeWay(this,
            "Changed on another device",
            conflict.Message + consequence,
            affirmText: "Keep Mine",
            alternateText: "Use Cloud",
            cancelText: "Cancel");

        // Cancel falls through both branches. Binding, text and status stay as the conflict left
        // them.
        if (choice == MarkdlyDialogChoice.Affirm)
        {
            // Keep mine: re-base on the server copy, then push what is here.
            // The push records the new hash.
            session.CloudBinding = (session.CloudBinding ?? new CloudIndexEntry { DocId = server.Id })
                with { DocId = server.Id, Version = server.Version };
            PersistCloudBindingFor(session);
            // retried is true, so this push makes no sign-in, purchase or retry offers. A fresh
            // conflict on this push still comes back here to be decided.
            await PushToCloudAsync(session, retried: true).ConfigureAwait(true);
        }
        else if (choice == MarkdlyDialogChoice.Alternate)
        {
            // Use cloud: the editor takes the account's copy; the file on
            // disk is left alone until the user saves.
            var content = server.Content ?? "";
            var replaced = ReplaceSessionText(session, content);
            if (!string.IsNullOrWhiteSpace(server.Title)) session.CloudTitle = server.Title;
            // The binding now records the server copy as the synced state. When the server sends
            // no hash, it is computed from the text placed in the editor.
            session.CloudBinding = new CloudIndexEntry
            {
                DocId = server.Id,
                Version = server.Version,
                ContentSha256 = string.IsNullOrWhiteSpace(server.ContentSha256)
                    ? CloudLibraryService.Sha256Hex(content)
                    : server.ContentSha256,
                SyncedAt = DateTime.UtcNow,
            };
            PersistCloudBindingFor(session);
            // The text came from the cloud, not the file on disk. The session is marked dirty only
            // if the editor text actually changed.
            if (replaced) session.IsDirty = true; // a pull never writes the file
            // Title, word count and the published document reflect only the active session. A
            // background session is refreshed when it is selected.
            if (ReferenceEquals(session, _activeSession))
            {
                UpdateTitle();
                UpdateWordCount();
                PublishMcpDocument();
            }
            ReportCloud(session, "Using the version from your cloud library.");
        }
    }
}
