namespace Markdly.Services
{
    /// <summary>
    /// The rules for a file handed over by a second process -- opened in Explorer
    /// with Markdly as its handler while Markdly is already running.
    /// </summary>
    public static class HandedFileRule
    {
        /// <summary>
        /// Whether a handed-over file can become a tab now: the window is settled, no
        /// blocking dialog is open, no first-run screen owns the tabs, and no exit
        /// gate is standing.
        /// </summary>
        /// <param name="windowSettled">True once the window is shown and active.</param>
        /// <param name="hardBlocked">True while a blocking dialog is open.</param>
        /// <param name="firstRunUnderway">True while the first-run screen owns the tab strip.</param>
        /// <param name="gateStanding">True while an exit or window-close gate is standing.</param>
        public static bool CanOpenNow(bool windowSettled, bool hardBlocked, bool firstRunUnderway, bool gateStanding)
        {
            // Any one of the four conditions defers the file; when this returns false, callers
            // hold the file with Hold instead of opening it.
            return windowSettled && !hardBlocked && !firstRunUnderway && !gateStanding;
        }

        /// <summary>
        /// Adds files to the queue of those waiting to open, skipping blank names and
        /// names already queued.
        /// </summary>
        /// <param name="held">The growing queue; names already in it, compared without regard to case, are skipped.</param>
        /// <param name="files">Candidate file names; null, empty or blank entries are ignored.</param>
        public static void Hold(List<string> held, IEnumerable<string> files)
        {
            // The queue keeps the order in which files arrived; held is mutated in place and must
            // not be null.
            foreach (var file in files)
            {
                // Comparison ignores case, matching FilesFromArguments, so a file handed over
                // twice in different case is queued once.
                if (!string.IsNullOrWhiteSpace(file)
                    && !held.Contains(file, StringComparer.OrdinalIgnoreCase))
                {
                    held.Add(file);
                }
            }
        }

        /// <summary>The status line for a handed-over file that could not be opened.</summary>
        /// <param name="fileName">The file name; shown verbatim ahead of the explanation.</param>
        public static string MissingFileStatus(string fileName)
            => $"We couldn't open {fileName}. It may have been moved or deleted.";
    }
}
