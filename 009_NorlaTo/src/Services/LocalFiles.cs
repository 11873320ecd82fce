using System.Diagnostics;
using System.Runtime.InteropServices;
using NorlaTo.Utilities;

namespace NorlaTo.Services;

/// <summary>
/// The local half of the library's file maintenance: moving a saved image to the user's Trash and
/// opening its folder.
///
/// Deletion goes through GIO's real Trash, so the image lands where the rest of the desktop puts
/// trashed files. GIO is reached with <c>DllImport("libgio-2.0.so.0")</c>.
/// </summary>
public static class LocalFiles
{
    /// <summary>
    /// Error is null only on success; every failure carries a message suitable to show the user.
    /// </summary>
    public readonly record struct TrashResult(bool Ok, string? Error);

    [DllImport("libgio-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint g_file_new_for_path([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    // gboolean g_file_trash(GFile *file, GCancellable *cancellable, GError **error)
    [DllImport("libgio-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern int g_file_trash(nint file, nint cancellable, out nint error);

    [DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_object_unref(nint obj);

    // GError is { GQuark domain; int code; char *message; }, so on 64-bit the message pointer
    // sits at offset 8; it is read before the error is freed.
    [DllImport("libglib-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_error_free(nint error);

    /// <summary>
    /// Moves the file at <paramref name="path"/> to the user's Trash through GIO. A missing file
    /// and a missing GIO library both come back as a failed result rather than an exception.
    /// </summary>
    public static TrashResult MoveToTrash(string path)
    {
        // Checking first gives a clearer message for a vanished file than GIO's error would,
        // though the file can still vanish before the trash call.
        if (!File.Exists(path))
        {
            return new TrashResult(Ok: false, "The file isn't there any more.");
        }

        var file = nint.Zero;
        var error = nint.Zero;
        try
        {
            file = g_file_new_for_path(path);
            if (file == nint.Zero)
            {
                return new TrashResult(Ok: false, "Couldn't open the file.");
            }

            // A gboolean is non-zero for TRUE, so any non-zero value counts as success and error
            // is left unset.
            if (g_file_trash(file, nint.Zero, out error) != 0)
            {
                return new TrashResult(Ok: true, null);
            }

            // The error may still be null on failure, which falls back to the generic message
            // below.
            var detail = error != nint.Zero ? ReadErrorMessage(error) : null;
            Log.Warn("Move to Trash refused by GIO.", "library");
            return new TrashResult(
                Ok: false,
                string.IsNullOrWhiteSpace(detail) ? "The Trash isn't available for this folder." : detail);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Warn($"Move to Trash unavailable: {ex.GetType().Name}", "library");
            return new TrashResult(Ok: false, "The Trash isn't available on this computer.");
        }
        finally
        {
            // The GError and the GFile belong to GLib, so they are released through it.
            if (error != nint.Zero)
            {
                // Freeing is wrapped so a failure here cannot replace the result already being
                // returned.
                try
                {
                    g_error_free(error);
                }
                catch
                {
                }
            }

            if (file != nint.Zero)
            {
                try
                {
                    g_object_unref(file);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Opens the folder holding <paramref name="path"/>, selecting the file where the file manager
    /// can. Asks through the FreeDesktop.org file-manager D-Bus interface first; where that call
    /// fails or does not finish in time, the directory opens with the default application instead.
    /// </summary>
    public static void ShowInFolder(string path)
    {
        // A path with no directory part falls back to the path itself for the fallback open.
        var folder = Path.GetDirectoryName(path) ?? path;
        // The reveal runs off the calling thread because it can wait up to three seconds for
        // dbus-send.
        Task.Run(() =>
        {
            try
            {
                // Commas are escaped because dbus-send's array syntax separates elements with
                // commas, so a comma in the path would split the URI into two items.
                var uri = new Uri(Path.GetFullPath(path)).AbsoluteUri.Replace(",", "%2C");
                var startInfo = new ProcessStartInfo("dbus-send")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                // Arguments go through ArgumentList so a path with spaces or quotes reaches
                // dbus-send as one argument without shell quoting.
                foreach (var argument in new[]
                {
                    "--session", "--print-reply", "--dest=org.freedesktop.FileManager1",
                    "--type=method_call", "/org/freedesktop/FileManager1",
                    "org.freedesktop.FileManager1.ShowItems", $"array:string:{uri}", "string:",
                })
                {
                    startInfo.ArgumentList.Add(argument);
                }

                using var process = Process.Start(startInfo);
                // A timeout, a non-zero exit or a failed start all fall through to opening the
                // folder with the default application.
                if (process is not null && process.WaitForExit(3000) && process.ExitCode == 0)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Info($"File manager reveal unavailable: {ex.GetType().Name}", "library");
            }

            FileService.OpenInDefaultApp(folder);
        });
    }

    private static string? ReadErrorMessage(nint gerror)
    {
        // Offset 8 assumes a 64-bit process: a 4-byte quark and a 4-byte int precede the message
        // pointer.
        var message = Marshal.ReadIntPtr(gerror, 8);
        return message != nint.Zero ? Marshal.PtrToStringUTF8(message) : null;
    }
}
