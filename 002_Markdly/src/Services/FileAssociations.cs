using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Markdly.Services
{
    /// <summary>
    /// One registry write: a string value under a subkey.
    /// </summary>
    public sealed record RegistryValueWrite(string Key, string Name, string Value);

    /// <summary>
    /// Registers Markdly as a Markdown handler for the current user: a ProgId and an
    /// Applications entry under HKCU\Software\Classes, a Capabilities key listed under
    /// RegisteredApplications, and an OpenWithProgids enrollment for each extension.
    /// No extension's default assignment is changed.
    ///
    /// The ownership rule is the whole of it: write under ours, change nothing else,
    /// and erase exactly what a write changed.
    /// </summary>
    public static class FileAssociations
    {
        /// <summary>
        /// The ProgId names the ProgId key, is the value name enrolled under each extension's
        /// OpenWithProgids, and is the target in the Capabilities FileAssociations, so renaming it
        /// leaves earlier enrollments behind that Remove no longer finds.
        /// </summary>
        public const string ProgId = "Markdly.Document";

        /// <summary>
        /// The extensions Markdly integrates with, most canonical first. Gaining an
        /// extension means adding it here; nothing else has to change.
        /// </summary>
        public static IReadOnlyList<string> Extensions { get; } = [".md", ".markdown", ".mdown", ".mkd", ".mkdn"];

        /// <summary>
        /// Names the Applications entry, so it must match the executable's file name.
        /// </summary>
        public const string ExeName = "Markdly.exe";

        /// <summary>
        /// Names the app key and the RegisteredApplications value, and is shown as the application
        /// name.
        /// </summary>
        public const string DisplayName = "Markdly";

        /// <summary>The file type the ProgId describes, as its Explorer entry reads it.</summary>
        public const string DocumentTypeName = "Markdown Document";

        /// <summary>
        /// Capabilities.ApplicationDescription, which Default Programs shows under the
        /// name.
        /// </summary>
        public const string ApplicationDescription = "Write and read Markdown documents.";

        /// <summary>
        /// Every key here is relative to the hive the store is anchored at; nothing carries a hive
        /// prefix.
        /// </summary>
        public const string ClassesKey = @"Software\Classes";
        public const string ProgIdKey = ClassesKey + @"\" + ProgId;
        public const string ApplicationKey = @"Software\Classes\Applications\" + ExeName;

        /// <summary>
        /// CapabilitiesKey sits under AppKey, which is why Remove can only find AppKey empty after
        /// the Capabilities tree is gone.
        /// </summary>
        public const string AppKey = @"Software\Lanvabex\" + DisplayName;
        public const string CapabilitiesKey = AppKey + @"\Capabilities";
        /// <summary>
        /// A key other applications also list themselves under, so only our value under it is ever
        /// touched.
        /// </summary>
        public const string RegisteredApplicationsKey = @"Software\RegisteredApplications";
        public const string RegisteredAppName = DisplayName;

        /// <summary>
        /// The OpenWithProgids key of an extension: the ProgIds listed there are offered
        /// among that file type's openers.
        /// </summary>
        public static string OpenWithProgIdsKey(string extension) => ClassesKey + @"\" + extension + @"\OpenWithProgids";

        /// <summary>
        /// The open command. The executable path and the file argument are both quoted,
        /// so paths with spaces pass whole.
        /// </summary>
        public static string OpenCommand(string exePath) => $"\"{exePath}\" \"%1\"";

        /// <summary>
        /// Icon index 0 is the first icon resource in the executable.
        /// </summary>
        public static string IconReference(string exePath) => $"\"{exePath}\",0";

        /// <summary>
        /// Every value Apply writes. One place decides what the handler claims, and
        /// Remove erases the same keys and values, so an entry cannot be written but
        /// not erased.
        ///
        /// Per extension the plan enrolls the ProgId under OpenWithProgids (the value
        /// name is the ProgId, the value is empty), lists the extension under the
        /// Applications entry's SupportedTypes, and maps it to the ProgId in the
        /// Capabilities FileAssociations. None of these reassigns an extension.
        /// </summary>
        public static IReadOnlyList<RegistryValueWrite> Plan(string exePath)
        {
            // The path is embedded in every command and icon value, so a blank one would register
            // commands that point nowhere.
            ArgumentException.ThrowIfNullOrWhiteSpace(exePath);
            var openCommand = OpenCommand(exePath);
            var icon = IconReference(exePath);

            // An empty value name addresses the key's default value, as WindowsRegistryStore reads
            // and writes it.
            var plan = new List<RegistryValueWrite>
            {
                new(ProgIdKey, "", DocumentTypeName),
                new(ProgIdKey + @"\DefaultIcon", "", icon),
                new(ProgIdKey + @"\shell\open\command", "", openCommand),
                new(ApplicationKey, "FriendlyAppName", DisplayName),
                new(ApplicationKey + @"\DefaultIcon", "", icon),
                new(ApplicationKey + @"\shell\open\command", "", openCommand),
                new(CapabilitiesKey, "ApplicationName", DisplayName),
                new(CapabilitiesKey, "ApplicationDescription", ApplicationDescription),
                new(CapabilitiesKey, "ApplicationIcon", icon),
                new(RegisteredApplicationsKey, RegisteredAppName, CapabilitiesKey),
            };
            // Ten fixed writes plus three per extension: with five extensions the plan holds 25
            // entries.
            foreach (var extension in Extensions)
            {
                // The enrollment is the value name; its data stays empty.
                plan.Add(new(OpenWithProgIdsKey(extension), ProgId, ""));
                plan.Add(new(ApplicationKey + @"\SupportedTypes", extension, ""));
                plan.Add(new(CapabilitiesKey + @"\FileAssociations", extension, ProgId));
            }
            return plan;
        }

        /// <summary>
        /// Every key Markdly owns outright; Remove deletes these trees in full.
        /// </summary>
        public static IReadOnlyList<string> OwnedKeys { get; } =
        [
            ProgIdKey,
            ApplicationKey,
            CapabilitiesKey,
        ];

        /// <summary>
        /// The values Markdly writes on keys other applications also use. Remove deletes
        /// each of them by name and leaves the keys themselves alone.
        /// </summary>
        public static IReadOnlyList<(string Key, string Name)> SharedValues { get; } =
            [
                .. Extensions.Select(extension => (OpenWithProgIdsKey(extension), ProgId)),
                (RegisteredApplicationsKey, RegisteredAppName),
            ];

        /// <summary>
        /// Brings this user's registrations in line with Plan: every value whose stored
        /// text differs from the planned text is written, and nothing else.
        /// </summary>
        /// <returns>True when anything was written.</returns>
        public static bool Apply(IRegistryStore store, string exePath)
        {
            // Plan runs first, so a blank path throws before anything is read or written.
            ArgumentNullException.ThrowIfNull(store);
            var wrote = false;
            foreach (var write in Plan(exePath))
            {
                // An absent value reads as null and never equals the planned text, even an empty
                // one, so missing empty-valued entries are written too. The comparison is ordinal,
                // so a path that differs only in case is rewritten.
                if (!string.Equals(store.ReadString(write.Key, write.Name), write.Value, StringComparison.Ordinal))
                {
                    store.WriteString(write.Key, write.Name, write.Value);
                    wrote = true;
                }
            }
            // False means every value was already current, which lets the caller skip notifying
            // the shell.
            return wrote;
        }

        /// <summary>
        /// Erases Markdly's registrations and nothing else: the owned trees go, the
        /// values under shared keys are removed by name, and the app key is deleted
        /// once nothing is left under it.
        /// </summary>
        /// <returns>True when anything was removed.</returns>
        public static bool Remove(IRegistryStore store)
        {
            ArgumentNullException.ThrowIfNull(store);
            var removed = false;
            // Owned trees go first: CapabilitiesKey lies under AppKey, and AppKey has to be empty
            // by the time of the check below.
            foreach (var key in OwnedKeys)
            {
                if (store.KeyExists(key))
                {
                    store.DeleteKeyTree(key);
                    removed = true;
                }
            }
            // Values are deleted by name only, because these keys also hold other applications'
            // entries.
            foreach (var (key, name) in SharedValues)
            {
                if (store.ValueExists(key, name))
                {
                    store.DeleteValue(key, name);
                    removed = true;
                }
            }
            // AppKey may hold data that is not ours, so it is deleted only when nothing at all is
            // left under it. Its deletion does not set removed, because only our own registrations
            // count.
            if (store.KeyExists(AppKey) && store.IsKeyEmpty(AppKey))
            {
                store.DeleteKeyTree(AppKey);
            }
            return removed;
        }

        /// <summary>
        /// Writes the registrations into this user's hive and, when anything changed,
        /// tells the shell. Never throws; a failure is returned for the caller to report.
        /// </summary>
        /// <param name="exePath">Full path of the installed executable to register; a null or blank value is a no-op returning null.</param>
        /// <returns>The failure to report; null when registration was written, already current, or unavailable.</returns>
        public static Exception? RegisterForCurrentUser(string exePath)
        {
            // Off Windows, and with no path, there is nothing to register; both return null, the
            // same as success.
            if (string.IsNullOrWhiteSpace(exePath) || !OperatingSystem.IsWindows())
            {
                return null;
            }
            try
            {
                // The shell is notified only when Apply actually wrote something, so a launch with
                // registration already current causes no notification.
                if (Apply(new WindowsRegistryStore(Registry.CurrentUser), exePath))
                {
                    NotifyAssociationsChanged();
                }
                return null;
            }
            catch (Exception ex)
            {
                // Any failure, partial writes included, is returned rather than thrown. Calling
                // again later only rewrites whatever still differs.
                return ex;
            }
        }

        /// <summary>
        /// Erases the registrations from this user's hive and, when anything was
        /// removed, tells the shell. Never throws; see the counterpart.
        /// </summary>
        /// <returns>The failure to report; null otherwise.</returns>
        public static Exception? UnregisterForCurrentUser()
        {
            // Off Windows there is nothing to erase, so this returns null.
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            try
            {
                if (Remove(new WindowsRegistryStore(Registry.CurrentUser)))
                {
                    NotifyAssociationsChanged();
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        // SHCNE_ASSOCCHANGED says file associations changed; it is sent with SHCNF_IDLIST.
        private const int ShcneAssocChanged = 0x08000000;
        /// <summary>
        /// Zero is SHCNF_IDLIST; with this event both item pointers are passed as zero.
        /// </summary>
        private const uint ShcnfIdList = 0;

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, nint dwItem1, nint dwItem2);

        /// <summary>
        /// Tells the shell that associations changed, so Explorer picks up the new
        /// registrations without a restart.
        /// </summary>
        public static void NotifyAssociationsChanged()
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            // Registry changes are already committed at this point, so the exception is swallowed
            // rather than reported as a failed registration.
            try { SHChangeNotify(ShcneAssocChanged, ShcnfIdList, 0, 0); }
            catch { /* a notification failure must not undo the registration */ }
        }
    }

    /// <summary>
    /// <see cref="IRegistryStore"/> over Microsoft.Win32.Registry, anchored at one
    /// caller-chosen hive -- the user's own.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class WindowsRegistryStore : IRegistryStore
    {
        /// <summary>
        /// Every path given to this store is resolved under this key.
        /// </summary>
        private readonly RegistryKey _root;

        /// <summary>
        /// Builds a store over a user's registry hive.
        /// </summary>
        /// <param name="root">The hive every subkey path is resolved against; must not be null.</param>
        /// <exception cref="ArgumentNullException"><paramref name="root"/> is null.</exception>
        public WindowsRegistryStore(RegistryKey root)
        {
            _root = root ?? throw new ArgumentNullException(nameof(root));
        }

        /// <summary>Reads a string value, or null when the key or the value is absent.</summary>
        /// <param name="key">Subkey path under the hive.</param>
        /// <param name="name">Value name; empty reads the key's default value.</param>
        public string? ReadString(string key, string name)
        {
            using var subkey = _root.OpenSubKey(key);
            // A value stored as a non-string kind also reads as null, so Apply rewrites it as a
            // string.
            return subkey?.GetValue(name) as string;
        }

        /// <summary>Writes a string value, creating the subkey when it does not exist yet.</summary>
        /// <param name="key">Subkey path under the hive.</param>
        /// <param name="name">Value name; empty writes the key's default value.</param>
        /// <param name="value">Text to store.</param>
        public void WriteString(string key, string name, string value)
        {
            // CreateSubKey opens the key when it exists and creates each missing level of the path
            // otherwise.
            using var subkey = _root.CreateSubKey(key, writable: true);
            subkey.SetValue(name, value, RegistryValueKind.String);
        }

        /// <summary>Reports whether the subkey exists under the hive.</summary>
        /// <param name="key">Subkey path under the hive.</param>
        public bool KeyExists(string key)
        {
            using var subkey = _root.OpenSubKey(key);
            return subkey is not null;
        }

        /// <summary>Reports whether the subkey is absent or carries no values and no subkeys.</summary>
        /// <param name="key">Subkey path under the hive.</param>
        public bool IsKeyEmpty(string key)
        {
            using var subkey = _root.OpenSubKey(key);
            // A missing key counts as empty, so the caller must check that it exists before
            // deleting.
            return subkey is null || (subkey.ValueCount == 0 && subkey.SubKeyCount == 0);
        }

        /// <summary>Reports whether the value exists on the subkey; names compare ordinal-insensitive, as the registry compares them.</summary>
        /// <param name="key">Subkey path under the hive.</param>
        /// <param name="name">Value name.</param>
        public bool ValueExists(string key, string name)
        {
            using var subkey = _root.OpenSubKey(key);
            // Case-insensitive to match the registry's own comparison of value names, so a value
            // spelled in different case is still found and deleted.
            return subkey?.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase) == true;
        }

        /// <summary>Deletes the subkey and every value and subkey beneath it; a key that does not exist is left alone.</summary>
        /// <param name="key">Subkey path under the hive.</param>
        public void DeleteKeyTree(string key) => _root.DeleteSubKeyTree(key, throwOnMissingSubKey: false);

        /// <summary>Deletes one value; a subkey or value that does not exist is left alone.</summary>
        /// <param name="key">Subkey path under the hive.</param>
        /// <param name="name">Value name.</param>
        public void DeleteValue(string key, string name)
        {
            using var subkey = _root.OpenSubKey(key, writable: true);
            subkey?.DeleteValue(name, throwOnMissingValue: false);
        }
    }
}
