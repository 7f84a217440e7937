/*
 * Builds a comma-separated standings and board-by-board report from an OLE DB database, and a
 * Tournament object that summarizes it. BuildReport uses one connection to make a ReportGroup for
 * each positive, non-excluded side id in the mapping query. LoadItemDetails and
 * ApplyReferenceItems then fill those groups' items, and each result record becomes a scored
 * ReportRow. DistributeShares compares scores on each board, gives every row two shares and adds
 * them to the groups, whose Percent is total value over total weight. WriteReport ranks the
 * groups, breaking two-way ties head to head, and writes both sections. LoadMappings and
 * SafeFileName stand apart from this flow.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using StringTables;

#pragma warning disable CS8602, CS8600, CS8629, CA1416

namespace App
{
    /// <summary>
    /// Holds no state between calls apart from the culture field; all working data lives in locals
    /// and in the private nested classes passed between the methods.
    /// </summary>
    public static class ReportBuilder
    {
        /// <summary>
        /// Every number in the report is formatted with this culture, so the decimal point is '.'
        /// whatever the machine's locale; FormatPercent then swaps that point for a comma.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Windows code page 1254, looked up by number on each access and used to read the mappings
        /// CSV.
        /// </summary>
        public static Encoding DefaultEncoding
        {
            get { return Encoding.GetEncoding(1254); }
        }

        /// <summary>
        /// Builds a code-to-value map from two sources: the database query first, then the newest
        /// CSV file for codes the database did not supply. Each source has its own try block, so a
        /// failure is logged and the other source still runs; if both fail, the map comes back
        /// empty.
        /// </summary>
        public static Dictionary<string, string> LoadMappings(string databasePath, string csvPath)
        {
            var mappings = new Dictionary<string, string>();
            try
            {
                if (!string.IsNullOrEmpty(databasePath) && File.Exists(databasePath))
                {
                    string connectionString = StringTable.aZ() + OleDbProvider.DiagnosticProviderName + StringTable.az() + databasePath + StringTable.BA();
                    using (OleDbConnection conn = new OleDbConnection(connectionString))
                    {
                        conn.Open();
                        using (var cmd = new OleDbCommand(StringTable.ok(), conn))
                        using (OleDbDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                // Column 0 is the code and column 1 a numeric kind. A kind that
                                // does not parse becomes 0 and, like any value other than 1 or 2,
                                // adds nothing; a repeated code keeps the value from its last row.
                                var code = Convert.ToString(rdr[0]).Trim();
                                int kind;
                                int.TryParse(Convert.ToString(rdr[1]), out kind);
                                if (code.Length > 0 && kind == 2) mappings[code] = StringTable.oL();
                                else if (code.Length > 0 && kind == 1) mappings[code] = StringTable.ol();
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Logger.LogException(StringTable.oM(), ex); }

            try
            {
                // FindLatestFile gets only the one configured path; a null result skips the CSV
                // step.
                var file = AppPaths.FindLatestFile(new string[] { csvPath });
                if (file != null)
                {
                    // Skip(1) drops the header line. Fields are split on ';' and a line needs at
                    // least six of them, with the code in the first and the kind in the sixth.
                    foreach (var line in File.ReadLines(file.FullName, DefaultEncoding).Skip(1))
                    {
                        var parts = line.Split(';');
                        if (parts.Length < 6) continue;
                        var code = parts[0].Trim();
                        // A code already set, by the database or by an earlier CSV line with a
                        // known kind, is left alone, so database values win over the file.
                        if (code.Length == 0 || mappings.ContainsKey(code)) continue;
                        var kind = parts[5].Trim().ToUpperInvariant();
                        if (kind == StringTable.cF()) mappings[code] = StringTable.oL();
                        else if (kind == StringTable.Dx()) mappings[code] = StringTable.ol();
                    }
                }
            }
            catch (Exception ex) { Logger.LogException(StringTable.om(), ex); }
            return mappings;
        }

        /// <summary>
        /// Reads everything through one connection, then filters, totals and writes outside it.
        /// Null maps become empty ones, so the lookups in LoadItemDetails need no null checks. The
        /// returned Tournament carries the group and row counts, the number of not-played records,
        /// the Match list and the full report text.
        /// </summary>
        public static Tournament BuildReport(string databasePath, Dictionary<string, string> nameMap, Dictionary<string, string> noteMap)
        {
            nameMap = nameMap ?? new Dictionary<string, string>();
            noteMap = noteMap ?? new Dictionary<string, string>();

            var groups = new Dictionary<int, ReportGroup>();

            var rows = new List<ReportRow>();
            var splitRows = new List<ReportRow>();
            var missingCount = 0;
            var pairedBoards = new List<Tuple<string, int>>();
            int maxBoard;
            double unit;
            Dictionary<int, double> percents;
            Tournament result;

            using (OleDbConnection conn = new OleDbConnection(StringTable.aZ() + OleDbProvider.DiagnosticProviderName + StringTable.az() + databasePath + StringTable.em()))
            {
                conn.Open();
                var titleMap = new Dictionary<string, string>();
                // Ids from the third column are excluded and never get a group; titleMap turns a
                // raw key into its display title.
                var excludedIds = new HashSet<int>();

                using (var cmd = new OleDbCommand(StringTable.oN(), conn))
                using (OleDbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        titleMap[Convert.ToString(rdr[0]).Trim()] = Convert.ToString(rdr[1]).Trim();
                        int id;
                        // Only ids that parse and are positive are excluded; 0 or text is ignored.
                        if (int.TryParse(Convert.ToString(rdr[2]), out id) && id > 0) excludedIds.Add(id);
                    }
                }

                // mapRows keeps key, level, weight and both ids of each mapping row for the side
                // lookup in LoadItemDetails; bothSides records title and weight for rows where
                // both sides are real.
                var mapRows = new List<int[]>();
                var bothSides = new List<Tuple<string, int>>();
                using (var cmd = new OleDbCommand(StringTable.on(), conn))
                using (OleDbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var key = Convert.ToString(rdr[0]).Trim();
                        var level = Convert.ToInt32(rdr[1]);
                        var weight = Convert.ToInt32(rdr[2]);
                        var firstId = Convert.ToInt32(rdr[3]);
                        var secondId = Convert.ToInt32(rdr[4]);
                        // A key without a title entry is shown as the key itself.
                        var title = titleMap.ContainsKey(key) ? titleMap[key] : key;

                        bool hasFirst = firstId > 0 && !excludedIds.Contains(firstId);
                        bool hasSecond = secondId > 0 && !excludedIds.Contains(secondId);

                        // The first mapping row that mentions an id fixes the group's title, level
                        // and subtitle; later rows for the same id change nothing. The two
                        // subtitles record which column the id came from.
                        if (hasFirst && !groups.ContainsKey(firstId))
                        {
                            groups[firstId] = new ReportGroup { GroupId = firstId, Title = title, Level = level, Subtitle = StringTable.oO() };
                        }
                        if (hasSecond && !groups.ContainsKey(secondId))
                        {
                            groups[secondId] = new ReportGroup { GroupId = secondId, Title = title, Level = level, Subtitle = StringTable.oo() };
                        }
                        // ParseInt turns a non-numeric key into 0, so all such keys share the 0
                        // entry in the side lookup.
                        mapRows.Add(new[] { ParseInt(key), level, weight, firstId, secondId });

                        if (hasFirst && hasSecond)
                        {
                            bothSides.Add(Tuple.Create(title, weight));
                        }
                        else if (hasFirst != hasSecond)
                        {
                            // A row with exactly one real side becomes one split row per board
                            // from column 5 to column 6. Example: start 3 and end 5 give boards 3,
                            // 4 and 5; a start of 0 or below, or an end before the start, gives
                            // none.
                            var start = ParseInt(Convert.ToString(rdr[5]));
                            var end = ParseInt(Convert.ToString(rdr[6]));
                            for (var board = start; start > 0 && board <= end; board++)
                            {
                                splitRows.Add(new ReportRow
                                {
                                    IsSplit = true,
                                    Board = board,
                                    ItemName = title,
                                    Code = level,
                                    Weight = weight,
                                    FirstId = hasFirst ? firstId : 0,
                                    SecondId = hasSecond ? secondId : 0,
                                });
                            }
                        }
                    }
                }

                // Both helpers need the groups built above and must run before scoring;
                // ApplyReferenceItems runs second, so its items replace those from LoadItemDetails
                // for each group it covers.
                pairedBoards = bothSides;
                LoadItemDetails(conn, groups, mapRows, nameMap, noteMap);
                ApplyReferenceItems(databasePath, groups);

                using (var cmd = new OleDbCommand(StringTable.oP(), conn))
                using (OleDbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var name = (Convert.ToString(rdr[StringTable.BY()]) ?? StringTable.R()).Trim();
                        var contract = (Convert.ToString(rdr[StringTable.Cm()]) ?? StringTable.R()).Trim();
                        // Records whose name starts with this prefix are only counted as not
                        // played and produce no row.
                        if (name.StartsWith(StringTable.ca(), StringComparison.OrdinalIgnoreCase))
                        {
                            missingCount++;
                            continue;
                        }
                        var key = Convert.ToString(rdr[StringTable.Bu()]).Trim();
                        var firstId = Convert.ToInt32(rdr[StringTable.BC()]);
                        var secondId = Convert.ToInt32(rdr[StringTable.Bc()]);
                        // When MatchesSide returns true the ids are swapped, so the first share
                        // and the sign of Score go to what the record held as the second id.
                        if (Importer.MatchesSide(Convert.ToString(rdr[StringTable.cY()]), rdr[StringTable.Cn()], firstId, secondId))
                        {
                            var tmp = firstId;
                            firstId = secondId;
                            secondId = tmp;
                        }
                        var row = new ReportRow
                        {
                            ItemName = titleMap.ContainsKey(key) ? titleMap[key] : key,
                            Code = Convert.ToInt32(rdr[StringTable.BV()]),
                            Weight = Convert.ToInt32(rdr[StringTable.Bb()]),
                            Board = Convert.ToInt32(rdr[StringTable.bc()]),
                            FirstId = firstId,
                            SecondId = secondId,
                        };
                        // Names with this prefix carry a ratio instead of a contract; ParseRatio's
                        // two values become the range, and a negative start drops the record.
                        // Range rows are left out of the board comparisons and are scored as a
                        // multiple of the unit instead.
                        if (name.StartsWith(StringTable.KR(), StringComparison.OrdinalIgnoreCase))
                        {
                            var ratio = Importer.ParseRatio(name);
                            if (ratio.Item1 < 0) continue;
                            row.IsRange = true;
                            row.RangeStart = ratio.Item1;
                            row.RangeEnd = ratio.Item2;
                            rows.Add(row);
                        }
                        else
                        {
                            // An empty contract, or the one value matched here, gives no row at
                            // all, unlike the blank categories below, which still get a row.
                            if (contract.Length == 0 || contract.Equals(StringTable.dT(), StringComparison.OrdinalIgnoreCase)) continue;
                            var side = (Convert.ToString(rdr[StringTable.cY()]) ?? StringTable.R()).Trim().ToUpperInvariant();
                            // The declarer is the first letter of the uppercased side, with a
                            // default letter when the side is empty.
                            var declarer = side.Length > 0 ? side.Substring(0, 1) : StringTable.cE();
                            var outcome = (Convert.ToString(rdr[StringTable.CN()]) ?? StringTable.R()).Trim();
                            // The category is the uppercased contract with one string removed;
                            // ComputeTricks reads its first character as the level.
                            var category = contract.ToUpperInvariant().Replace(StringTable.r(), StringTable.R());
                            // Blank contracts get a zero score, so they still take part in the
                            // board comparisons.
                            row.IsBlank = category == StringTable.DG() || category == StringTable.CO() || category == StringTable.Fy();
                            if (row.IsBlank)
                            {
                                row.Category = StringTable.op();
                                row.Score = 0;
                            }
                            else
                            {
                                row.Category = category.Replace(StringTable.Dq(), StringTable.cE());
                                row.Declarer = declarer;
                                // Score is worked out from board, raw contract, outcome and
                                // declarer. Its sign later picks the plus or minus column, and
                                // DistributeShares compares it as is for the first side and
                                // negated for the second.
                                row.Score = ScoreHttpServer.CalculateBridgeScore(row.Board, contract, outcome, declarer);
                                row.Tricks = ComputeTricks(category, outcome);
                                var remark = (Convert.ToString(rdr[StringTable.cW()]) ?? StringTable.R()).Trim().ToUpperInvariant();
                                // A non-empty remark is stored with one substring replaced; blank
                                // rows never set it.
                                if (remark.Length > 0) row.Remark = remark.Replace(StringTable.DZ(), StringTable.oQ());
                            }
                            rows.Add(row);
                        }
                    }
                }
            }

            var itemNames = new HashSet<string>(rows.Select(s => s.ItemName));
            // maxBoard is the largest number of two-sided mapping rows that share one weight,
            // counting only titles present in the result rows; it sets a floor for the per-board
            // count in DistributeShares. Example: weights 1, 1, 1 and 2 give counts 3 and 1, so 3;
            // with no such rows it is 0.
            maxBoard = pairedBoards.Where(itm => itemNames.Contains(itm.Item1)).GroupBy(s => s.Item2).Select(s => s.Count()).DefaultIfEmpty(0).Max();
            // Shares are computed before the filtering below, so a row whose ids lack a group
            // still counts in its board's comparisons but is not written out; DistributeShares
            // only credits groups it finds.
            unit = DistributeShares(rows, groups, maxBoard);
            // Regular rows need groups for both ids; split rows need one only for whichever id is
            // set.
            rows = rows.Where(o => groups.ContainsKey(o.FirstId) && groups.ContainsKey(o.SecondId)).ToList();
            splitRows = splitRows.Where(o => groups.ContainsKey(o.FirstId > 0 ? o.FirstId : o.SecondId)).ToList();
            // Percents are captured before any split row is credited, so split shares depend only
            // on regular rows.
            percents = groups.ToDictionary(kv => kv.Key, kv => kv.Value.Percent);

            foreach (var split in splitRows)
            {
                var group = groups[split.FirstId > 0 ? split.FirstId : split.SecondId];
                // A split row is credited with the group's current percentage of one unit, which
                // leaves that percentage unchanged. Example: 60 percent and a unit of 8 give a
                // share of 4.8 against a weight of 8. A group with no regular rows has Percent 0
                // and gets 0.
                split.Share = percents[group.GroupId] / 100d * unit;
                group.TotalValue += split.Share;
                group.TotalWeight += unit;
                group.Count++;
            }

            result = new Tournament();
            result.PairCount = groups.Count;
            result.ResultCount = rows.Count;
            result.NotPlayedCount = missingCount;
            // WriteReport also fills tournament.Matches while it writes, and its returned report
            // text is stored in Title.
            result.Title = WriteReport(groups.Values.ToList(), rows, splitRows, unit, result);

            return result;
        }

        /// <summary>
        /// Attaches labels, numbers and notes to the groups' items. The eight-column query is tried
        /// first; if it throws for any reason the other query is used and extended is cleared, so
        /// record[6] (group id) and record[7] (label) are then ignored.
        /// </summary>
        private static void LoadItemDetails(OleDbConnection conn, Dictionary<int, ReportGroup> groups, List<int[]> mapRows, Dictionary<string, string> nameMap, Dictionary<string, string> noteMap)
        {
            var extended = true;

            var query = StringTable.oq();
            var records = new List<object[]>();
            var sideIds = new Dictionary<string, int>();

            try
            {
                using (var cmd = new OleDbCommand(query, conn))
                using (OleDbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var values = new object[8];
                        rdr.GetValues(values);
                        records.Add(values);
                    }
                }
            }
            catch
            {
                extended = false;
                using (var cmd = new OleDbCommand(StringTable.oR(), conn))
                using (OleDbDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        var values = new object[8];
                        rdr.GetValues(values);
                        records.Add(values);
                    }
                }
            }
            // Mapping rows are taken in rising weight order and the first id per key, level and
            // side stays, so the lowest weight wins.
            foreach (var row in mapRows.OrderBy(m => m[2]))
            {
                var firstKey = row[0].ToString() + StringTable.cD() + row[1].ToString() + StringTable.@or();
                var secondKey = row[0].ToString() + StringTable.cD() + row[1].ToString() + StringTable.oS();
                if (row[3] > 0 && !sideIds.ContainsKey(firstKey)) sideIds[firstKey] = row[3];
                if (row[4] > 0 && !sideIds.ContainsKey(secondKey)) sideIds[secondKey] = row[4];
            }
            var best = new Dictionary<string, Tuple<int, int, object[]>>();
            foreach (var record in records)
            {
                var groupId = 0;
                // A record without a positive group id is matched through key, level and side
                // letter; records whose lookup fails are dropped.
                if (extended) int.TryParse(Convert.ToString(record[6]), out groupId);
                var side = (Convert.ToString(record[2]) ?? StringTable.R()).Trim().ToUpperInvariant();
                if (side.Length == 0) continue;
                // Only the first letter of the side is used, both for the lookup and for the item
                // key.
                side = side.Substring(0, 1);
                if (groupId <= 0)
                {
                    var key = ParseInt(Convert.ToString(record[0]));
                    int level;
                    int.TryParse(Convert.ToString(record[1]), out level);
                    var lookup = key.ToString() + StringTable.cD() + level.ToString() + StringTable.cD() + (side == StringTable.cE() || side == StringTable.ce() ? StringTable.oT() : StringTable.os());
                    if (!sideIds.TryGetValue(lookup, out groupId)) continue;
                }
                if (!groups.ContainsKey(groupId)) continue;
                int order;
                int.TryParse(Convert.ToString(record[5]), out order);
                // One record is kept per group and side letter. A later one replaces it only if it
                // is complete, meaning a number with digits or a non-blank label, and its order is
                // at least as high, so an incomplete record survives only when seen first. An
                // unparsable order counts as 0.
                var entryKey = groupId.ToString() + StringTable.cD() + side;
                var complete = HasDigits(Convert.ToString(record[3])) || !string.IsNullOrWhiteSpace(Convert.ToString(record[7]));
                Tuple<int, int, object[]> existing;
                if (!best.TryGetValue(entryKey, out existing) || (complete && order >= existing.Item2))
                    best[entryKey] = Tuple.Create(groupId, order, record);
            }
            // Ordinal key order fixes the order items are added; they are re-sorted by code at the
            // end.
            foreach (var pair in best.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                var record = pair.Value.Item3;
                var group = groups[pair.Value.Item1];
                var number = (Convert.ToString(record[3]) ?? StringTable.R()).Trim();
                // A number failing HasDigits is blanked, so it neither prints nor looks anything
                // up in the maps.
                if (!HasDigits(number)) number = StringTable.R();
                var label = extended ? (Convert.ToString(record[7]) ?? StringTable.R()).Trim() : StringTable.R();
                // Label priority: the record's own label, cleaned; else the nameMap entry for the
                // number, used as stored; else the raw name, cleaned, unless it starts with the
                // excluded prefix; else empty.
                if (string.IsNullOrEmpty(label))
                {
                    var rawName = (Convert.ToString(record[4]) ?? StringTable.R()).Trim();
                    if (number.Length > 0 && nameMap.ContainsKey(number)) label = nameMap[number];
                    else if (rawName.Length > 0 && !rawName.StartsWith(StringTable.eV())) label = CleanLabel(rawName);
                }
                else { label = CleanLabel(label); }
                group.Items.Add(new ItemDetail()
                {
                    Code = Convert.ToString(record[2]).Trim().ToUpperInvariant().Substring(0, 1),
                    Label = label,
                    Number = number,
                    Note = number.Length > 0 && noteMap.ContainsKey(number) ? noteMap[number] : StringTable.Dj(),
                });
            }
            // Items end up ordered by code letter with ordinal comparison.
            foreach (var group in groups.Values) group.Items = group.Items.OrderBy(d => d.Code, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// For each group with at least two cached entries, replaces its items with the first two.
        /// The subtitle prefix picks which pair of codes is used, and an Ordinal of 2 or 1 sets the
        /// same notes LoadMappings gives kinds 2 and 1. A null index leaves every group untouched.
        /// </summary>
        private static void ApplyReferenceItems(string databasePath, Dictionary<int, ReportGroup> groups)
        {
            var index = PageCache.LoadIndex(databasePath);
            if (index == null) return;
            foreach (var kv in index)
            {
                ReportGroup group;
                if (kv.Value.Count < 2 || !groups.TryGetValue(kv.Key, out group)) continue;
                var codes = (group.Subtitle ?? StringTable.R()).StartsWith(StringTable.cF(), StringComparison.OrdinalIgnoreCase) || (group.Subtitle ?? StringTable.R()).StartsWith(StringTable.cT(), StringComparison.OrdinalIgnoreCase)
                    ? new string[] { StringTable.cF(), StringTable.cT() }
                    : new string[] { StringTable.cE(), StringTable.ce() };
                group.Items = kv.Value.Take(2).Select((s, i) => new ItemDetail { Code = codes[i], Label = CleanLabel(s.Label), Number = HasDigits(s.Detail) ? s.Detail : StringTable.R(), Note = s.Ordinal == 2 ? StringTable.oL() : s.Ordinal == 1 ? StringTable.ol() : StringTable.Dj() }).ToList();
            }
        }

        private static string CleanLabel(string value)
        {
            // Applies two regex replacements and one plain removal, trims, then normalizes the
            // result with NameFormatter; all pattern strings come from the table.
            return NameFormatter.NormalizeFullName(Regex.Replace(Regex.Replace(value, StringTable.ev(), StringTable.R()).Replace(StringTable.Dj(), StringTable.R()).Trim(), StringTable.eW(), StringTable.r()));
        }

        /// <summary>
        /// True only for a non-blank value that contains at least one digit and is not, once
        /// trimmed, the one excluded string.
        /// </summary>
        private static bool HasDigits(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (value.Trim() == StringTable.CW()) return false;
            return value.Any(char.IsDigit);
        }

        /// <summary>
        /// Null, blank or non-numeric text yields 0, which callers read as no key, no id or no
        /// board.
        /// </summary>
        private static int ParseInt(string value)
        {
            int number;
            if (!int.TryParse((value ?? StringTable.R()).Trim(), out number)) return 0;
            return number;
        }

        /// <summary>
        /// Works out the number of tricks taken from the contract level. The level plus 6 is the
        /// book target. Example: a level of 4 and an outcome of one extra trick give 11. A number
        /// in the outcome is used as it is. Anything that cannot be parsed gives the empty trick count.
        /// </summary>
        private static string ComputeTricks(string category, string outcome)
        {
            outcome = (outcome ?? StringTable.R()).Trim().Replace(StringTable.r(), StringTable.R());
            // The level is the first character of the category, and only a digit there gets a
            // trick count.
            if (category.Length == 0 || !char.IsDigit(category[0])) return StringTable.Dj();
            // Character arithmetic: '4' - '0' is 4, so the target is 10.
            var level = category[0] - '0';
            int tricks;
            // The two prefixed forms add or subtract the number after the first character.
            // Example: level 3 with 2 after the adding prefix gives 11; with 1 after the
            // subtracting prefix it gives 8.
            if (outcome == StringTable.Di()) tricks = level + 6;
            else if (outcome.StartsWith(StringTable.DJ()) && int.TryParse(outcome.Substring(1), out tricks)) tricks = level + 6 + tricks;
            else if (outcome.StartsWith(StringTable.Dj()) && int.TryParse(outcome.Substring(1), out tricks)) tricks = level + 6 - tricks;
            else if (!int.TryParse(outcome, out tricks)) return StringTable.Dj();
            return tricks.ToString(Invariant);
        }

        /// <summary>
        /// Gives every regular row a share per side out of a common unit and adds the shares to the
        /// groups. Rows on one board are compared in pairs: 2 for each lower opposing score, 1 for
        /// each equal one. Example: scores 100, 50, 50 and -20 give the first side 6, 3, 3 and 0
        /// and the second side 0, 3, 3 and 6.
        /// </summary>
        private static double DistributeShares(List<ReportRow> rows, Dictionary<int, ReportGroup> groups, int minCount)
        {
            var byBoard = rows.Where(r => !r.IsRange).GroupBy(r => r.Board).ToList();
            var maxCount = Math.Max(minCount, byBoard.Count == 0 ? 0 : byBoard.Max(g => g.Count()));
            // The unit is twice one less than the largest board count, with minCount as a floor: 5
            // rows give 8. A count of 0 or 1 would give 0 or less, so 2 is used instead.
            var unit = (maxCount - 1) * 2d;
            if (unit <= 0) unit = 2d;
            foreach (var board in byBoard)
            {
                var boardRows = board.ToList();
                var count = boardRows.Count;
                foreach (var row in boardRows)
                {
                    if (count == 1)
                    {
                        // A lone row on a board has nothing to compare with and gets half the unit
                        // on both sides.
                        row.ShareFirst = unit / 2;
                        row.ShareSecond = unit / 2;
                        continue;
                    }
                    var first = 0d;
                    var second = 0d;
                    foreach (var other in boardRows)
                    {
                        if (row == other) continue;
                        if (row.Score > other.Score) first += 2; else if (row.Score == other.Score) ++first;
                        // The second side's score is the negated Score, so the comparison runs
                        // the other way for that side.
                        if (-row.Score > -other.Score) second += 2; else if (-row.Score == -other.Score) ++second;
                    }
                    // Boards with fewer rows than the largest count are scaled up by ScaleScore.
                    row.ShareFirst = ScaleScore(first, count, maxCount);
                    row.ShareSecond = ScaleScore(second, count, maxCount);
                }
            }
            foreach (var row in rows.Where(r => r.IsRange))
            {
                // Range rows take the unit times each ratio value and are then credited to groups
                // like any other row.
                row.ShareFirst = unit * row.RangeStart;
                row.ShareSecond = unit * row.RangeEnd;
            }
            foreach (var row in rows)
            {
                // Each side adds its share and one full unit of weight, so Percent is the share
                // total as a percentage of one unit per counted row. Rows with a zero or unknown
                // id add nothing to that side.
                if (row.FirstId > 0 && groups.TryGetValue(row.FirstId, out var firstGroup))
                {
                    firstGroup.TotalValue += row.ShareFirst;
                    firstGroup.TotalWeight += unit;
                    firstGroup.Count++;
                }
                if (row.SecondId > 0 && groups.TryGetValue(row.SecondId, out var secondGroup))
                {
                    secondGroup.TotalValue += row.ShareSecond;
                    secondGroup.TotalWeight += unit;
                    secondGroup.Count++;
                }
            }
            return unit;
        }

        /// <summary>
        /// Scales a score from a board with fewer rows up to the largest count. Example: score 2,
        /// count 3, maxCount 5 gives (2 + 1) * 5 / 3 - 1 = 4. Full boards and counts below 1 are
        /// returned unchanged.
        /// </summary>
        private static double ScaleScore(double score, int count, int maxCount)
        {
            if (count >= maxCount || count < 1) return score;
            return (score + 1) * maxCount / count - 1;
        }

        /// <summary>
        /// Writes the standings section, then the board section, and adds one Match to the
        /// tournament for each ranked group.
        /// </summary>
        private static string WriteReport(List<ReportGroup> groups, List<ReportRow> rows, List<ReportRow> splitRows, double unit, Tournament tournament)
        {
            bool IsWhole(double value) { return Math.Abs(value - Math.Round(value)) < 1e-9; }

            // If any total or share has a fractional part, every value goes through the
            // one-decimal branch of Format; otherwise all are rounded to whole numbers.
            var useDecimals = groups.Any(g => !IsWhole(g.TotalValue)) || rows.Any(r => !IsWhole(r.ShareFirst) || !IsWhole(r.ShareSecond)) ||
                              splitRows.Any(r => !IsWhole(r.Share));

            string Format(double value)
            {
                if (!useDecimals) return Math.Round(value).ToString(StringTable.CW(), Invariant);
                // The 1e-9 nudge lets a value stored just under a midpoint such as 2.25 round up,
                // away from zero.
                return Math.Round(value + 1e-9, 1, MidpointRounding.AwayFromZero).ToString(StringTable.eQ(), Invariant);
            }

            var report = new StringBuilder();
            // Rounding to nine places keeps float noise from splitting equal percentages; GroupId
            // orders the equal ones.
            var standings = groups.OrderByDescending(g => Math.Round(g.Percent, 9)).ThenBy(g => g.GroupId).ToList();
            var ranked = new List<Tuple<ReportGroup, int, int, string>>();
            var rank = 1;
            var index = 0;
            while (index < standings.Count)
            {
                var last = index;
                // A tie run takes the following groups whose Percent lies within 1e-9 of the run's
                // first group.
                while (last + 1 < standings.Count && Math.Abs(standings[last + 1].Percent - standings[index].Percent) < 1e-9)
                    last++;
                var tieCount = last - index + 1;
                if (tieCount == 1)
                {
                    // Item2 is the rank, Item3 the last rank of a shared range (0 when not
                    // shared), Item4 the tie marker printed.
                    ranked.Add(Tuple.Create(standings[index], rank, 0, StringTable.Dj()));
                    rank += tieCount;
                    index = last + 1;
                    continue;
                }

                var resolved = false;
                // Only a two-way tie is broken: their head-to-head rows, in either id order, are
                // summed per group, taking ShareFirst where the group is first and ShareSecond
                // where it is second.
                if (tieCount == 2)
                {
                    var first = standings[index];
                    var second = standings[index + 1];
                    var headToHead = rows.Where(r => r.FirstId == first.GroupId && r.SecondId == second.GroupId || r.FirstId == second.GroupId && r.SecondId == first.GroupId).ToList();
                    if (headToHead.Count > 0)
                    {
                        var firstSum = headToHead.Sum(r => r.FirstId == first.GroupId ? r.ShareFirst : r.ShareSecond);
                        var secondSum = headToHead.Sum(r => r.FirstId == second.GroupId ? r.ShareFirst : r.ShareSecond);
                        if (Math.Abs(firstSum - secondSum) > 0.000000001)
                        {
                            var winner = firstSum > secondSum ? first : second;
                            var loser = firstSum > secondSum ? second : first;
                            // The winner keeps the rank and the loser takes the next one; both get
                            // a marker instead of a range.
                            ranked.Add(Tuple.Create(winner, rank, 0, StringTable.dD()));
                            ranked.Add(Tuple.Create(loser, rank + 1, 0, StringTable.CW()));
                            resolved = true;
                        }
                    }
                }
                if (!resolved)
                {
                    // Unbroken ties, including every tie of three or more, share a rank range and
                    // show their percentage. Example: three groups tied after rank 1 all get 2 to
                    // 4.
                    for (var i = index; i <= last; i++) ranked.Add(Tuple.Create(standings[i], rank, rank + tieCount - 1, FormatPercent(standings[i].Percent)));
                }
                // The rank advances by the tie size in every case, so the group after that example
                // is ranked 5.
                rank += tieCount;
                index = last + 1;
            }

            report.Append(StringTable.ot()).Append(StringTable.hZ());
            foreach (var entry in ranked)
            {
                var group = entry.Item1;
                var total = Format(group.TotalValue);
                // The percentage is rounded to two places, away from zero.
                var percent = Math.Round(group.Percent + 1e-9, 2, MidpointRounding.AwayFromZero).ToString(StringTable.FD(), Invariant);
                // Non-empty labels are joined, and any quote string inside is replaced before the
                // whole is wrapped in quotes.
                var labels = string.Join(StringTable.Ct(), group.Items.Select(s => s.Label).Where(s => s.Length > 0));
                tournament.Matches.Add(new Match()
                {
                    PairNumber = group.GroupId,
                    Rank = entry.Item2,
                    Seats = group.Count,
                    Section = group.Title,
                    Side = group.Subtitle,
                    Percent = group.Percent,
                    Notes = group.Items.Select(s => new MatchNote { Kind = s.Code, Text = s.Label, Source = s.Number }).ToList(),
                });

                // Column order: rank, range end, group id, title, level, subtitle, total, percent,
                // tie marker, labels, count, then number and note of the first two items.
                report.Append(entry.Item2.ToString(Invariant)).Append(',')
                    .Append(entry.Item3 > 0 ? entry.Item3.ToString(Invariant) : StringTable.Dj()).Append(',')
                    .Append(group.GroupId.ToString(Invariant)).Append(',')
                    .Append('"').Append(group.Title).Append(StringTable.oU()).Append(group.Level.ToString(Invariant)).Append(',')
                    .Append('"').Append(group.Subtitle).Append(StringTable.oU()).Append(total).Append(',')
                    .Append(percent).Append(',')
                    .Append(entry.Item4 == StringTable.Dj() ? StringTable.Dj() : StringTable.ai() + entry.Item4 + StringTable.ai()).Append(',')
                    .Append(labels.Length > 0 ? StringTable.ai() + labels.Replace(StringTable.ai(), StringTable.aJ()) + StringTable.ai() : StringTable.Dj()).Append(',')
                    .Append(group.Count.ToString(Invariant)).Append(',')
                    .Append(QuotedItem(group, 0, s => s.Number)).Append(',')
                    .Append(QuotedItem(group, 1, s => s.Number)).Append(',')
                    .Append(QuotedItem(group, 0, s => s.Note)).Append(',')
                    .Append(QuotedItem(group, 1, s => s.Note)).Append(StringTable.hZ());
            }

            report.Append(StringTable.ou()).Append(StringTable.hZ());
            // Regular rows are sorted by board, first share descending, then first id; split rows
            // follow with a second key of 1. The final OrderBy is stable, so within a board the
            // regular rows keep that order and split rows come after them.
            var ordered = rows.OrderBy(r => r.Board).ThenByDescending(r => Math.Round(r.ShareFirst, 9)).ThenBy(r => r.FirstId)
                .Select(r => new SortKey<int, int, ReportRow>(r.Board, 0, r))
                .Concat(splitRows.Select(r => new SortKey<int, int, ReportRow>(r.Board, 1, r)))
                .OrderBy(t => t.Board).ThenBy(t => t.Sira).ToList();
            foreach (var item in ordered)
            {
                var row = item.Row;
                if (row.IsSplit)
                {
                    var share = row.Share;
                    // The percentage is the share over one unit: 4.8 of 8 prints as 60.
                    var sharePercent = Math.Round(share / unit * 100d + 1e-9, MidpointRounding.AwayFromZero).ToString(StringTable.CW(), Invariant);
                    // Only the side that is set gets its id, share and percentage; the other
                    // side's columns stay empty.
                    var isFirst = row.FirstId > 0;
                    report.Append(row.Board.ToString(Invariant)).Append(',')
                        .Append('"').Append(row.ItemName).Append(StringTable.oU()).Append(row.Code.ToString(Invariant)).Append(',')
                        .Append(row.Weight.ToString(Invariant)).Append(',')
                        .Append(isFirst ? row.FirstId.ToString(Invariant) : StringTable.Dj()).Append(',')
                        .Append(isFirst ? StringTable.Dj() : row.SecondId.ToString(Invariant)).Append(',')
                        .Append(StringTable.oV())
                            .Append(isFirst ? Format(share) : StringTable.Dj()).Append(',')
                            .Append(isFirst ? StringTable.Dj() : Format(share)).Append(',')
                            .Append(isFirst ? sharePercent : StringTable.Dj()).Append(',')
                            .Append(isFirst ? StringTable.Dj() : sharePercent).Append(StringTable.hZ());
                    continue;
                }
                var plus = StringTable.Dj(); var minus = StringTable.Dj();
                // Range rows print no score; the others put Score in the plus or minus column by
                // sign, with minus shown as a positive number.
                if (!row.IsRange)
                {
                    // Zero scores are printed in the plus column.
                    if (row.Score >= 0) plus = StringTable.ai() + row.Score.ToString(Invariant) + StringTable.ai();
                    else minus = StringTable.ai() + (-row.Score).ToString(Invariant) + StringTable.ai();
                }
                // Column order: board, item name, code, weight, both ids, category, declarer,
                // tricks, remark, plus, minus, both shares and both share percentages, where
                // ShareFirst 6 of unit 8 prints as 75.
                report.Append(row.Board.ToString(Invariant)).Append(',')
                    .Append('"').Append(row.ItemName).Append(StringTable.oU()).Append(row.Code.ToString(Invariant)).Append(',')
                    .Append(row.Weight.ToString(Invariant)).Append(',')
                    .Append(row.FirstId.ToString(Invariant)).Append(',')
                    .Append(row.SecondId.ToString(Invariant)).Append(',')
                    .Append(row.IsRange ? StringTable.Dj() : row.Category).Append(',')
                    .Append(row.IsRange ? StringTable.Dj() : row.Declarer).Append(',')
                    .Append(row.IsRange || row.IsBlank ? StringTable.Dj() : row.Tricks).Append(',')
                    .Append(row.IsRange || row.IsBlank ? StringTable.Dj() : row.Remark).Append(',')
                    .Append(plus).Append(',')
                    .Append(minus).Append(',')
                    .Append(Format(row.ShareFirst)).Append(',')
                    .Append(Format(row.ShareSecond)).Append(',')
                    .Append(Math.Round(row.ShareFirst / unit * 100d + 1e-9, MidpointRounding.AwayFromZero).ToString(StringTable.CW(), Invariant)).Append(',')
                    .Append(Math.Round(row.ShareSecond / unit * 100d + 1e-9, MidpointRounding.AwayFromZero).ToString(StringTable.CW(), Invariant)).Append(StringTable.hZ());
            }
            return report.ToString();
        }

        /// <summary>
        /// Returns the chosen field of the item at that position in quotes, or the empty table
        /// string when the group has fewer items or the value is empty.
        /// </summary>
        private static string QuotedItem(ReportGroup group, int position, Func<ItemDetail, string> selector)
        {
            if (position >= group.Items.Count) return StringTable.Dj();
            var value = selector(group.Items[position]);
            return !string.IsNullOrEmpty(value) && value != StringTable.Dj() ? StringTable.ai() + value + StringTable.ai() : StringTable.Dj();
        }

        /// <summary>
        /// Used for tie markers: rounded to one decimal place, away from zero, with the invariant
        /// '.' turned into ','.
        /// </summary>
        private static string FormatPercent(double value)
        {
            return Math.Round(value + 1e-9, 1, MidpointRounding.AwayFromZero).ToString(StringTable.eQ(), Invariant).Replace('.', ',');
        }

        /// <summary>
        /// Turns a path into a file name: extension dropped, each character the platform reports as
        /// invalid replaced by '_', then trimmed; null or an empty result gives the default name.
        /// </summary>
        public static string SafeFileName(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path ?? StringTable.R()) ?? StringTable.R();
            foreach (var invalid in Path.GetInvalidFileNameChars())
                name = name.Replace(invalid, '_');
            name = name.Trim();
            return name.Length == 0 ? StringTable.Jx() : name;
        }

        /// <summary>
        /// One result on a board or, with IsSplit, one board of a one-sided mapping row. Share is
        /// used only by split rows; ShareFirst and ShareSecond by all the rest.
        /// </summary>
        private class ReportRow
        {
            public int Board, Weight, Code, FirstId, SecondId;
            public string ItemName = StringTable.R();
            public string Category = StringTable.Dj();
            public string Declarer = StringTable.Dj();
            public string Tricks = StringTable.Dj();
            public string Remark = StringTable.Dj();
            public bool IsBlank, IsRange, IsSplit;
            public int Score;
            public double RangeStart, RangeEnd, ShareFirst, ShareSecond, Share;
        }

        /// <summary>
        /// One labelled entry of a group; Code is a single side letter or one of the reference
        /// codes.
        /// </summary>
        private class ItemDetail
        {
            public string Code = StringTable.R(), Label = StringTable.R(), Number = StringTable.R(), Note = StringTable.Dj();
        }

        /// <summary>
        /// A scored group keyed by GroupId; TotalValue and TotalWeight grow as rows and split rows
        /// are credited to it.
        /// </summary>
        private class ReportGroup
        {
            public int GroupId, Level;
            public string Title = StringTable.R(), Subtitle = StringTable.R();
            public List<ItemDetail> Items = new List<ItemDetail>();
            public double TotalValue, TotalWeight;
            public int Count;
            /// <summary>
            /// Example: TotalValue 30 over TotalWeight 40 gives 75; a group with no weight gives 0.
            /// </summary>
            public double Percent => TotalWeight > 0d ? TotalValue / TotalWeight * 100d : 0d;
        }
    }
}
