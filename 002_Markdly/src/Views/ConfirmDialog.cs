/*
 * Builds small modal GTK windows that each ask one question and report the clicked button as a
 * ConfirmResult through a Task. Each public prompt only supplies a title, a body and button labels
 * to the shared Present. Present wires the buttons to a TaskCompletionSource and records just one
 * result. Closing the window without pressing a button yields Tertiary, even for prompts that have
 * no tertiary button. Callers therefore test for the result they act on rather than for the
 * absence of another one.
 */
using System.Threading.Tasks;

using global::Gtk;
using GObject;

namespace Markdly.Views;

/// <summary>Modal prompt with up to three choices.</summary>
public sealed class ConfirmDialog
{
 /// <summary>The unsaved-changes prompt shown before discarding edits.</summary>
 public static Task<ConfirmResult> DiscardPrompt(Window owner, string? detail = null) =>
 Present(owner,
 "Save changes before continuing?",
 WithDetail("This document has unsaved changes. Save them, discard them, or cancel and keep editing.", detail),
 primary: "Save", secondary: "Don't Save", tertiary: "Cancel");

 /// <summary>Asks whether to restore the unsaved draft a previous session left behind.</summary>
 /// <param name="count">Number of recoverable drafts, so the prompt can read naturally.</param>
 public static Task<ConfirmResult> RecoverPrompt(Window owner, int count = 1, string? detail = null) =>
 Present(owner,
 count > 1 ? "Recover unsaved documents?" : "Recover unsaved document?",
 WithDetail(count > 1
 ? $"Markdly found {count} unsaved documents from a previous session. Recover them, or discard them and start fresh."
 : "Markdly found an unsaved document from a previous session. Recover it, or discard it and start fresh.", detail),
 primary: "Recover", secondary: "Discard");

 /// <summary>
 /// This prompt has no tertiary button, yet closing the window still returns Tertiary, which
 /// differs from both Install and Later.
 /// </summary>
 public static Task<ConfirmResult> UpdatePrompt(Window owner, string version) =>
 Present(owner,
 $"An update is available ({version})",
 "Install it now? Installing will close and reopen Markdly. Your open work is kept and restored automatically.",
 primary: "Install", secondary: "Later");

 /// <summary>
 /// Asks before restarting a headless update while an unlocked document has unsaved edits.
 /// True when the user restarts anyway.
 /// </summary>
 public static async Task<bool> UnlockedRestartPrompt(Window owner)
 {
 // Not Now is the primary button and gets the suggested-action styling. Restart Anyway is the
 // plain secondary button.
 var choice = await Present(owner,
 "Restart to update now?",
 "An unlocked document has unsaved changes, and Markdly never keeps a copy of an unlocked "
 + "document, so restarting to update now would lose them. To keep them encrypted, choose "
 + "Not Now and use Encrypt Document first. The update installs the next time Markdly starts.",
 primary: "Not Now", secondary: "Restart Anyway");
 // Only Secondary counts as a restart. Not Now, and closing the window (Tertiary), both give
 // false.
 return choice == ConfirmResult.Secondary;
 }

 /// <summary>A one-button informational prompt.</summary>
 public static Task<ConfirmResult> Notice(Window owner, string title, string message) =>
 Present(owner, title, message, primary: "OK");

 /// <summary>
 /// A null or whitespace detail leaves message unchanged; otherwise the detail follows after a
 /// blank line.
 /// </summary>
 private static string WithDetail(string message, string? detail) =>
 string.IsNullOrWhiteSpace(detail) ? message : message + "\n\n" + detail;

 public static Task<ConfirmResult> ResetLocalDataPrompt(Window owner) =>
 Present(owner,
    "Reset & clear local data?",
    "This signs you out of this computer and clears locally stored sign-in and purchase data. "
    + "Your account and purchase stay safe — sign back in to restore them. "
    + "Your documents are never touched.",
    primary: "Reset", secondary: "Cancel");

 public static Task<ConfirmResult> CloudConflictPrompt(Window owner, string serverMessage, string deviceLabel)
 {
  // An empty deviceLabel falls back to a generic newer-copy sentence. An empty serverMessage
  // likewise falls back to a fixed title.
  string deviceClause = string.IsNullOrWhiteSpace(deviceLabel)
   ? "The copy in your cloud library is newer than this one."
   : $"The copy in your cloud library was last changed on {deviceLabel}.";

  return Present(owner,
   string.IsNullOrWhiteSpace(serverMessage) ? "This document was changed on another device." : serverMessage,
   $"{deviceClause} Keep the version on this computer, or load the other one. "
   + "Either way, what you have open stays in your own file on this computer.",
   primary: "Keep Mine", secondary: "Use Cloud", tertiary: "Cancel");
 }

 private static Task<ConfirmResult> Present(
  Window owner, string title, string message,
  string primary, string? secondary = null, string? tertiary = null)
 {
  // The Task that callers await; it is completed with the chosen result.
  var tcs = new TaskCompletionSource<ConfirmResult>();

  var dialog = Window.New();
  dialog.Title = "Markdly";
  dialog.SetModal(true);
  dialog.SetTransientFor(owner);
  dialog.SetResizable(false);
  // A height of -1 leaves the height unset, so the window's height follows its wrapped labels.
  dialog.SetDefaultSize(420, -1);

  var box = TalviDex.GtkUi.Box(Orientation.Vertical, 14);
  box.MarginStart = 24; box.MarginEnd = 24; box.MarginTop = 24; box.MarginBottom = 24;

  var head = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
  head.AddCssClass("h2"); head.SetText(title);
  box.Append(head);

  var body = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
  body.AddCssClass("muted"); body.SetText(message);
  box.Append(body);

  var actions = TalviDex.GtkUi.Box(Orientation.Horizontal, 8);
  actions.MarginTop = 6;

  // Shared by Finish and the close-request handler, so only the first outcome is recorded.
  bool settled = false;
  void Finish(ConfirmResult result)
  {
   if (settled)
    return;
   settled = true;
   tcs.TrySetResult(result);
   // Close raises the close request handled below. Since settled is already true there, Tertiary
   // does not replace the button's result.
   dialog.Close();
  }

  // Buttons run left to right as tertiary, spacer, secondary, primary. The expanding spacer pushes
  // the last two to the right edge.
  if (tertiary != null)
  {
   var cancel = Button.NewWithLabel(tertiary);
   cancel.AddCssClass("flat");
   cancel.OnClicked += (_, _) => Finish(ConfirmResult.Tertiary);
   actions.Append(cancel);
  }

  var spacer = TalviDex.GtkUi.Box(Orientation.Horizontal, 0);
  spacer.Hexpand = true;
  actions.Append(spacer);

  if (secondary != null)
  {
   var text = Button.NewWithLabel(secondary);
   text.OnClicked += (_, _) => Finish(ConfirmResult.Secondary);
   actions.Append(text);
  }

  var first = Button.NewWithLabel(primary);
  first.AddCssClass("suggested-action");
  first.OnClicked += (_, _) => Finish(ConfirmResult.Primary);
  actions.Append(first);

  box.Append(actions);
  dialog.SetChild(box);

  // Closing any other way (titlebar, window-manager shortcut) counts as the
  // tertiary choice, so the awaiting flow never hangs.
  dialog.OnCloseRequest += (_, _) =>
  {
   if (!settled)
   {
    settled = true;
    tcs.TrySetResult(ConfirmResult.Tertiary);
   }
   // Returning false lets the window close.
   return false;
  };

  dialog.Present();
  return tcs.Task;
 }
}
