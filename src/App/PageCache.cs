/*
 * Finds, for a database path, a text export file whose marked source line names the same database
 * file name, parses it into lists of reference items keyed by board number, and caches the result
 * per path under one lock. LoadIndex drives the flow. It reuses cached pages while the export's
 * UTC write time and size are unchanged. Otherwise it searches through FindExportFile,
 * GetSearchFolders and ReadSourcePath, then asks HasAtMostOneEntry before ParseIndex builds the
 * index. GetPages narrows the index to one board with at least two items, and any exception inside
 * LoadIndex is logged and becomes null.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VelnoLin;
using StringTables;

namespace App
{
    public static class PageCache
    {
        /// <summary>
        /// Per-database state: the matched export path, the last folder-scan time, the export's UTC
        /// write time and length when last read, and the parsed pages. LastScanTime starts at
        /// MinValue, so the first call on a new entry scans at once. Pages stays null when no
        /// export matched, the count check failed or the header was missing.
        /// </summary>
        private sealed class CacheEntry
        {
            public string Path = StringTable.R();

            public DateTime LastScanTime = DateTime.MinValue;

            public DateTime LastWriteUtc;

            public long Length;

            public Dictionary<int, List<ReferenceItem>> Pages;
        }

        /// <summary>
        /// Keys compare case-insensitively, so paths that differ only in case share one entry;
        /// nothing here removes entries.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> Entries = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards Entries and every CacheEntry; LoadIndex holds it across file I/O and the database
        /// query, so concurrent callers run one at a time.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Returns the board-to-items index, or null for a blank path, no matching export, a count
        /// check that fails, a missing header or any exception; within the 20-second window it
        /// returns whatever the last scan left.
        /// </summary>
        public static Dictionary<int, List<ReferenceItem>> LoadIndex(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                return null;
            }
            try
            {
                lock (SyncRoot)
                {
                    if (!Entries.TryGetValue(databasePath, out var entry))
                    {
                        entry = new CacheEntry();
                        Entries[databasePath] = entry;
                    }
                    // Once an export file has given pages, it is re-parsed, under the same entry
                    // count check, only when its UTC write time or size changes; otherwise the
                    // cached pages are returned without touching the database.
                    if (entry.Pages != null && File.Exists(entry.Path))
                    {
                        FileInfo fileInfo = new FileInfo(entry.Path);
                        if (fileInfo.LastWriteTimeUtc != entry.LastWriteUtc || fileInfo.Length != entry.Length)
                        {
                            // If the count check fails here, Pages becomes null, so the next call
                            // skips this branch and falls through to the throttled scan.
                            entry.Pages = HasAtMostOneEntry(databasePath) ? ParseIndex(entry.Path) : null;
                            entry.LastWriteUtc = fileInfo.LastWriteTimeUtc;
                            entry.Length = fileInfo.Length;
                        }
                        return entry.Pages;
                    }
                    // Without pages from an export file, folder scans are throttled to one every
                    // 20 seconds. Calls in between return the previous result, which may be null.
                    if ((DateTime.Now - entry.LastScanTime).TotalSeconds < 20.0)
                    {
                        return entry.Pages;
                    }
                    // The scan time is stamped before searching, so a failed search, or one that
                    // throws, still waits 20 seconds before it can run again.
                    entry.LastScanTime = DateTime.Now;
                    string exportPath = FindExportFile(databasePath);
                    if (exportPath == null)
                    {
                        // Resetting both fields keeps no earlier export path or pages after a
                        // search that finds nothing.
                        entry.Path = StringTable.R();
                        entry.Pages = null;
                        return null;
                    }
                    FileInfo exportFile = new FileInfo(exportPath);
                    entry.Path = exportPath;
                    entry.LastWriteUtc = exportFile.LastWriteTimeUtc;
                    entry.Length = exportFile.Length;
                    // Parsing happens only when the database reports at most one entry. Otherwise
                    // Pages stays null, so later calls go back to the throttled scan and check the
                    // count again.
                    entry.Pages = (HasAtMostOneEntry(databasePath) ? ParseIndex(exportPath) : null);
                    return entry.Pages;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the entry keeps any fields set before the
                // failure, including LastScanTime.
                Logger.LogMessage(StringTable.PZ() + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the board's items only when it has at least two. A single item, an empty list, a
        /// missing board or a null index all give null; for example board 3 holding [A] yields
        /// null, while [A, B] yields that list.
        /// </summary>
        public static List<ReferenceItem> GetPages(string databasePath, int board)
        {
            Dictionary<int, List<ReferenceItem>> index = LoadIndex(databasePath);
            List<ReferenceItem> pages;
            if (index != null && index.TryGetValue(board, out pages) && pages.Count >= 2)
            {
                return pages;
            }
            return null;
        }

        /// <summary>
        /// Yields candidate folders lazily. The first is a fixed subfolder beside the configured
        /// score database file, given only when settings are reachable and the setting is
        /// non-blank. The second is the same subfolder name under a fixed folder in the user's
        /// Personal folder. Failures reading settings or combining the path are swallowed, leaving
        /// only the second folder.
        /// </summary>
        private static IEnumerable<string> GetSearchFolders()
        {
            string databaseFile = null;
            try
            {
                databaseFile = frmMain.GetInstance()?.GetSettings()?.ScoreDatabaseFile;
            }
            catch
            {
            }
            if (!string.IsNullOrWhiteSpace(databaseFile))
            {
                string folder = null;
                try
                {
                    folder = Path.Combine(Path.GetDirectoryName(databaseFile), StringTable.sd());
                }
                catch
                {
                }
                if (folder != null)
                {
                    yield return folder;
                }
            }
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), StringTable.mN(), StringTable.sd());
        }

        private static string FindExportFile(string databasePath)
        {
            // Only the file name is compared, case-insensitively, so a database with the same name
            // in another directory also matches.
            string fileName = Path.GetFileName(databasePath);
            foreach (string folder in GetSearchFolders().Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                // Folders are tried in order with duplicates removed; within a folder, files
                // matching the pattern are read newest first by UTC write time, and the first
                // match wins.
                foreach (string exportFile in Directory.GetFiles(folder, StringTable.Pz()).OrderByDescending((string file) => File.GetLastWriteTimeUtc(file)))
                {
                    string sourcePath = ReadSourcePath(exportFile);
                    if (sourcePath != null && string.Equals(Path.GetFileName(sourcePath), fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        return exportFile;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans for the first line starting with the marker and returns the trimmed text after its
        /// last comma. It returns null if that line has no comma or if no line has the marker.
        /// ReadWrite sharing lets a file still open elsewhere be read.
        /// </summary>
        private static string ReadSourcePath(string exportPath)
        {
            using (FileStream stream = new FileStream(exportPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(stream, Encoding.GetEncoding(StringTable.pA())))
                {
                    string line;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        if (line.StartsWith(StringTable.pa(), StringComparison.Ordinal))
                        {
                            int commaIndex = line.LastIndexOf(',');
                            if (commaIndex >= 0)
                            {
                                return line.Substring(commaIndex + 1).Trim();
                            }
                            return null;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs a scalar count query over an OLE DB connection built from the provider name and the
        /// database path. Any failure in connecting, querying or converting returns false, which
        /// LoadIndex treats the same as a count above one.
        /// </summary>
        private static bool HasAtMostOneEntry(string databasePath)
        {
            try
            {
                using (OleDbConnection oleDbConnection = new OleDbConnection(StringTable.aZ() + OleDbProvider.DiagnosticProviderName + StringTable.az() + databasePath + StringTable.BA()))
                {
                    oleDbConnection.Open();
                    using (OleDbCommand oleDbCommand = new OleDbCommand(StringTable.pB(), oleDbConnection))
                    {
                        return Convert.ToInt32(oleDbCommand.ExecuteScalar()) <= 1;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the export as a line-driven state machine. A board line sets the current board,
        /// and a closing line resets both board and item. An item line opens a ReferenceItem, label
        /// and ordinal lines fill it, and an end line adds it to the board's list. Returns null
        /// when the first line lacks the header marker.
        /// </summary>
        private static Dictionary<int, List<ReferenceItem>> ParseIndex(string exportPath)
        {
            Dictionary<int, List<ReferenceItem>> index = new Dictionary<int, List<ReferenceItem>>();
            using (FileStream stream = new FileStream(exportPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(stream, Encoding.GetEncoding(StringTable.pA())))
                {
                    if ((streamReader.ReadLine() ?? StringTable.R()).IndexOf(StringTable.pb(), StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return null;
                    }
                    int board = 0;
                    ReferenceItem current = null;
                    string line;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        if (line.StartsWith(StringTable.pC(), StringComparison.Ordinal))
                        {
                            string[] fields = line.Split(new char[1] { ',' });
                            // The board number is the third comma field, or 0 if that field is
                            // missing or not an integer. For example, fields [x, y, 7] give board
                            // 7 and create its list once; a later board 7 line keeps the existing
                            // list, so items accumulate.
                            board = ((!int.TryParse((fields.Length > 2) ? fields[2] : StringTable.R(), out var number)) ? 0 : number);
                            if (board > 0 && !index.ContainsKey(board))
                            {
                                index[board] = new List<ReferenceItem>();
                            }
                            continue;
                        }
                        if (line.StartsWith(StringTable.pc(), StringComparison.Ordinal))
                        {
                            // After a closing line, item lines are ignored until the next board
                            // line sets a positive board.
                            board = 0;
                            current = null;
                            continue;
                        }
                        if (board > 0 && line.StartsWith(StringTable.pD(), StringComparison.Ordinal))
                        {
                            // Detail is the sixth comma field, trimmed, when present; opening a
                            // new item discards any open one that never reached an end line.
                            string[] fields = line.Split(new char[1] { ',' });
                            current = new ReferenceItem
                            {
                                Detail = ((fields.Length > 5) ? fields[5].Trim() : StringTable.R())
                            };
                            continue;
                        }
                        if (board > 0 && current != null && line.StartsWith(StringTable.pd(), StringComparison.Ordinal))
                        {
                            current.Label = line.Substring(5).Trim();
                            continue;
                        }
                        if (board > 0 && current != null && line.StartsWith(StringTable.pE(), StringComparison.Ordinal))
                        {
                            // A non-numeric ordinal leaves 0, because TryParse sets its out value
                            // to 0 on failure.
                            int.TryParse(line.Substring(9).Trim(), out var ordinal);
                            current.Ordinal = ordinal;
                            continue;
                        }
                        if (board > 0 && current != null && line.StartsWith(StringTable.pe(), StringComparison.Ordinal))
                        {
                            // Items with an empty label, or with a label containing the excluded
                            // text, are dropped; either way the open item closes.
                            if (current.Label.Length > 0 && !current.Label.Contains(StringTable.dt()))
                            {
                                index[board].Add(current);
                            }
                            current = null;
                        }
                    }
                }
            }
            return index;
        }
    }
}
