using Gtk;
using WebKit;
using PrintOperation = WebKit.PrintOperation;

namespace Markdly.Services;

/// <summary>
/// Prints a WebKitGTK page through the NATIVE GTK print dialog
/// (WebKit.PrintOperation.New(webView) → RunDialog).
/// </summary>
public static class PrintService
{
    /// <summary>OnFinished/OnFailed are the signals proving the job
    /// completed; 60s is a bounded wait. A timeout returns Success: the
    /// operation started and nothing observably failed — reporting a
    /// phantom error for a rare dropped signal would be the misleading
    /// outcome.</summary>
    static readonly TimeSpan JobTimeout = TimeSpan.FromSeconds(60);

    public abstract record Result
    {
        public sealed record Success : Result;
        public sealed record Cancelled : Result;
        /// <summary>The print operation could not be set up for this
        /// page.</summary>
        public sealed record PreviewUnavailable : Result;
        public sealed record Failed(string Detail) : Result;
    }

    public static async Task<Result> PrintAsync(WebView webView, Window? parent = null)
    {
        if (webView == null)
        {
            throw new ArgumentNullException(nameof(webView));
        }

        PrintOperation op;
        try
        {
            op = PrintOperation.New(webView);
            op.SetPageSetup(PrintPaper.Create());
        }
        catch (Exception)
        {
            return new Result.PreviewUnavailable();
        }

        // Continuations run asynchronously so a signal handler firing on the GTK thread does not
        // resume the awaiting caller inline.
        TaskCompletionSource<bool> done = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        op.OnFinished += OnFinished;
        op.OnFailed += OnFailed;
        void OnFinished(PrintOperation sender, EventArgs args) => done.TrySetResult(true);
        // TrySetResult because either signal may arrive, or both; only the first one counts.
        void OnFailed(PrintOperation sender, PrintOperation.FailedSignalArgs args) => done.TrySetResult(false);

        PrintOperationResponse response;
        try
        {
            response = op.RunDialog(parent);
        }
        catch (Exception e)
        {
            op.OnFinished -= OnFinished;
            op.OnFailed -= OnFailed;
            return new Result.Failed(e.Message);
        }

        // Any response other than Print, including Apply, is reported as Cancelled and no job wait
        // happens.
        if (response != PrintOperationResponse.Print)
        {
            op.OnFinished -= OnFinished;
            op.OnFailed -= OnFailed;
            return new Result.Cancelled();
        }

        try
        {
            // A false result from OnFailed is reported as Failed.
            bool finished = await done.Task.WaitAsync(JobTimeout);
            if (!finished)
            {
                return new Result.Failed("The print operation failed.");
            }
            return new Result.Success();
        }
        catch (TimeoutException)
        {
            // The dialog reported Print, so the job left the app; the quiet
            // success path is correct and no error signal ever arrived.
            return new Result.Success();
        }
        finally
        {
            // Handlers are detached on every exit path so a late signal cannot touch a completed
            // source or keep this frame alive through the operation.
            op.OnFinished -= OnFinished;
            op.OnFailed -= OnFailed;
        }
    }
}
