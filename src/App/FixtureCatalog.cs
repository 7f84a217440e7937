/*
 * Builds and caches a catalog of seating schedules, taken from movement files in a bundled folder
 * and from two rotation algorithms. It also creates a two-section database from a template file.
 * Each file's name is normalized, deduplicated and matched against name patterns to pick a
 * category and tab order, and AnalyzeSchedule then validates and measures it. Generated schedules
 * for 4 to 11 tables pass the same check and carry a Generator that can rebuild them for any
 * number of boards per round. GetFixtures loads the list once under a lock and shares it until
 * ResetCache, and the query methods filter and pick from that shared list. StorageManager copies
 * the template, fills it inside one OLE DB transaction, deletes the copy on failure and keeps a
 * recent-names list of at most 30 entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using StringTables;

namespace App
{
    /// <summary>
    /// All members are static, and the only shared state is the cached list below, which cacheLock
    /// guards.
    /// </summary>
    public static class FixtureCatalog
    {
        private static readonly object cacheLock = new object();
        /// <summary>
        /// Null until the first GetFixtures call and again after ResetCache. Every caller receives
        /// this same list instance, so a change made to it by one caller is seen by all.
        /// </summary>
        private static List<FixtureEntry> cache;

        // ------------- Genel Liste -------------

        public static List<FixtureEntry> GetFixtures()
        {
            // The null check and the load both run inside the lock, so concurrent first calls scan
            // the folder once. Other callers wait for the whole scan to finish.
            lock (cacheLock)
            {
                if (cache == null)
                {
                    cache = LoadFixtures();
                }

                return cache;
            }
        }

        public static void ResetCache()
        {
            lock (cacheLock)
            {
                // Drops only the reference, so the next GetFixtures call rescans the folder and
                // regenerates the built-in tables. Lists already handed out keep their old
                // contents.
                cache = null;
            }
        }

        public static List<FixtureEntry> GetFixturesForTeams(int teamCount)
        {
            // Keeps entries whose table count matches exactly and sorts them by tab order (Kind),
            // then fewer rounds first. It returns a new list on each call, which is empty when
            // nothing matches.
            return (from x in GetFixtures()
                where x.TeamCount == teamCount
                orderby x.Kind, x.RoundCount
                select x).ToList();
        }

        public static FixtureEntry GetDefaultFixture(int teamCount)
        {
            List<FixtureEntry> candidates = GetFixturesForTeams(teamCount);
            if (candidates.Count == 0)
            {
                return null;
            }

            // The preferred category follows the table count. Up to 7 tables uses the tab-1
            // category (names ending in nj), exactly 8 uses the tab-2 category and 9 or more uses
            // the tab-3 category.
            string preferredBase = teamCount <= 7 ? StringTable.nb() : ((teamCount == 8) ? StringTable.nB() : StringTable.na());
            // Within the preferred category the entry with the most rounds wins. If there is none,
            // the first candidate is used, which by the sort above has the lowest tab order and
            // the fewest rounds.
            return candidates.Where(x => x.Category == preferredBase).OrderByDescending(x => x.RoundCount).FirstOrDefault() ?? candidates[0];
        }

        public static FixtureEntry FindFixture(int teamCount, string key)
        {
            // A null or empty key means no explicit choice, so the default rule applies.
            if (string.IsNullOrEmpty(key))
            {
                return GetDefaultFixture(teamCount);
            }

            // Keys are the normalized lowercase file names or the generated keys, and the match is
            // exact and ordinal. Null is returned when the key is not in this team count's list.
            return GetFixturesForTeams(teamCount).FirstOrDefault(x => x.FileKey == key);
        }

        // ------------- Helpers -------------

        private static List<FixtureEntry> LoadFixtures()
        {
            // For each file the steps run in this order: normalize the name, skip duplicates and
            // excluded names, classify by name pattern, read and validate the schedule, then fill
            // in the catalog fields. Generated fixtures are appended at the end on both return
            // paths.
            List<FixtureEntry> result = new List<FixtureEntry>();
            string fixturesFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.NO(), StringTable.No());
            if (!Directory.Exists(fixturesFolder))
            {
                // Without the bundled folder the generated tables are still offered.
                AddGeneratedFixtures(result);
                return result;
            }

            // seen holds normalized names, so only the first file that yields a given name is
            // kept.
            HashSet<string> seen = new HashSet<string>();
            // Önekli uzun kopyalar yerine kısa adı tercih et.
            foreach (string file in Directory.GetFiles(fixturesFolder, StringTable.nC())
                .OrderBy(x => Path.GetFileName(x).StartsWith(StringTable.nc(), StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .ThenBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    // The prefix test ignores case, and the strip removes exactly the prefix
                    // length, so prefixes in any case are removed.
                    if (name.StartsWith(StringTable.nc(), StringComparison.OrdinalIgnoreCase))
                    {
                        name = name.Substring(StringTable.nc().Length);
                    }

                    // Lowercasing makes the dedup and every pattern test below case-insensitive.
                    // After the replacement, names written with either form reach the nd branch.
                    name = name.ToLowerInvariant().Replace(StringTable.nD(), StringTable.nd());
                    if (!seen.Add(name))
                    {
                        continue;
                    }

                    // Hariç tutulan fikstürleri yoksay
                    if (name.Contains(StringTable.nE()) || name.Contains(StringTable.ne()) || name.Contains(StringTable.nF()) || name.Contains(StringTable.nf()) || name.StartsWith(StringTable.nG()) || name.StartsWith(StringTable.ng()))
                    {
                        continue;
                    }

                    string containerName;
                    char containerType;
                    int subTab; // Sekme sırası

                    // Branches are tested in this order and the first match wins, so a name
                    // containing both the nH and nd markers lands on tab 3. A name that matches no
                    // pattern is skipped without being read.
                    if (name.Contains(StringTable.nH()))
                    {
                        containerName = StringTable.na();
                        containerType = 'H';
                        subTab = 3;
                    }
                    else if (name.Contains(StringTable.nd()))
                    {
                        containerName = StringTable.nB();
                        containerType = 'H';
                        subTab = 2;
                    }
                    else if (name.StartsWith(StringTable.nh()))
                    {
                        containerName = StringTable.nI();
                        containerType = 'M';
                        subTab = 4;
                    }
                    else if (name.Contains(StringTable.ni()))
                    {
                        containerName = StringTable.nJ();
                        containerType = 'O';
                        subTab = 5;
                    }
                    else if (name.EndsWith(StringTable.nj()))
                    {
                        containerName = StringTable.nb();
                        containerType = 'H';
                        subTab = 1;
                    }
                    else
                    {
                        continue;
                    }

                    // Each file is read with 1 board per round. A null result means
                    // AnalyzeSchedule rejected the schedule, and the file is left out without
                    // logging.
                    FixtureEntry fixture = AnalyzeSchedule(Scoring.ReadMovementFile(file, 1));
                    if (fixture == null)
                    {
                        continue;
                    }

                    fixture.FilePath = file;
                    fixture.FileKey = name;
                    fixture.Category = containerName;
                    fixture.Grade = containerType;
                    fixture.Kind = subTab;

                    // Mini için kaynak kişi sayısı; tur sayısının katı değilse yoksay.
                    fixture.Interval = (containerName == StringTable.nI()) ? ParseSourceCount(name) : 0;
                    // RoundCount is at least 1 here because AnalyzeSchedule returns null for an
                    // empty list. For example, a source count of 12 with 4 rounds is kept, while
                    // 10 with 4 rounds becomes 0.
                    if (fixture.Interval > 0 && fixture.Interval % fixture.RoundCount != 0)
                    {
                        fixture.Interval = 0;
                    }

                    result.Add(fixture);
                }
                catch (Exception ex)
                {
                    // A failure while reading or analyzing one file is logged and skips only that
                    // file, and the scan continues.
                    Logger.LogMessage(StringTable.nK() + Path.GetFileName(file) + StringTable.nk() + ex.Message);
                }
            }

            AddGeneratedFixtures(result);
            return result;
        }

        public static int ComputeSlotBase(int teamCount)
        {
            // Rounds teamCount up to a multiple of ten and adds 1: 7 gives 11, 10 gives 11 and 11
            // gives 21. East-West ids therefore start above every table number, so the NS and EW
            // id ranges never overlap.
            return (10 * ((teamCount + 9) / 10)) + 1;
        }

        /// <summary>
        /// Builds teamCount rounds in which the North-South pair number equals the table number and
        /// East-West pairs move one table per round. Round r at table t plays board group
        /// ((t-1)+(r-1)) mod n + 1, so every table uses a different group within a round.
        /// </summary>
        public static List<Scoring.Seat> BuildCircleSchedule(int teamCount, int boardsPerRound)
        {
            bool isEven = (teamCount % 2 == 0);
            int dummyStart = ComputeSlotBase(teamCount);
            List<Scoring.Seat> result = new List<Scoring.Seat>();
            for (int round = 1; round <= teamCount; round++)
            {
                // For even n, EW pair e plays group e + 2(r-1) + shift (mod n), and 2(r-1) repeats
                // between rounds r and r+n/2. The extra step in the second half makes those groups
                // differ by one. Example n=4: pair 11 plays group 1 in round 1, and without the
                // shift it would play group 1 again in round 3 at table 3; with the shift it sits
                // at table 4 with group 2. As a result each NS pair meets one EW pair twice and
                // one not at all.
                int dummyShift = (isEven && round > (teamCount / 2)) ? 1 : 0;
                int[] rotation = new int[teamCount + 1];
                for (int i = 0; i < teamCount; i++)
                {
                    // i runs over 0..n-1, so rot hits every table number 1..n exactly once and
                    // rotation becomes a full table-to-EW map. Index 0 stays unused.
                    int rot = (((((i + (round - 1)) + dummyShift) % teamCount) + 1));
                    rotation[rot] = dummyStart + i;
                }
                for (int table = 1; table <= teamCount; table++)
                {
                    int gameIdx = (((((table - 1) + (round - 1)) % teamCount) + 1));
                    // Group g covers boards (g-1)*boardsPerRound+1 through g*boardsPerRound; with
                    // 2 boards per round, group 3 is boards 5-6.
                    result.Add(new Scoring.Seat { Table = table, Round = round, PairNS = table, PairEW = rotation[table], LowBoard = (((gameIdx - 1) * boardsPerRound) + 1), HighBoard = gameIdx * boardsPerRound });
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same EW movement without the half-way shift, so each NS pair meets every EW
        /// pair once. The repeated board groups are kept apart by the board index instead.
        /// </summary>
        public static List<Scoring.Seat> BuildRotatedSchedule(int teamCount, int boardsPerRound)
        {
            int dummyStart = ComputeSlotBase(teamCount);
            List<Scoring.Seat> result = new List<Scoring.Seat>();
            for (int round = 1; round <= teamCount; round++)
            {
                int[] rotation = new int[teamCount + 1];
                for (int i = 0; i < teamCount; i++)
                {
                    rotation[((i + (round - 1)) % teamCount) + 1] = dummyStart + i;
                }
                for (int table = 1; table <= teamCount; table++)
                {
                    // Tables above n/2 (integer division) take the next group. For even n an EW
                    // pair sits on opposite halves in rounds r and r+n/2, so its two groups differ
                    // by one. Example n=4, round 1: tables 1-4 get groups 1, 2, 4 and 1, so group
                    // 3 is unused and tables 1 and 4 share group 1.
                    int gameIdx = (((((table - 1) + (round - 1)) + ((table > (teamCount / 2)) ? 1 : 0)) % teamCount) + 1);
                    result.Add(new Scoring.Seat { Table = table, Round = round, PairNS = table, PairEW = rotation[table], LowBoard = (((gameIdx - 1) * boardsPerRound) + 1), HighBoard = gameIdx * boardsPerRound });
                }
            }
            return result;
        }

        private static void AddGeneratedFixtures(List<FixtureEntry> fixtures)
        {
            // Generates table counts 4 through 11. Every count gets a circle schedule, and even
            // counts also get the rotated one.
            for (int count = 4; count <= 11; count++)
            {
                // playerCount is declared inside the loop body, so each Generator lambda captures
                // its own value. A lambda capturing the for variable count would see its final
                // value, 12.
                int playerCount = count; bool isEvenModel = (count % 2 == 0);

                // Validation uses 1 board per round, and the Generator stored below rebuilds the
                // same seating for any boards-per-round value.
                FixtureEntry normalFile = AnalyzeSchedule(BuildCircleSchedule(playerCount, 1));
                if (normalFile == null)
                {
                    // A generated schedule that fails validation is logged, and that count gets no
                    // entries.
                    Logger.LogMessage(StringTable.nL() + playerCount.ToString() + StringTable.nl());
                }
                else
                {
                    normalFile.FileKey = StringTable.nM() + playerCount.ToString();
                    // Even and odd counts get different categories, and only even counts get a
                    // tab-7 variant.
                    normalFile.Category = isEvenModel ? StringTable.nN() : StringTable.nm();
                    normalFile.Grade = 'M';
                    normalFile.Kind = 6;
                    normalFile.Interval = 0;
                    normalFile.Generator = boardsPerRound => BuildCircleSchedule(playerCount, boardsPerRound);
                    normalFile.CustomLabel = StringTable.nn() + (isEvenModel ? StringTable.no() : StringTable.nO());
                    fixtures.Add(normalFile);
                    if (isEvenModel)
                    {
                        FixtureEntry specialFile = AnalyzeSchedule(BuildRotatedSchedule(playerCount, 1));
                        if (specialFile == null)
                        {
                            Logger.LogMessage(StringTable.nL() + playerCount.ToString() + StringTable.nP());
                        }
                        else
                        {
                            specialFile.FileKey = StringTable.np() + playerCount.ToString();
                            specialFile.Category = StringTable.nQ();
                            specialFile.Grade = 'M';
                            specialFile.Kind = 7;
                            specialFile.Interval = 0;
                            specialFile.Generator = boardsPerRound => BuildRotatedSchedule(playerCount, boardsPerRound);
                            specialFile.CustomLabel = StringTable.nq();
                            fixtures.Add(specialFile);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null unless the seats form a complete schedule. teamCount is the highest table
        /// number, and there must be exactly 2*teamCount distinct nonzero pair ids with the
        /// smallest equal to 1. Every round needs exactly teamCount seats, with no pair seated
        /// twice or against itself, and no pair may start on the same LowBoard twice. On success it
        /// returns only measurements; callers fill in the catalog fields.
        /// </summary>
        public static FixtureEntry AnalyzeSchedule(List<Scoring.Seat> seats)
        {
            if (seats == null || seats.Count == 0)
            {
                return null;
            }

            int teamCount = seats.Max(x => x.Table);
            // Round numbers need not be contiguous, and RoundCount counts the distinct values.
            List<int> rounds = seats.Select(x => x.Round).Distinct().OrderBy(x => x).ToList();
            HashSet<int> ids = new HashSet<int>();
            foreach (Scoring.Seat seat in seats)
            {
                ids.Add(seat.PairNS);
                ids.Add(seat.PairEW);
            }

            // Id 0 is left out of the id count and the minimum check.
            ids.Remove(0);
            if (ids.Count != 2 * teamCount)
            {
                return null;
            }

            // The ids must include 1 but need not be contiguous. A generated 4-table schedule
            // passes with 1-4 and 11-14.
            if (ids.Min() != 1)
            {
                return null;
            }

            foreach (int round in rounds)
            {
                List<Scoring.Seat> roundSeats = seats.Where(x => x.Round == round).ToList();
                if (roundSeats.Count != teamCount)
                {
                    return null;
                }

                HashSet<int> seenInRound = new HashSet<int>();
                foreach (var seat in roundSeats)
                {
                    if (seat.PairNS == seat.PairEW)
                    {
                        return null;
                    }

                    // If PairNS was already seen, PairEW is not added, but the method returns null
                    // either way.
                    if (!seenInRound.Add(seat.PairNS) || !seenInRound.Add(seat.PairEW))
                    {
                        return null;
                    }
                }
            }

            // Maps each pair id to its distinct opponents over all rounds, and the set sizes
            // become MinDegree and MaxDegree.
            var roundPartners = new Dictionary<int, HashSet<int>>();
            var playedBlocks = new HashSet<string>();
            foreach (Scoring.Seat seat in seats)
            {
                if (!roundPartners.ContainsKey(seat.PairNS))
                {
                    roundPartners[seat.PairNS] = new HashSet<int>();
                }

                if (!roundPartners.ContainsKey(seat.PairEW))
                {
                    roundPartners[seat.PairEW] = new HashSet<int>();
                }

                roundPartners[seat.PairNS].Add(seat.PairEW);
                roundPartners[seat.PairEW].Add(seat.PairNS);
                foreach (int id in new int[2] { seat.PairNS, seat.PairEW })
                {
                    // The key joins the pair id and LowBoard with a separator, so a pair starting
                    // on the same board in two rounds is rejected. Board ranges are compared only
                    // by their first board.
                    if (!playedBlocks.Add(id.ToString() + StringTable.Js() + seat.LowBoard.ToString()))
                    {
                        return null;
                    }
                }
            }

            // MaxSlot is the largest pair id, for example 14 for the generated 4-table schedules.
            // DistinctSlotCount is the number of different board groups used.
            return new FixtureEntry
            {
                TeamCount = teamCount,
                RoundCount = rounds.Count,
                DistinctSlotCount = seats.Select(x => x.LowBoard).Distinct().Count(),
                SlotCount = ids.Count,
                MaxSlot = ids.Max(),
                MinDegree = roundPartners.Values.Min(x => x.Count),
                MaxDegree = roundPartners.Values.Max(x => x.Count)
            };
        }

        /// <summary>
        /// Reads the run of digits just before the first nR marker, and a markerIndex of 0 or -1
        /// gives 0. Example: with 12 right before the marker, the backward walk stops at the first
        /// non-digit and returns 12. No digits leaves an empty substring, and too many digits
        /// overflow int; TryParse fails in both cases and 0 is returned.
        /// </summary>
        private static int ParseSourceCount(string name)
        {
            int markerIndex = name.IndexOf(StringTable.nR(), StringComparison.Ordinal);
            if (markerIndex <= 0)
            {
                return 0;
            }

            int digitStart = markerIndex;
            while (digitStart > 0 && char.IsDigit(name[digitStart - 1]))
            {
                digitStart--;
            }

            if (!int.TryParse(name.Substring(digitStart, markerIndex - digitStart), out var result))
            {
                return 0;
            }

            return result;
        }

        // ------------- Veri Modelleri -------------

        public class FixtureEntry
        {
            /// <summary>
            /// Set only for entries loaded from files. Generated entries leave it null and provide
            /// Generator instead.
            /// </summary>
            public string FilePath;
            public string FileKey;
            public string Category;
            public char Grade;
            public int TeamCount;
            public int RoundCount;
            public int DistinctSlotCount;
            public int SlotCount;
            public int MaxSlot;
            /// <summary>
            /// 0 means no source count, in which case Describe leaves the count out.
            /// </summary>
            public int Interval;
            /// <summary>
            /// The fewest and the most distinct opponents of any pair in the schedule.
            /// </summary>
            public int MinDegree;
            public int MaxDegree;
            public int Kind;            // UI sekme sırası
            /// <summary>
            /// Takes a boards-per-round value and returns a fresh schedule; it is null for
            /// file-based entries.
            /// </summary>
            public Func<int, List<Scoring.Seat>> Generator;
            public string CustomLabel;

            public string Describe()
            {
                // The interval text appears only when Interval is positive.
                string intervalText = (Interval > 0) ? StringTable.o() + Interval.ToString() + StringTable.Sy() : StringTable.R();
                return Category + StringTable.Ct() + this.RoundCount.ToString() + StringTable.SZ() + intervalText;
            }

            public override string ToString()
            {
                return Describe();
            }

            public string Label()
            {
                // A CustomLabel takes priority, and every generated entry sets one.
                if (!string.IsNullOrEmpty(CustomLabel)) return CustomLabel;
                string degreeText = (MinDegree == MaxDegree) ? MinDegree.ToString() : (MinDegree.ToString() + StringTable.Dj() + MaxDegree.ToString());
                int opponentCount = SlotCount - 1;
                // opponentCount is the number of other pairs. If even the least-connected pair
                // meets all of them, one fixed text is used; otherwise the text shows
                // opponentCount and the degree, given as one number or a min-max range.
                return ((MinDegree >= opponentCount) ? StringTable.sB() : (StringTable.Sz() + opponentCount.ToString() + StringTable.sA() + degreeText + StringTable.sa())) + StringTable.gm();
            }
        }
    }

    // ------------------------------------------------------------------
    //  Veritabanı Yardımcısı
    // ------------------------------------------------------------------
    public static class StorageManager
    {
        public static string GetRecentNamesPath()
        {
            // The path is rebuilt from AppPaths.DataRoot on every call.
            return Path.Combine(AppPaths.DataRoot, StringTable.nr());
        }

        public static List<string> LoadRecentNames()
        {
            // Trims each line, drops blank lines and duplicates (keeping the first occurrence) and
            // keeps at most 30. A missing file or any read error yields an empty list.
            try { if (File.Exists(GetRecentNamesPath())) return File.ReadAllLines(GetRecentNamesPath(), Encoding.UTF8).Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().Take(30).ToList(); } catch { }
            return new List<string>();
        }
        public static void SaveRecentNames(params string[] adlar)
        {
            try
            {
                List<string> liste = new List<string>();
                foreach (var name in adlar) if (!string.IsNullOrWhiteSpace(name)) liste.Add(name.Trim());
                // New names go first and stored ones after, so Distinct keeps each repeated name
                // at its newest position and Take(30) drops the oldest.
                liste.AddRange(LoadRecentNames());
                // The directory is created before writing, and new UTF8Encoding(true) writes a
                // byte order mark.
                Directory.CreateDirectory(Path.GetDirectoryName(GetRecentNamesPath())); File.WriteAllLines(GetRecentNamesPath(), liste.Distinct().Take(30), new UTF8Encoding(true));
            }
            catch (Exception ex) { Logger.LogMessage(StringTable.nS() + ex.Message); }
        }
        /// <summary>
        /// The seating rows and the labels below both read these constants, so the pair numbers
        /// stay in step.
        /// </summary>
        public const int Section1NSPair = 1;
        public const int Section1EWPair = 201;
        public const int Section2NSPair = 101;
        public const int Section2EWPair = 301;

        /// <summary>
        /// On success it returns true and leaves error null. On any failure it returns false with
        /// error set, and a failure after the copy also removes the target file. Input checks come
        /// first, then the template and target checks, and only then is any file written.
        /// </summary>
        public static bool TryCreateDatabase(string filePath, string title, string firstName, string secondName, int boardCount, out string error)
        {
            error = null;
            // A null name is replaced by StringTable.R() and then trimmed like any other name.
            firstName = (firstName ?? StringTable.R()).Trim();
            secondName = (secondName ?? StringTable.R()).Trim();
            if (firstName.Length == 0 || secondName.Length == 0)
            {
                error = StringTable.ns();
                return false;
            }

            // Names that are equal ignoring case under the current culture are refused.
            if (string.Equals(firstName, secondName, StringComparison.CurrentCultureIgnoreCase))
            {
                error = StringTable.nT();
                return false;
            }

            if (boardCount < 1 || boardCount > 99)
            {
                error = StringTable.nt();
                return false;
            }

            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.NR());
                if (!File.Exists(path))
                {
                    error = StringTable.nU() + path;
                    return false;
                }

                // An existing target is refused rather than overwritten.
                if (File.Exists(filePath))
                {
                    error = StringTable.NS() + filePath;
                    return false;
                }

                // The template is copied first and then filled in. File.Copy without an overwrite
                // flag also throws if the target already exists.
                File.Copy(path, filePath);
                using (OleDbConnection oleDbConnection = new OleDbConnection(StringTable.aZ() + OleDbProvider.ProviderName + StringTable.az() + filePath + StringTable.BA()))
                {
                    oleDbConnection.Open();
                    // All inserts share one transaction. On any failure it rolls back and
                    // rethrows, and the outer catch logs the error and deletes the copied file.
                    using (OleDbTransaction oleDbTransaction = oleDbConnection.BeginTransaction())
                    {
                        try
                        {
                            // The same statement runs twice, with ids 1 and 2 and different text
                            // values.
                            Execute(oleDbConnection, oleDbTransaction, StringTable.Ns(), 1, StringTable.aG(), 1, 0, 0, 1, 4, 1, DBNull.Value, 0);
                            Execute(oleDbConnection, oleDbTransaction, StringTable.Ns(), 2, StringTable.ag(), 1, 0, 0, 1, 4, 1, DBNull.Value, 0);
                            foreach (int section in new int[] { 1, 2 })
                            {
                                // Writes one row per section with identical settings.
                                Execute(oleDbConnection, oleDbTransaction, StringTable.NT(), section, 1, 1, 0, 2, 0, 0, 0, 1, DBNull.Value, DBNull.Value, false);
                            }

                            // The two rows seat pairs 1 (NS) and 201 (EW) in section 1, and 101 and
                            // 301 in section 2. The labels below must use the pair numbers of their
                            // own section.
                            Execute(oleDbConnection, oleDbTransaction, StringTable.Nt(), 1, 1, 1, Section1NSPair, Section1EWPair, 1, boardCount);
                            // The section 2 row has the same shape as section 1 but uses its own
                            // pair numbers, with boards 1 through boardCount.
                            Execute(oleDbConnection, oleDbTransaction, StringTable.Nt(), 2, 1, 1, Section2NSPair, Section2EWPair, 1, boardCount);
                            InsertLabel(oleDbConnection, oleDbTransaction, 1, StringTable.cE(), Section1NSPair, StringTable.nu());
                            InsertLabel(oleDbConnection, oleDbTransaction, 1, StringTable.ce(), Section1NSPair, firstName);
                            InsertLabel(oleDbConnection, oleDbTransaction, 1, StringTable.cF(), Section1EWPair, StringTable.nV());
                            InsertLabel(oleDbConnection, oleDbTransaction, 1, StringTable.cT(), Section1EWPair, secondName);
                            // Section 2 swaps the seats, putting the second name at NS and the
                            // first at EW. Each name still carries the same tag in both sections:
                            // nu for the first and nV for the second.
                            InsertLabel(oleDbConnection, oleDbTransaction, 2, StringTable.cE(), Section2NSPair, StringTable.nV());
                            InsertLabel(oleDbConnection, oleDbTransaction, 2, StringTable.ce(), Section2NSPair, secondName);
                            InsertLabel(oleDbConnection, oleDbTransaction, 2, StringTable.cF(), Section2EWPair, StringTable.nu());
                            InsertLabel(oleDbConnection, oleDbTransaction, 2, StringTable.cT(), Section2EWPair, firstName);
                            oleDbTransaction.Commit();
                        }
                        catch
                        {
                            oleDbTransaction.Rollback();
                            throw;
                        }
                    }
                }
                // Recent names are saved only after the commit succeeds, and SaveRecentNames
                // catches and logs its own errors.
                SaveRecentNames(firstName, secondName);
                Logger.LogInfo(StringTable.nv() + title + StringTable.NV() + filePath + StringTable.nW() + firstName + StringTable.Ct() + secondName + StringTable.o() + boardCount + StringTable.nw());
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.LogException(StringTable.nX(), ex);
                // Cleanup is best effort. A failed delete is ignored, so the caller sees the
                // original error.
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch
                {
                }

                return false;
            }
        }

        /// <summary>
        /// The argument order (section, 1, field, text, key) must match the placeholders of the nx
        /// statement.
        /// </summary>
        private static void InsertLabel(OleDbConnection connection, OleDbTransaction transaction, int section, string field, int key, string text)
        {
            Execute(connection, transaction, StringTable.nx(), section, 1, field, text, key);
        }

        private static void Execute(OleDbConnection connection, OleDbTransaction transaction, string sql, params object[] parametreler)
        {
            using (OleDbCommand oleDbCommand = new OleDbCommand(sql, connection, transaction))
            {
                foreach (object value in parametreler)
                {
                    // OLE DB text commands bind parameters by position rather than by name, so
                    // every parameter gets the same name and parametreler must follow the
                    // placeholder order in sql.
                    oleDbCommand.Parameters.AddWithValue(StringTable.l(), value);
                }

                oleDbCommand.ExecuteNonQuery();
            }
        }
    }
}
