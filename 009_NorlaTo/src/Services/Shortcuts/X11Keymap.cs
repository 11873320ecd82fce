using System.Collections.Generic;
using System.Linq;

namespace NorlaTo.Services.Shortcuts;

/// <summary>
/// Keysym reverse-lookup and numlock-modifier discovery for the X11 grabber.
///
/// These take plain values and return values, so the grabber supplies them
/// from a connection and tests can supply them without a display server.
/// </summary>
internal static class X11Keymap
{
        /// <summary>The keysym for Num_Lock (XK_Num_Lock).</summary>
        internal const uint NumLockKeysym = 0xFF7F;

        /// <summary>
        /// Returned when no modifier carries numlock: there is no numlock
        /// modifier to account for.
        /// </summary>
        private const uint NumLockAbsent = 0;

        /// <summary>
        /// The X11 keycode under which <paramref name="keysym" /> is reachable,
        /// or 0, which no key has.
        ///
        /// Looked up from the keyboard's own mapping rather than a fixed
        /// number, so the key is found wherever it lives on that keyboard.
        /// </summary>
        /// <param name="keysyms">
        /// The keyboard mapping, flattened: the keysyms of the key at
        /// <paramref name="minKeycode" /> first, each key's row being
        /// <paramref name="keysymsPerKeycode" /> wide.
        /// </param>
        /// <param name="minKeycode">The first keycode the mapping covers; what an index into the rows is counted from.</param>
        /// <param name="keysymsPerKeycode">The width of one key's row, as the server reports it.</param>
        public static byte KeycodeFor(uint keysym, IReadOnlyList<uint> keysyms,
                        int keysymsPerKeycode, byte minKeycode)
        {
                // A zero or negative row width would divide by zero or never end, so it means
                // nothing is found.
                if (keysymsPerKeycode <= 0)
                        return 0;

                // Integer division drops a trailing partial row, so a mapping whose length is not
                // a multiple of the width never indexes past its end.
                var keycodes = keysyms.Count / keysymsPerKeycode;

                // Column by column, so a key that has the keysym in an earlier
                // column wins over one that has it only in a later column.
                for (var column = 0; column < keysymsPerKeycode; column++)
                {
                        for (var index = 0; index < keycodes; index++)
                        {
                                if (keysyms[index * keysymsPerKeycode + column] != keysym)
                                        continue;

                                var keycode = minKeycode + index;
                                // A keycode outside 1..255 is no valid byte keycode, so the search
                                // stops there with 0 rather than trying later columns.
                                return keycode is <= 0 or > 255 ? (byte)0 : (byte)keycode;
                        }
                }

                return 0;
        }

        /// <summary>
        /// Every keycode under which <paramref name="keysym" /> is reachable,
        /// in any column: one pass, in keycode order.
        /// <para>
        /// Unlike <see cref="KeycodeFor" />, which stops at the first match,
        /// this finds every key carrying the keysym, as looking up the numlock
        /// modifier needs.
        /// </para>
        /// </summary>
        public static List<byte> KeycodesFor(uint keysym, IReadOnlyList<uint> keysyms,
                        int keysymsPerKeycode, byte minKeycode)
        {
                var keycodes = new List<byte>();
                // Same guard as KeycodeFor: a non-positive width yields an empty list rather than
                // a division by zero.
                if (keysymsPerKeycode <= 0)
                        return keycodes;

                var count = keysyms.Count / keysymsPerKeycode;
                for (var index = 0; index < count; index++)
                {
                        for (var column = 0; column < keysymsPerKeycode; column++)
                        {
                                if (keysyms[index * keysymsPerKeycode + column] != keysym)
                                        continue;

                                var keycode = minKeycode + index;
                                // An out-of-range keycode is skipped and the loop moves on to the
                                // next key, unlike KeycodeFor, which gives up.
                                if (keycode <= 0 || keycode > 255)
                                        break;

                                keycodes.Add((byte)keycode);
                                // One entry per key even when the keysym sits in several of its
                                // columns, so no keycode is listed twice.
                                break;
                        }
                }

                return keycodes;
        }

        /// <summary>
        /// The modifier mask that numlock sets.
        ///
        /// Read from the modifier mapping rather than hardcoded: the first of
        /// the eight modifier rows that holds one of the numlock keys names the bit.
        /// </summary>
        /// <param name="modifierMap">
        /// The modifier mapping: eight rows of
        /// <paramref name="keycodesPerModifier" /> each, padded with 0.
        /// </param>
        /// <param name="keycodesPerModifier">The row width the server reports.</param>
        /// <param name="numLockKeycodes">
        /// The keycodes the server maps numlock's keysym to.
        /// </param>
        public static uint NumLockMask(IReadOnlyList<byte> modifierMap, int keycodesPerModifier,
                        IReadOnlyCollection<byte> numLockKeycodes)
        {
                // No width or no numlock keys means no row can match; 0 tells LockVariants to add
                // no numlock variants.
                if (keycodesPerModifier <= 0 || numLockKeycodes.Count == 0)
                        return NumLockAbsent;

                for (var mask = 0; mask < 8; mask++)
                {
                        for (var index = 0; index < keycodesPerModifier; index++)
                        {
                                var slot = mask * keycodesPerModifier + index;
                                // A map shorter than eight full rows ends the search as absent
                                // rather than reading past it.
                                if (slot >= modifierMap.Count)
                                        return NumLockAbsent;

                                // Zero is the row padding, not a key, so it never matches.
                                var keycode = modifierMap[slot];
                                if (keycode != 0 && numLockKeycodes.Contains(keycode))
                                        return 1u << mask;
                        }
                }

                return NumLockAbsent;
        }

        /// <summary>
        /// The modifier states a grab for <paramref name="baseMask" /> has to
        /// hold: the base mask itself and with Caps Lock (mask 2), and, when
        /// the server reports a numlock mask that is neither in the base mask
        /// nor Caps Lock, the same two with numlock added. Duplicates are
        /// dropped.
        /// </summary>
        public static List<uint> LockVariants(uint baseMask, uint numLockMask)
        {
                var extras = new List<uint> { 0u, 2u };
                // Numlock already in the base mask or equal to Caps Lock adds nothing new, so only
                // 0 and Caps Lock are kept.
                if (numLockMask != 0 && (numLockMask & (baseMask | 2u)) == 0)
                {
                        extras.Add(numLockMask);
                        extras.Add(numLockMask | 2u);
                }

                var variants = new List<uint>();
                foreach (var extra in extras)
                {
                        // With base mask 4 and numlock mask 16, the variants are 4, 6, 20 and 22.
                        var variant = baseMask | extra;
                        // A base mask that already holds Caps Lock makes base|0 and base|2 equal;
                        // that duplicate is kept once.
                        if (!variants.Contains(variant))
                                variants.Add(variant);
                }

                return variants;
        }
}
