// Stands in for GirCore.WebKit-6.0's WebKit.PrintOperation (WebKitPrintOperation): printing a web
// view's page through GTK's print dialog or straight to the configured printer.
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

public class PrintOperation : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal PrintOperation(GObject.Internal.ObjectHandle handle) : base(handle) { }

    public static new GObject.Type GetGType() => new(webkit_print_operation_get_type());

    /// <summary>
    /// This stub ignores ownedRef, unlike GirCore's generated factory, which hands it to the object
    /// handle.
    /// </summary>
    static object GObject.InstanceFactory.Create(IntPtr handle, bool ownedRef) =>
        Native.Track(new PrintOperation(new GObject.Internal.ObjectHandle(handle)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public static PrintOperation New(WebView webView) =>
        Native.Wrap<PrintOperation>(webkit_print_operation_new(webView.Handle.DangerousGetHandle()), true);

    public void SetPrintSettings(Gtk.PrintSettings settings) => webkit_print_operation_set_print_settings(Ptr, settings.Handle.DangerousGetHandle());

    public void SetPageSetup(Gtk.PageSetup pageSetup) => webkit_print_operation_set_page_setup(Ptr, pageSetup.Handle.DangerousGetHandle());

    /// <summary>Shows the print dialog (modal to <paramref name="parent"/>) and, on Print, starts the job.</summary>
    public PrintOperationResponse RunDialog(Gtk.Window? parent) =>
        (PrintOperationResponse)webkit_print_operation_run_dialog(Ptr, parent?.Handle.DangerousGetHandle() ?? IntPtr.Zero);

    /// <summary>Prints with the current settings, without a dialog.</summary>
    public void Print() => webkit_print_operation_print(Ptr);

    private static readonly GObject.Signal<PrintOperation> FinishedSignal = new("finished", nameof(OnFinished));
    private static readonly GObject.Signal<PrintOperation, FailedSignalArgs> FailedSignal = new("failed", nameof(OnFailed));

    public event GObject.SignalHandler<PrintOperation> OnFinished
    {
        add => FinishedSignal.Connect(this, value);
        remove => FinishedSignal.Disconnect(this, value);
    }

    public event GObject.SignalHandler<PrintOperation, FailedSignalArgs> OnFailed
    {
        add => FailedSignal.Connect(this, value);
        remove => FailedSignal.Disconnect(this, value);
    }

    public sealed class FailedSignalArgs : GObject.SignalArgs
    {
        public GLib.Error? Error => Native.CopyError(Args[1].GetBoxed());
    }

    [DllImport(Native.WebKitLib)] private static extern nuint webkit_print_operation_get_type();
    [DllImport(Native.WebKitLib)] private static extern IntPtr webkit_print_operation_new(IntPtr webView);
    [DllImport(Native.WebKitLib)] private static extern void webkit_print_operation_set_print_settings(IntPtr op, IntPtr settings);
    [DllImport(Native.WebKitLib)] private static extern void webkit_print_operation_set_page_setup(IntPtr op, IntPtr pageSetup);
    [DllImport(Native.WebKitLib)] private static extern int webkit_print_operation_run_dialog(IntPtr op, IntPtr parent);
    [DllImport(Native.WebKitLib)] private static extern void webkit_print_operation_print(IntPtr op);
}
