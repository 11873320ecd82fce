using System.Diagnostics;
using SayCopyPaste.Services;

namespace SayCopyPaste.Platform.Linux;

/// <summary>
/// Keeps the See Trial Offers dock action on the installed launcher entries: the
/// script install's saycopypaste.desktop and the .deb's dev.lanvabex.saycopypaste.desktop.
/// </summary>
internal static partial class LauncherActions
{
	/// <summary>
	/// Gives each known launcher entry in the user's applications directory the
	/// See Trial Offers action, copying and amending the system .deb entry where that
	/// lacks it. Writes only when something actually changes.
	/// </summary>
	public static Task EnsureDockActionAsync() => Task.Run(() =>
	{
		try
		{
			var appsDir = UserApplicationsDir();
			if (EnsureDockAction(appsDir, SystemApplicationsDirs()))
			{
				DiagnosticLogBuffer.Shared.Add(
					"info",
					"launcher",
					"Launcher entry now carries the See Trial Offers action.");
				RefreshDesktopDatabase(appsDir);
			}
		}
		catch (Exception ex) // best-effort: a missing action never blocks the app
		{
			DiagnosticLogBuffer.Shared.Add(
				"warn",
				"launcher",
				"Could not add the See Trial Offers action to the launcher entry",
				ex);
		}
	});

	/// <summary>Returns whether the user's applications directory changed.</summary>
	internal static bool EnsureDockAction(string userApplicationsDir, IEnumerable<string> systemApplicationsDirs)
	{
		var changed = false;

		// The script install's own entry is amended in place.
		changed |= AmendInPlace(Path.Combine(userApplicationsDir, ScriptDesktopFileName));

		var debCopy = Path.Combine(userApplicationsDir, DebDesktopFileName);
		var debAmended = ReadOrNull(debCopy);
		// A user-owned copy has no managed marker, so it is amended but never replaced or deleted.
		if (debAmended != null && !IsManaged(debAmended))
		{
			// An entry this app did not write is amended in place and otherwise left alone.
			changed |= AmendInPlace(debCopy);
			return changed;
		}

		// The first directory in list order with a readable deb entry wins, matching how a
		// higher-priority data dir hides later ones.
		var preserved = systemApplicationsDirs
			.Select(dir => ReadOrNull(Path.Combine(dir, DebDesktopFileName)))
			.FirstOrDefault(text => text != null);

		// The managed marker is what later lets this method recognise and delete its own copy.
		if (preserved != null && !HasSeeOffersAction(preserved))
		{
			// The system entry lacks the action: shadow it with an amended, managed copy.
			changed |= WriteIfDifferent(debCopy, WithSeeOffersAction(preserved, managed: true));
			return changed;
		}

		// A managed copy is no longer needed once nothing below lacks the action.
		if (debAmended != null)
		{
			// Reached only when the local copy is managed and the system entry already has the
			// action or is gone, so removing the shadow exposes a working entry.
			File.Delete(debCopy);
			changed = true;
		}

		return changed;
	}

	/// <summary>
	/// Whether an entry already carries a See Trial Offers dock action. Both the
	/// main entry's Actions= list and the action group must exist for it to render.
	/// </summary>
	internal static bool HasSeeOffersAction(string entry)
	{
		var lines = SplitLines(entry);
		var main = lines.FindIndex(l => string.Equals(l.Trim(), MainGroupHeader, StringComparison.Ordinal));
		if (main < 0)
			return false;

		var end = GroupEnd(lines, main);
		var actions = FindKey(lines, main, end, "Actions");
		// The Actions list must name see-offers; a group header alone does not make the action
		// show.
		if (actions < 0 || !ActionIds(ValueOf(lines[actions])).Contains(SeeOffersActionName))
			return false;

		return lines.Any(l => string.Equals(l.Trim(), ActionGroupHeader, StringComparison.Ordinal));
	}

	/// <summary>
	/// Returns the entry text with the See Trial Offers action added. Pure and
	/// idempotent: an entry that already carries the action comes back unchanged.
	/// </summary>
	internal static string WithSeeOffersAction(string entry, bool managed = false)
	{
		var lines = SplitLines(entry);
		// Any existing action group is dropped and rebuilt, so repeated calls never duplicate it
		// and a stale Exec is replaced.
		RemoveGroup(lines, ActionGroupHeader);

		var main = lines.FindIndex(l => string.Equals(l.Trim(), MainGroupHeader, StringComparison.Ordinal));
		if (main < 0)
			return entry;

		var mainEnd = GroupEnd(lines, main);
		var execIndex = FindKey(lines, main, mainEnd, "Exec");
		// Without a main Exec there is nothing to derive the action command from, so the text
		// comes back unchanged.
		if (execIndex < 0)
			return entry;

		var baseExec = ActionExec(ValueOf(lines[execIndex]));
		var actionsIndex = FindKey(lines, main, mainEnd, "Actions");
		if (actionsIndex < 0)
		{
			lines.Insert(GroupInsertAt(lines, main, mainEnd), "Actions=see-offers;");
			// The insert sits inside the main group, so its end moves down by one for the
			// managed-key lookup below.
			mainEnd++;
		}
		else
		{
			var ids = ActionIds(ValueOf(lines[actionsIndex]));
			if (!ids.Contains(SeeOffersActionName))
				ids.Add(SeeOffersActionName);
			// The list is rewritten normalised, e.g. "Actions=new-window ; " becomes
			// "Actions=new-window;see-offers;".
			lines[actionsIndex] = "Actions=" + string.Join(";", ids) + ";";
		}

		if (managed && FindKey(lines, main, mainEnd, ManagedKey) < 0)
			lines.Insert(GroupInsertAt(lines, main, mainEnd), $"{ManagedKey}=true");

		// Trim trailing blanks (possibly left behind by the group removal above) so the
		// group appends directly after the last real key.
		while (lines.Count > 0 && lines[^1].Trim().Length == 0)
			lines.RemoveAt(lines.Count - 1);

		// The action group always goes last, after one blank line, and the result ends in a single
		// newline.
		lines.Add(string.Empty);
		lines.Add(ActionGroupHeader);
		lines.Add("Name=" + SeeOffersActionLabel);
		lines.Add("Exec=" + baseExec);

		return string.Join("\n", lines) + "\n";
	}

	internal static bool IsManaged(string entry)
		=> SplitLines(entry).Any(l => l.Trim() == $"{ManagedKey}=true");

	private static string ActionExec(string exec)
	{
		var tokens = exec.Split(' ', StringSplitOptions.RemoveEmptyEntries)
			.Where(token => token.Length != 2 || token[0] != '%' || !char.IsLetter(token[1]));
		return string.Join(" ", tokens) + $" {SeeOffersArgument}";
	}

	private static List<string> ActionIds(string value)
		=> value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

	private static List<string> SplitLines(string text)
	{
		// CRLF is folded to LF and one trailing empty element from the final newline is removed,
		// so a rewrite does not grow blank lines.
		var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
		if (lines.Count > 0 && lines[^1].Length == 0)
			lines.RemoveAt(lines.Count - 1);
		return lines;
	}

	/// <summary>Exclusive end of the group starting at <paramref name="header"/>.</summary>
	private static int GroupEnd(List<string> lines, int header)
	{
		for (var i = header + 1; i < lines.Count; i++)
		{
			// Any line starting with "[" after trimming ends the group, so a key never matches in
			// a later group.
			if (lines[i].TrimStart().StartsWith("[", StringComparison.Ordinal))
				return i;
		}
		return lines.Count;
	}

	/// <summary>Insertion point that keeps trailing blank lines after the group.</summary>
	private static int GroupInsertAt(List<string> lines, int header, int end)
	{
		var at = end;
		while (at > header + 1 && lines[at - 1].Trim().Length == 0)
			at--;
		return at;
	}

	private static int FindKey(List<string> lines, int header, int end, string key)
	{
		for (var i = header + 1; i < end; i++)
		{
			var trimmed = lines[i].Trim();
			if (trimmed.Length == 0 || trimmed[0] == '#')
				continue;
			var eq = trimmed.IndexOf('=');
			// Only a key before the first "=" matches, and in exact case; localised keys like
			// Name[de] do not match Name.
			if (eq > 0 && string.Equals(trimmed[..eq].Trim(), key, StringComparison.Ordinal))
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Everything after the first "=" is the value, so values that contain "=" stay whole.
	/// </summary>
	private static string ValueOf(string line) => line[(line.IndexOf('=') + 1)..].Trim();

	private static void RemoveGroup(List<string> lines, string header)
	{
		var start = lines.FindIndex(l => l.Trim() == header);
		if (start < 0)
			return;
		var end = GroupEnd(lines, start);
		// Removes only the first matching group, header to next header; its trailing blank lines
		// go with it.
		lines.RemoveRange(start, end - start);
	}

	/// <summary>
	/// Adds the action to one entry file. Returns whether the file changed; an
	/// unreadable file or a file without a launcher Exec is left untouched.
	/// </summary>
	private static bool AmendInPlace(string path)
	{
		var current = ReadOrNull(path);
		return current != null && WriteIfDifferent(path, WithSeeOffersAction(current));
	}

	/// <summary>
	/// Writes <paramref name="contents"/> to <paramref name="path"/> atomically and
	/// only when the content changes. Returns whether the file was written.
	/// </summary>
	private static bool WriteIfDifferent(string path, string contents)
	{
		if (string.Equals(ReadOrNull(path), contents, StringComparison.Ordinal))
			return false;

		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var temp = path + ".tmp";
		File.WriteAllText(temp, contents, new System.Text.UTF8Encoding(false));
		// The temp file is renamed over the target, so readers see either the old or the new
		// entry, never a partial one.
		File.Move(temp, path, true);
		return true;
	}

	private static string ReadOrNull(string path)
	{
		try
		{
			// Any read failure, including permission errors, is treated the same as a missing
			// file.
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}
		catch
		{
			return null;
		}
	}

	private static string UserApplicationsDir()
	{
		var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		// Follows the XDG base directory rule: a blank XDG_DATA_HOME falls back to ~/.local/share.
		var dataDir = string.IsNullOrWhiteSpace(dataHome)
			? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
			: dataHome;
		return Path.Combine(dataDir, "applications");
	}

	private static IEnumerable<string> SystemApplicationsDirs()
	{
		var dataDirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
		if (string.IsNullOrWhiteSpace(dataDirs))
			dataDirs = "/usr/local/share:/usr/share";
		return dataDirs.Split(':', StringSplitOptions.RemoveEmptyEntries)
			.Select(dir => Path.Combine(dir, "applications"));
	}

	/// <summary>
	/// Lets the desktop menu pick up a freshly (re)created entry. Tolerates
	/// update-desktop-database being absent; just skips the refresh there.
	/// </summary>
	private static void RefreshDesktopDatabase(string appsDir)
	{
		try
		{
			var startInfo = new ProcessStartInfo("update-desktop-database");
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.ArgumentList.Add(appsDir);
			using var process = Process.Start(startInfo);
			// Waits at most five seconds so a stuck tool cannot hold the background task; the exit
			// code is not checked.
			process?.WaitForExit(5000);
		}
		catch
		{
			// Best-effort.
		}
	}
}
