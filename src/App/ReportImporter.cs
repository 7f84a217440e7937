/*
 * Turns parsed tournament reports into stored player participations and helps choose which report
 * files to import. ImportFile creates or updates one tournament record per file path, then
 * resolves each match note to a player and tallies the outcomes in an ImportSummary. LoadFiles
 * scans folders for recent files, loads them through a caller-supplied loader and sets status
 * flags; ExtractTerms then counts normalised note names across the parsed files to mark likely
 * matches and return the common names. IsImportable is the shared filter deciding which note texts
 * count as names in each of these steps. StoreHolder creates the shared TournamentStore once,
 * under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StringTables;

namespace App
{
    /// <summary>
    /// ImportFile adds one to TotalCount for every note and then exactly one of ImportedCount,
    /// SkippedCount or FailedCount; ExactCount and SuggestedCount count subsets of the imported
    /// notes.
    /// </summary>
    public class ImportSummary
    {
        public long BatchId;
        public bool Replaced;
        public int TotalCount;
        public int ImportedCount;
        public int ExactCount;
        public int SuggestedCount;
        public int FailedCount;
        public int SkippedCount;
        public List<string> Messages = new List<string>();

        /// <summary>
        /// Always starts with the total and imported counts; the exact, suggested, failed and
        /// skipped parts appear only when nonzero, each after the o separator. For example, 10
        /// notes with 8 imported and 2 skipped show only those three counts.
        /// </summary>
        public override string ToString()
        {
            string text = TotalCount.ToString() + StringTable.Kb() + ImportedCount.ToString() + StringTable.KC();
            if (ExactCount > 0)
            {
                text = text + StringTable.o() + ExactCount.ToString() + StringTable.Kc();
            }
            if (SuggestedCount > 0)
            {
                text = text + StringTable.o() + SuggestedCount.ToString() + StringTable.KD();
            }
            if (FailedCount > 0)
            {
                text = text + StringTable.o() + FailedCount.ToString() + StringTable.Kd();
            }
            if (SkippedCount > 0)
            {
                text = text + StringTable.o() + SkippedCount.ToString() + StringTable.KE();
            }
            return text + StringTable.gm();
        }
    }

    public static class ReportImporter
    {
        /// <summary>
        /// Entries are compared against SortedTokenKey output, so they match only in that key form;
        /// with no comparer given, the set compares ordinally and case-sensitively.
        /// </summary>
        private static readonly HashSet<string> ExcludedNames = new HashSet<string>
        {
            StringTable.KI(),
            StringTable.Ki(),
            StringTable.KJ(),
            StringTable.Kj(),
            StringTable.bK(),
            StringTable.KK(),
            StringTable.Kk(),
        };

        /// <summary>
        /// Rejects blank text, an empty key, an excluded key, a key starting with Ke, and a key
        /// equal to KF. ImportFile, ExtractTerms, GetTerms and LoadFiles all rely on this test, so
        /// changing it shifts all of their counts.
        /// </summary>
        public static bool IsImportable(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string key = TournamentStore.SortedTokenKey(value);
            if (key.Length == 0) return false;
            if (ExcludedNames.Contains(key) || key.StartsWith(StringTable.Ke()) || key == StringTable.KF()) return false;
            return true;
        }

        public static ImportSummary ImportFile(TournamentStore store, string path, Tournament tournament)
        {
            // Both checks run before the store is touched, so a report with no matches, or with no
            // note that is importable or has a source, creates no tournament record.
            if (store == null) throw new ArgumentNullException(StringTable.Kf());
            if (tournament == null || tournament.Matches.Count == 0)
                throw new InvalidOperationException(StringTable.KG());
            if (!tournament.Matches.Any(match => match.Notes.Any(note => IsImportable(note.Text) || !string.IsNullOrWhiteSpace(note.Source))))
                throw new InvalidOperationException(StringTable.Kg());
            ImportSummary summary = new ImportSummary();
            string fileName = ReportBuilder.SafeFileName(path);
            // If the file's write time cannot be read, the current time is used as the tournament
            // date.
            DateTime lastWritten = DateTime.Now;
            try { lastWritten = File.GetLastWriteTime(path); } catch { /* best effort */ }
            // Max cannot throw here because the match list was already checked to be non-empty.
            int seats = tournament.Matches.Max(match => match.Seats);
            // The file path is the lookup code, so importing the same path again updates that
            // tournament and sets Replaced instead of adding a second record.
            long batchId = store.FindIdByCode(path);
            if (batchId > 0)
            {
                store.UpdateTournament(batchId, lastWritten, fileName, seats);
                summary.Replaced = true;
            }
            else
            {
                batchId = store.AddTournament(lastWritten, fileName, StringTable.jm(), seats, path);
            }
            summary.BatchId = batchId;
            foreach (Match match in tournament.Matches)
            {
                foreach (MatchNote note in match.Notes)
                {
                    summary.TotalCount++;
                    // A null note text is treated as empty, and the text is trimmed before any
                    // test.
                    string text = (note.Text ?? StringTable.R()).Trim();
                    if (text.Length > 0 && !IsImportable(text))
                    {
                        summary.SkippedCount++;
                        continue;
                    }
                    // A note with no text is kept only when its Source finds an existing player;
                    // it is then recorded as Matched and never creates a player.
                    if (text.Length == 0)
                    {
                        TournamentStore.Player player = store.FindPlayer(note.Source);
                        if (player == null)
                        {
                            summary.SkippedCount++;
                            continue;
                        }
                        store.SetParticipation(batchId, player.Id, match.PairNumber, note.Kind, StringTable.R(), note.Source, TournamentStore.MatchKind.Matched.ToString());
                        summary.ImportedCount++;
                        continue;
                    }
                    TournamentStore.MatchResult result;
                    // Participation is recorded even when the returned id is not positive, so a
                    // failed note still leaves a row carrying its result kind.
                    long playerId = store.ResolveOrCreate(text, note.Source, StringTable.KH() + fileName, out result);
                    store.SetParticipation(batchId, playerId, match.PairNumber, note.Kind, text, note.Source, result.Kind.ToString());
                    if (playerId > 0)
                    {
                        summary.ImportedCount++;
                        // A note matched to an existing player by code or exact name counts as
                        // exact, and each Fuzzy result adds its message to the summary.
                        if (result.Kind == TournamentStore.MatchKind.Matched || result.Kind == TournamentStore.MatchKind.Unique) summary.ExactCount++;
                        if (result.Kind == TournamentStore.MatchKind.Fuzzy) { summary.SuggestedCount++; summary.Messages.Add(result.Message); }
                    }
                    else
                    {
                        summary.FailedCount++;
                        // The failure message names the pair number and uses the resolver's
                        // message when there is one, otherwise the note text.
                        summary.Messages.Add(StringTable.Kh() + match.PairNumber.ToString() + StringTable.v() + (string.IsNullOrEmpty(result.Message) ? text : result.Message));
                    }
                }
            }
            return summary;
        }
    }

    /// <summary>
    /// LoadFiles builds each instance, and ExtractTerms later sets MatchRatio, Summary and
    /// IsLikelyMatch. Status keeps its initial text unless one of the cases in LoadFiles sets it.
    /// </summary>
    public class ReportFile
    {
        public string FilePath;
        public string FileName;
        public DateTime LastWritten;
        public Tournament Report;
        public int SheetCount;
        public int TotalItems;
        public int NamedItems;
        public double MatchRatio;
        public bool LooksLikeCopy;
        public bool Parsed;
        public bool IsLikelyMatch;
        public bool AlreadyImported;
        public string Status = StringTable.R();
        public string Preview = StringTable.R();
        public string Summary = StringTable.R();
    }

    public static class TermExtractor
    {
        /// <summary>
        /// Tested case-insensitively against the file name without its extension to set
        /// LooksLikeCopy.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ManualFilePattern = new System.Text.RegularExpressions.Regex(StringTable.Kp(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Distinct counts each term at most once per file, so a name repeated within one report
        /// still adds 1; for example, a name found in three parsed files has a count of 3.
        /// </summary>
        public static List<string> ExtractTerms(List<ReportFile> files, int limit)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            Dictionary<string, string> termAliases = new Dictionary<string, string>();
            foreach (ReportFile file in files.Where(item => item.Parsed && item.Report != null))
            {
                foreach (string term in GetTerms(file).Distinct())
                {
                    int count;
                    counts.TryGetValue(term, out count);
                    counts[term] = count + 1;
                }
            }
            // A key's display alias is the last trimmed note text seen for it, so a later file's
            // spelling overwrites an earlier one.
            foreach (ReportFile file in files.Where(item => item.Parsed && item.Report != null))
            {
                foreach (MatchNote note in file.Report.Matches.SelectMany(match => match.Notes).Where(note => ReportImporter.IsImportable(note.Text)))
                {
                    termAliases[TournamentStore.SortedTokenKey(note.Text)] = note.Text.Trim();
                }
            }
            // Keeps terms found in at least three files, highest count first with ties broken by
            // key. At most limit terms are kept, and at least one even when limit is zero or
            // negative.
            HashSet<string> keepTerms = new HashSet<string>(counts
                .Where(pair => pair.Value >= 3)
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => pair.Key)
                .Take(Math.Max(1, limit))
                .Select(pair => pair.Key));
            // Every file is reset to not likely, including unparsed ones, which stay false.
            foreach (ReportFile file in files)
            {
                file.IsLikelyMatch = false;
                if (file.Parsed && file.Report != null)
                {
                    List<string> terms = GetTerms(file).ToList();
                    int kept = terms.Count(term => keepTerms.Contains(term));
                    // For example, 5 terms with 3 kept gives 0.6, which qualifies if the file is
                    // neither imported nor a copy. Three kept out of 3 gives 1.0 but never
                    // qualifies, because fewer than four terms are present.
                    file.MatchRatio = terms.Count == 0 ? 0d : (double)kept / terms.Count;
                    file.Summary = kept.ToString() + StringTable.aa() + terms.Count.ToString();
                    file.IsLikelyMatch = !file.AlreadyImported && !file.LooksLikeCopy && terms.Count >= 4 && file.MatchRatio >= 0.6;
                }
            }
            // Each kept key is mapped back to its alias where one exists, then sorted
            // case-insensitively in the current culture.
            return keepTerms
                .Select(term => termAliases.ContainsKey(term) ? termAliases[term] : term)
                .OrderBy(term => term, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Yields one key per importable note, duplicates included, so the per-file ratio counts
        /// repeats while the first loop of ExtractTerms removes them.
        /// </summary>
        private static IEnumerable<string> GetTerms(ReportFile file)
        {
            return file.Report.Matches
                .SelectMany(match => match.Notes)
                .Where(note => ReportImporter.IsImportable(note.Text))
                .Select(note => TournamentStore.SortedTokenKey(note.Text))
                .Where(term => term.Length > 0);
        }

        /// <summary>
        /// Keeps files matching bG in each distinct non-empty folder, written within the last days
        /// days, whose names do not contain KF, and loads them newest first. When progress is
        /// given, it receives each file's 1-based position, the total and the file name before that
        /// file loads.
        /// </summary>
        public static List<ReportFile> LoadFiles(IEnumerable<string> folders, int days, TournamentStore store,
            Func<string, Tournament> loader, Action<int, int, string> progress = null)
        {
            List<Tuple<string, DateTime>> candidates = new List<Tuple<string, DateTime>>();
            // Full paths are de-duplicated case-insensitively, so a file reached through two
            // spellings of the same folder is loaded only once.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            DateTime cutoff = DateTime.Now.AddDays(-days);
            foreach (string folder in (folders ?? new string[0]).Where(item => !string.IsNullOrEmpty(item)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string[] files;
                try
                {
                    // A missing or unreadable folder is skipped rather than ending the scan, and
                    // so is a file whose write time cannot be read.
                    if (!Directory.Exists(folder)) continue;
                    files = Directory.GetFiles(folder, StringTable.bG());
                }
                catch { continue; }
                foreach (string path in files)
                {
                    if (
                        names.Add(Path.GetFullPath(path))
                        && Path.GetFileName(path).IndexOf(StringTable.KF(), StringComparison.OrdinalIgnoreCase) < 0
                    )
                    {
                        DateTime lastWritten;
                        try { lastWritten = File.GetLastWriteTime(path); }
                        catch { continue; }
                        // With days set to 7, only files written within the last seven days are
                        // kept, and a file exactly at the cutoff is included.
                        if (lastWritten >= cutoff) candidates.Add(Tuple.Create(path, lastWritten));
                    }
                }
            }
            candidates = candidates.OrderByDescending(item => item.Item2).ToList();
            List<ReportFile> result = new List<ReportFile>();
            for (int index = 0; index < candidates.Count; index++)
            {
                string path = candidates[index].Item1;
                string fileName = Path.GetFileName(path);
                if (progress != null) progress(index + 1, candidates.Count, fileName);
                ReportFile file = new ReportFile()
                {
                    FilePath = path,
                    FileName = fileName,
                    LastWritten = candidates[index].Item2
                };
                try
                {
                    // A failed lookup leaves AlreadyImported false and loading continues.
                    file.AlreadyImported = (store != null && store.FindIdByCode(path) > 0);
                }
                catch { }
                try
                {
                    // A null from loader sets the KL status, while an exception records its
                    // message, clears Report and is logged. In both cases the file stays in the
                    // result with Parsed false.
                    file.Report = loader(path);
                    if (file.Report == null)
                    {
                        file.Status = StringTable.KL();
                    }
                    else
                    {
                        file.SheetCount = file.Report.Matches.Count;
                        file.TotalItems = file.Report.Matches.Sum(match => match.Notes.Count(note => ReportImporter.IsImportable(note.Text) || !string.IsNullOrWhiteSpace(note.Source)));
                        // ResultCount 0 and a count of zero usable notes both leave Parsed false, which
                        // keeps the file out of term extraction.
                        if (file.Report.ResultCount == 0) file.Status = StringTable.Kl();
                        else if (file.TotalItems == 0) file.Status = StringTable.KM();
                        else
                        {
                            file.Parsed = true;
                            List<string> named = file.Report.Matches
                                .SelectMany(match => match.Notes)
                                .Where(note => ReportImporter.IsImportable(note.Text))
                                .Select(note => note.Text.Trim())
                                .ToList();
                            file.NamedItems = named.Count;
                            file.Preview = string.Join(StringTable.o(), named.Take(4)) + (named.Count > 4 ? StringTable.Km() : StringTable.R());
                            file.IsLikelyMatch = false;
                            bool looksLikeCopy = ManualFilePattern.IsMatch(Path.GetFileNameWithoutExtension(fileName));
                            file.LooksLikeCopy = looksLikeCopy;
                            // Status precedence is: already imported, then a copy-like name, then
                            // fewer than half the usable notes being names. For example, 2 named
                            // notes out of 5 gives 4 < 5 and sets KO; otherwise Status keeps its
                            // initial text.
                            if (file.AlreadyImported) file.Status = StringTable.KN();
                            else if (looksLikeCopy) file.Status = StringTable.Kn();
                            else if (file.NamedItems * 2 < file.TotalItems) file.Status = StringTable.KO();
                        }
                    }
                }
                catch (Exception ex)
                {
                    file.Status = StringTable.gR() + ex.Message;
                    file.Report = null;
                    Logger.LogMessage(StringTable.Ko() + fileName + StringTable.KP() + ex.Message);
                }
                result.Add(file);
            }
            return result;
        }
    }

    /// <summary>
    /// Builds the store only on the first GetStore call. Because initialized is set before the
    /// attempt, a failed creation is logged once and every later call returns null without
    /// retrying.
    /// </summary>
    public static class StoreHolder
    {
        private static TournamentStore store;
        private static bool initialized;
        private static readonly object sync = new object();

        public static TournamentStore GetStore()
        {
            lock (sync)
            {
                if (store != null || initialized)
                {
                    return store;
                }
                initialized = true;
                try
                {
                    // The documents archive folder is created if needed before the store is built
                    // on the archive subfolder.
                    AppPaths.EnsureDirectory(AppPaths.DocumentsArchiveFolder);
                    store = new TournamentStore(AppPaths.ArchiveSubfolder);
                }
                catch (Exception ex)
                {
                    Logger.LogException(StringTable.KQ() + AppPaths.ArchiveSubfolder, ex);
                    store = null;
                }
                return store;
            }
        }
    }
}
