/*
 * Shows a path in the desktop file manager. It first asks the freedesktop FileManager1 service
 * over D-Bus to select the item, and otherwise opens the item's folder with xdg-open. Success only
 * means a helper process was launched, since neither call waits for it to finish.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Diskaroo.Services.Scanning;

public static class LinuxFileManager
{
    public static bool Reveal(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string uri = new Uri(path).AbsoluteUri;
        // ShowItems takes an array of URIs and a startup id, and the startup id is sent here as an
        // empty string.
        if (TryStart("dbus-send",
            ["--session",
             "--dest=org.freedesktop.FileManager1",
             "--type=method_call",
             "/org/freedesktop/FileManager1",
             "org.freedesktop.FileManager1.ShowItems",
             "array:string:" + uri,
             "string:"])) return true;
        string dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path;
        return OpenDirectory(dir);
    }

    public static bool OpenDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path;
        return TryStart("xdg-open", [dir]);
    }

    private static bool TryStart(string fileName, string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo { FileName = fileName, UseShellExecute = false };
            foreach (string arg in args) psi.ArgumentList.Add(arg);
            return Process.Start(psi) is not null;
        }
        catch { return false; }
    }
}
