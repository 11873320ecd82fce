using System.Collections.Generic;
using System.Threading.Tasks;

using Gio;
using GLib;
using Gdk;
using WebKit;

using GtkApp = global::Gtk.Application;

namespace Markdly;

/// <summary>
/// Entry point and process-wide state. Everything GTK-related is created only after the
/// single-instance gate succeeds.
/// </summary>
internal static class Program
{
	private static TalviDex.Diagnostics.ErrorFirehoseService? _firehose;

  public static IReadOnlyList<string> LaunchArgs { get; private set; } = [];

  public static Services.SingleInstanceService? SingleInstance { get; private set; }

  [System.STAThread]
  public static int Main(string[] args)
  {
   //  The working directory may no longer exist; fall back to HOME or the root.
   if (System.OperatingSystem.IsLinux())
   {
    // GetCurrentDirectory can throw when the directory was deleted, so failure is treated like a
    // missing directory.
    string? cwd = null;
    try { cwd = System.IO.Directory.GetCurrentDirectory(); } catch (System.Exception) { }
    if (cwd == null || !System.IO.Directory.Exists(cwd))
    {
     string home = System.Environment.GetEnvironmentVariable("HOME") ?? "";
     System.IO.Directory.SetCurrentDirectory(
     !string.IsNullOrEmpty(home) && System.IO.Directory.Exists(home) ? home : "/");
    }
   }

   // Crash and log hooks go in before any branch below, so the render path and a forwarded launch
   // are covered too.
   Services.CrashHandler.Install();
   Services.CrashHandler.InstallDispatcherHook();
   Services.DiagnosticDiskLog.Install();

   //  `markdly render <file>` prints to stdout and exits; never touch GTK, the window
   //  singleton or update hooks.
   if (Services.CliRunner.IsRenderInvocation(args))
    return Services.CliRunner.Run(args);

   //  Let the update provider handle its startup arguments.
   Services.Updates.UpdateProviderRegistry.HandleStartup(args);

   //  Captured before the single-instance gate and resolved against this process's working
   //  directory, so a forwarded invocation carries its own files to the primary.
   LaunchArgs = Services.PendingOpens.FromLaunchArguments(args, System.Environment.CurrentDirectory);

   //  One window per user. A second launch hands its files to the primary and leaves.
   var single = new Services.SingleInstanceService();
   // Only the process that wins the gate listens for forwarded launches and refreshes desktop and
   // URL-scheme registration.
   if (single.TryAcquire())
   {
    SingleInstance = single;
    single.StartListener();
    Services.DesktopIconRegistration.EnsureCurrent();
    Services.UrlSchemeRegistration.EnsureRegistered();
   }
   else
   {
    // A second launch forwards its already-resolved file list, releases the gate and exits with 0
    // without starting GTK.
    Services.SingleInstanceService.TryForwardToPrimary(LaunchArgs);
    single.Dispose();
    return 0;
   }

   GtkApp app = GtkApp.New("dev.lanvabex.markdly", ApplicationFlags.FlagsNone);
   WebKit.Module.Initialize();
   // Work posted from background threads runs on the GTK main loop as a one-shot idle callback.
   // Returning false removes the source after a single run.
   TalviDex.UiDispatcher.Initialize(action =>
   GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, new GLib.SourceFunc(() => { action(); return false; })));
   Views.MainWindow? shell = null;
	// Activate can fire again when the primary is re-launched. The shell check keeps it to one
	// window and one view model.
	app.OnActivate += (_, _) =>
	{
	 // Already bootstrapped – just re-present the existing window.
	 if (shell != null) { shell.Present(); return; }

   var display = Gdk.Display.GetDefault();
   if (display != null) Services.WindowIcon.Apply(display, null);
   // Error reporting starts in the background.
   _ = System.Threading.Tasks.Task.Run(InitFirehoseAsync);

		var vm = new ViewModels.MainWindowViewModel();
	 var window = new Views.MainWindow(app, vm);
	 shell = window;
	 // Forwarded activations may arrive off the UI thread, so they are posted to the dispatcher.
	 // The closure reads shell at run time.
	 SingleInstance?.OnActivation(forwarded =>
	 TalviDex.UiDispatcher.Post(() => shell?.HandleActivation(forwarded)));
   window.Present();
		vm.InitializeAsync();
	};
  return app.RunWithSynchronizationContext(null);
 }

 /// <summary>
 /// Failure to start error reporting is swallowed so it can never take down startup.
 /// </summary>
 private static async System.Threading.Tasks.Task InitFirehoseAsync()
 {
  try
  {
   _firehose = new TalviDex.Diagnostics.ErrorFirehoseService(new Services.LinuxFileStorage("markdly"), "markdly", Utilities.Constants.Version);
   await _firehose.InitAsync().ConfigureAwait(false);
  }
  catch
  {
  }
 }
}
