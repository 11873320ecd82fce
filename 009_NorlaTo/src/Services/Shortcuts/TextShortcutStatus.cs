using System;
using System.Collections.Generic;
using System.Linq;

namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// Decides what the copy-text row in Settings should say and offer.
///
/// Which shortcut counts is decided by the action passed to
/// <see cref="DecideFallback" />. Left out, it is
/// <see cref="ShortcutAction.CopyText" />.
///
/// Static and free of TaldaTo and GTK for the same reason
/// <see cref="DesktopShortcuts" /> is: it decides, and the caller acts.
///
/// An entry counts as ours when <see cref="DesktopShortcuts.IsOurs" /> says
/// so; it is only active when its program still exists and one of its keys
/// matches the combo. Failing that, any other entry with keys whose program
/// for the action exists counts as the desktop's own shortcut for it.
/// </summary>
internal sealed record TextShortcutStatus(TextShortcutState State, string Message,
        DesktopShortcutOffer Offer = DesktopShortcutOffer.None)
{
        /// <summary>Nothing known yet. What the row shows while the grab runs.</summary>
        public static TextShortcutStatus Starting { get; } = new(TextShortcutState.Starting,
                        TextShortcutCopy.Starting);

        /// <summary>
        /// True for the three states in which the shortcut works.
        /// </summary>
        public bool IsActive => State is TextShortcutState.Active
                or TextShortcutState.ActiveThroughDesktop
                or TextShortcutState.ActiveInDesktopShortcuts;

        internal static TextShortcutStatus DecideFallback(DesktopShortcutFamily family,
                        IReadOnlyList<DesktopShortcutEntry> entries, HotkeyCombo combo, NotActiveReason reason,
                        string command, System.Func<string, bool> programResolves,
                        ShortcutAction action = null)
        {
                // Left out, the action is CopyText, so callers that only know the copy-text row
                // need not pass it.
                action ??= ShortcutAction.CopyText;
                // Add is offered only when the desktop family is known, its entries could be read
                // and there is a command to put in an entry; any one missing leaves nothing to
                // write.
                var canAutomate = family != DesktopShortcutFamily.None && entries is not null && command is not null;

                // With no entries or an unknown family there is nothing to read back, so the
                // decision falls straight through to the grab's own reason.
                if (entries is not null && family != DesktopShortcutFamily.None)
                {
                        // Keyed on ours and on the copy's own program, not only on the
                        // keys matching, so the row speaks of an entry whose keys were
                        // never entered and offers to update it.
                        var ours = entries.FirstOrDefault(e => DesktopShortcuts.IsOurs(family, e, action));
                        // Once an entry is ours, it alone decides the row: another entry running
                        // the same program is never consulted.
                        if (ours is not null)
                        {
                                // The third argument is false here and true for other entries, so
                                // ours is judged more narrowly than the desktop's own shortcut.
                                var program = ShortcutPlatform.ActionProgram(ours.Command, action, false);
                                // A program that cannot be found makes the entry inactive even
                                // when its keys match the combo.
                                var resolves = program is not null && programResolves(program);
                                // Keys are compared after parsing, so an accelerator written
                                // differently but naming the same combo still counts.
                                if (resolves && ours.Bindings.Any(b => SameCombo(b, combo)))
                                {
                                        return new TextShortcutStatus(TextShortcutState.ActiveInDesktopShortcuts,
                                                        TextShortcutCopy.ActiveInDesktopShortcuts(combo.Display));
                                }

                                // A missing program is named before the keys, since updating the
                                // keys alone would not make it work; with keys present, only the
                                // first binding is quoted.
                                var message = !resolves
                                                ? "Not active. Your desktop's shortcut for this points at a copy "
                                                    + "of NorlaTo that isn't there any more."
                                                : ours.Bindings.Count == 0
                                                        ? TextShortcutCopy.OutOfDateNoKeys(combo.Display)
                                                        : TextShortcutCopy.OutOfDateOtherKeys(
                                                                DisplayBinding(ours.Bindings[0]), combo.Display);

                                // Update is offered only when there is a command to write into the
                                // entry; without one the row says what is wrong and offers
                                // nothing.
                                return new TextShortcutStatus(TextShortcutState.NotActive, message,
                                                command is null ? DesktopShortcutOffer.None : DesktopShortcutOffer.Update);
                        }

                        // An entry with no keys cannot fire, so it is passed over even when its
                        // program exists.
                        var other = entries.FirstOrDefault(entry => entry.Bindings.Count > 0 &&
                                        ShortcutPlatform.ActionProgram(entry.Command, action, true)
                                                is { } program &&
                                        programResolves(program));
                        if (other is not null)
                        {
                                // The row quotes the desktop's own first binding, not the chosen
                                // combo, because that binding is what actually triggers it.
                                return new TextShortcutStatus(TextShortcutState.ActiveInDesktopShortcuts,
                                                TextShortcutCopy.ActiveInDesktopShortcuts(
                                                                DisplayBinding(other.Bindings[0])));
                        }
                }

                // This offer goes both into the message and onto the status, so the words and the
                // button always agree.
                var offer = canAutomate ? DesktopShortcutOffer.Add : DesktopShortcutOffer.None;
                return new TextShortcutStatus(TextShortcutState.NotActive,
                                TextShortcutCopy.NotActive(reason, combo.Display, offer, command is not null), offer);
        }

        /// <summary>
        /// An accelerator that does not parse never matches, so an unreadable binding reads as
        /// other keys rather than as the combo.
        /// </summary>
        private static bool SameCombo(string accelerator, HotkeyCombo combo) =>
                        HotkeyCombo.TryParseAccelerator(accelerator, out var parsed) && parsed == combo;

        /// <summary>
        /// The keys to put in a message for a binding read back from the desktop.
        /// Re-expressed through <see cref="HotkeyCombo" /> when it parses;
        /// anything that does not parse is shown as the desktop wrote it.
        /// </summary>
        internal static string DisplayBinding(string accelerator) =>
                        HotkeyCombo.TryParseAccelerator(accelerator, out var combo) ? combo.Display : accelerator;
}

/// <summary>
/// The words the row shows.
/// </summary>
internal static class TextShortcutCopy
{
        public const string Starting = "Setting up the shortcut…";
        public const string WaitingForDesktop = "Waiting for your desktop to approve the shortcut. Look for its dialog.";
        public const string AddButton = "Add to my desktop's shortcuts";
        public const string UpdateButton = "Update my desktop's shortcut";
        public const string ApplyHint = "Press Enter to use these keys.";
        // Shown when the desktop's shortcut points at a copy of the program
        // that no longer exists.
        public const string OutOfDateProgramGone = "Not active. Your desktop's shortcut for this points at a "
                + "copy of NorlaTo that isn't there any more.";

        // Once per action, so the verb on the row is the one the shortcut does.
        public static string Active(string combo, string phrase = "copy text") =>
                $"Active. Press {combo} anywhere to {phrase}.";

        /// <summary>
        /// The shortcut runs through the desktop's own settings. Names the
        /// trigger when one is known.
        /// </summary>
        public static string ActiveThroughDesktop(string trigger)
        {
                // A null, empty or blank trigger all give the wording without a key name.
                return string.IsNullOrWhiteSpace(trigger)
                                ? "Active through your desktop's shortcut settings. "
                                + "To change the keys, use those settings."
                                : "Active. Your desktop runs it on " + trigger + ". "
                                + "To change the keys, use your desktop's shortcut settings.";
        }

        /// <summary>
        /// An entry in the desktop's keyboard shortcuts runs it, on the given keys.
        /// </summary>
        public static string ActiveInDesktopShortcuts(string binding) =>
                        "Active through your desktop's keyboard shortcuts, on " + binding + ".";

        // When the keys were already taken, the confirmation warns instead of
        // telling the user to press them.
        public static string Added(string combo, bool comboWasTaken,
                        string phrase = "copy text")
        {
                if (!comboWasTaken)
                        return $"Added to your desktop's keyboard shortcuts. Press {combo} anywhere to {phrase}.";
                return "Added to your desktop's keyboard shortcuts. If " + combo +
                                " still doesn't start it, something else has those keys: " +
                                "choose different ones.";
        }

        // The desktop's shortcut for this exists but has no keys.
        public static string OutOfDateNoKeys(string combo)
        {
                return "Not active. Your desktop's shortcut for this has no keys. "
                                + "Update it to use " + combo + ".";
        }

        /// <summary>
        /// The desktop's shortcut for this still uses other keys than the
        /// chosen ones.
        /// </summary>
        public static string OutOfDateOtherKeys(string desktopKeys, string combo) =>
                        $"Not active on {combo}. Your desktop's shortcut for this still uses {desktopKeys}.";

        /// <summary>
        /// Why the typed keys were turned down.
        /// </summary>
        public static string ForProblem(ComboProblem problem, string typed, HotkeyCombo? partial)
        {
                // NeedsModifier without a partial combo has nothing to name, so it falls to the
                // generic wording.
                string message = problem switch
                {
                        ComboProblem.Empty => "Not active. Type a shortcut like Ctrl+Shift+2, then press Enter.",
                        ComboProblem.NeedsModifier when partial is not null =>
                                "Not active. " + partial.Display + " needs Ctrl, Alt or Super as well, " +
                                "so it can't get in the way of typing.",
                        _ => "Not active. “" + typed?.Trim() +
                             "” isn't a shortcut. Type one like Ctrl+Shift+2, then press Enter.",
                };
                return message;
        }

        public static string NotActive(NotActiveReason reason, string combo, DesktopShortcutOffer offer,
                        bool manualCommand)
        {
                string message = reason switch
                {
                        NotActiveReason.Taken =>
                                offer == DesktopShortcutOffer.Add
                                        ? "Not active. " + combo + " is already used by another app or by your "
                                          + "desktop. Choose different keys, or add it to your desktop's shortcuts."
                                          : "Not active. " + combo + " is already used by another app or by your "
                                          + "desktop. Choose different keys.",
                        NotActiveReason.KeyNotOnKeyboard =>
                                "Not active. This keyboard has no key for " + combo + ".",
                        NotActiveReason.GrabFailed =>
                                "Not active. Your desktop didn't accept " + combo + ".",
                        NotActiveReason.NoDisplay =>
                                "Not active. NorlaTo couldn't reach your desktop to set up the shortcut.",
                        NotActiveReason.DesktopHasNoSupport =>
                                "Not active. Your desktop doesn't let apps add their own shortcuts.",
                        NotActiveReason.Declined =>
                                "Not active. The shortcut was turned down in your desktop's dialog.",
                        NotActiveReason.DesktopFailed =>
                                "Not active. Your desktop didn't set up the shortcut.",
                        NotActiveReason.NoKeysAssigned =>
                                "Not active yet. Your desktop added the shortcut without keys. "
                                + "Choose them in your desktop's shortcut settings.",
                        NotActiveReason.ConnectionLost =>
                                "Not active. The connection to your desktop was lost. "
                                + "Quit and reopen NorlaTo to set it up again.",
                        NotActiveReason.DesktopShortcutWriteFailed =>
                                "Not active. Your desktop's keyboard shortcuts couldn't be changed.",
                        NotActiveReason.UsedByAnotherShortcut =>
                                "Not active. Another NorlaTo shortcut already uses " + combo +
                                ". Choose different keys.",
                        _ => "Not active. NorlaTo couldn't tell how to set up shortcuts on this desktop.",
                };

                // The manual-command hint is added only when no button is offered and a command is
                // shown; NoKeysAssigned and UsedByAnotherShortcut already say what to do instead.
                if (offer == DesktopShortcutOffer.None && manualCommand &&
                    reason != NotActiveReason.NoKeysAssigned &&
                    reason != NotActiveReason.UsedByAnotherShortcut)
                {
                        message += " To use it anyway, add a custom shortcut in your desktop's "
                                   + "keyboard settings that runs the command above.";
                }

                return message;
        }

        /// <summary>
        /// Every text this class produces, filled in with sample values.
        /// </summary>
        internal static IEnumerable<string> AllSamples()
        {
                yield return Starting;
                yield return WaitingForDesktop;
                yield return AddButton;
                yield return UpdateButton;
                yield return ApplyHint;
                yield return Active("Ctrl+Shift+2");

                // Each action contributes its own phrase, title and entry name, so every action's
                // wording appears here.
                foreach (ShortcutAction action in ShortcutAction.All)
                {
                        yield return Active(action.DefaultCombo, action.Phrase);
                        yield return Added(action.DefaultCombo, false, action.Phrase);
                        yield return action.Title;
                        yield return action.EntryName;
                }

                yield return ActiveThroughDesktop(null);
                yield return ActiveThroughDesktop("Ctrl+Shift+2");
                yield return ActiveInDesktopShortcuts("Ctrl+Shift+2");
                yield return Added("Ctrl+Shift+2", false);
                yield return Added("Ctrl+Shift+2", true);
                yield return OutOfDateProgramGone;
                yield return OutOfDateNoKeys("Ctrl+Shift+2");
                yield return OutOfDateOtherKeys("Ctrl+Shift+3", "Ctrl+Shift+2");

                // Every enum value is walked, so a newly added problem, reason or offer appears
                // here without touching this list.
                foreach (var problem in Enum.GetValues<ComboProblem>())
                {
                        yield return ForProblem(problem, "Ctrl+Shift+", null);
                        // The partial combo makes the NeedsModifier branch produce its
                        // combo-naming wording; the null call above produces the fallback.
                        yield return ForProblem(problem, "Shift+2", new HotkeyCombo(ShortcutModifiers.Shift, "2", 50u));
                }

                foreach (var reason in Enum.GetValues<NotActiveReason>())
                {
                        // Every reason with every offer and both manualCommand values covers each
                        // branch of NotActive, including the appended hint.
                        foreach (var offer in Enum.GetValues<DesktopShortcutOffer>())
                        {
                                yield return NotActive(reason, "Ctrl+Shift+2", offer, true);
                                yield return NotActive(reason, "Ctrl+Shift+2", offer, false);
                        }
                }
        }
}
