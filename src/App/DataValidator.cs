/*
 * Checks a data file against its own range definitions and builds a ValidationReport of findings.
 * Validate reads three query results over one OLE DB connection: ranges, field rows and an
 * optional set of attendance records. It then asks Importer whether the file is a workbook, merges
 * counts from PageCache for other files, and hands everything to Analyze. Analyze deduplicates the
 * rows, runs a fixed series of checks that each append Finding entries through one shared helper,
 * and finally sorts the findings. A read failure leaves Succeeded false with the exception
 * message. Switch.Off findings count as errors and Switch.On findings as warnings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using StringTables;

namespace App
{
    /// <summary>
    /// One validation result. Most checks store a row's Level in Row, its Position in Column and
    /// its Sequence in Length, so these fields carry those values.
    /// </summary>
    public class Finding
    {
        public string Code = StringTable.R();
        public string Subject = StringTable.R();
        public Switch Severity;
        public int Row;
        public int Column;
        public int Length;
        public string Message = StringTable.R();

        /// <summary>
        /// Joins Code, Subject, Row, Column, Length and Message in that order, separated by
        /// StringTable.cD(), giving the one-line form that Summary collects.
        /// </summary>
        public string Format
        {
            get
            {
                return Code
                    + StringTable.cD() + this.Subject
                    + StringTable.cD() + Row.ToString()
                    + StringTable.cD() + Column.ToString()
                    + StringTable.cD() + this.Length.ToString()
                    + StringTable.cD() + Message;
            }
        }
    }

    /// <summary>
    /// Result of one Validate call; Succeeded stays false when reading the file throws, and
    /// Findings holds what Analyze appended, already sorted.
    /// </summary>
    public class ValidationReport
    {
        public string FilePath = StringTable.R();
        public bool Succeeded;
        public string ErrorMessage = StringTable.R();
        public DateTime CreatedAt = DateTime.Now;
        public List<Finding> Findings = new List<Finding>();
        /// <summary>
        /// ValidRowCount is the summed span size of usable ranges; RecordCount is the number of
        /// field rows left after deduplication; both are set only when Analyze runs.
        /// </summary>
        public int ValidRowCount;
        public int RecordCount;

        /// <summary>
        /// Counts Switch.Off findings, the same severity that Summary includes; WarningCount counts
        /// Switch.On.
        /// </summary>
        public int ErrorCount()
        {
            return Findings.Count(f => f.Severity == Switch.Off);
        }

        public int WarningCount
        {
            get { return Findings.Count(f => f.Severity == Switch.On); }
        }

        public string Summary
        {
            get
            {
                // Formats only Switch.Off findings, sorts the formatted strings and joins them
                // with StringTable.em(), so warnings never appear here.
                return string.Join(StringTable.em(), Findings.Where(f => f.Severity == Switch.Off).Select(f => f.Format).OrderBy(s => s));
            }
        }
    }

    public static class DataValidator
    {
        public static volatile ValidationReport CurrentReport;

        /// <summary>
        /// Always returns a report: Succeeded false with ErrorMessage when opening or reading
        /// throws, Succeeded true with no findings when there are no ranges, and otherwise the full
        /// analysis.
        /// </summary>
        public static ValidationReport Validate(string filePath)
        {
            ValidationReport report = new ValidationReport { FilePath = filePath };
            List<RangeEntry> ranges = new List<RangeEntry>();
            List<FieldRow> rows = new List<FieldRow>();
            // Maps a number to how many of its attendance records count as present; a number seen
            // only with absent records still becomes a key, with count 0.
            Dictionary<int, int> attendance = new Dictionary<int, int>();
            bool isWorkbook = false;
            try
            {
                // The connection string is assembled from StringTable pieces around the provider
                // name and the file path; the using block closes the connection before
                // Importer.IsValidWorkbook is called.
                using (OleDbConnection connection = new OleDbConnection(StringTable.aZ() + OleDbProvider.DiagnosticProviderName + StringTable.az() + filePath + StringTable.BA()))
                {
                    connection.Open();
                    // Columns are read by position: table name, revision, number, minimum,
                    // maximum, range start and range end; ReadInt turns nulls and non-integers
                    // into 0.
                    using (OleDbCommand rangeCommand = new OleDbCommand(StringTable.ov(), connection))
                    using (OleDbDataReader rangeReader = rangeCommand.ExecuteReader())
                        while (rangeReader.Read())
                            ranges.Add(new RangeEntry
                            {
                                TableName = ReadString(rangeReader[0]),
                                Revision = ReadInt(rangeReader[1]),
                                Number = ReadInt(rangeReader[2]),
                                Minimum = ReadInt(rangeReader[3]),
                                Maximum = ReadInt(rangeReader[4]),
                                RangeStart = ReadInt(rangeReader[5]),
                                RangeEnd = ReadInt(rangeReader[6])
                            });
                    // RowId lets Analyze keep the latest copy of duplicate rows; DataType is
                    // uppercased here, and the side prefix checks in Analyze rely on that.
                    using (OleDbCommand rowCommand = new OleDbCommand(StringTable.oW(), connection))
                    using (OleDbDataReader rowReader = rowCommand.ExecuteReader())
                        while (rowReader.Read())
                            rows.Add(new FieldRow
                            {
                                RowId = ReadInt(rowReader[0]),
                                TableName = ReadString(rowReader[1]),
                                Level = ReadInt(rowReader[2]),
                                Position = ReadInt(rowReader[3]),
                                Sequence = ReadInt(rowReader[4]),
                                Start = ReadInt(rowReader[5]),
                                End = ReadInt(rowReader[6]),
                                Weight = ReadInt(rowReader[7]),
                                DataType = ReadString(rowReader[8]).ToUpperInvariant(),
                                Name = ReadString(rowReader[9]),
                                Format = ReadString(rowReader[10]),
                                Status = ReadString(rowReader[11])
                            });
                    // The attendance query is optional: any failure discards the partial counts,
                    // so only PageCache counts, if any, reach the attendance check.
                    try
                    {
                        using (OleDbCommand attendanceCommand = new OleDbCommand(StringTable.ow(), connection))
                        using (OleDbDataReader attendanceReader = attendanceCommand.ExecuteReader())
                            while (attendanceReader.Read())
                            {
                                int number = ReadInt(attendanceReader[0]);
                                // Non-positive numbers are skipped entirely, so they never become
                                // keys.
                                if (number <= 0)
                                    continue;
                                string first = ReadString(attendanceReader[1]);
                                string second = ReadString(attendanceReader[2]);
                                bool present = (first != StringTable.R() && first != StringTable.CW())
                                           || (second != StringTable.R() && second != StringTable.CX() && !second.Contains(StringTable.Cw()));
                                // The key is created even for an absent record, so that number is
                                // known with a count of 0.
                                if (!attendance.ContainsKey(number))
                                    attendance[number] = 0;
                                if (present)
                                    attendance[number]++;
                            }
                    }
                    catch
                    {
                        attendance.Clear();
                    }
                }
                // Inside the try, so a failure here is reported the same way as a query failure.
                isWorkbook = Importer.IsValidWorkbook(filePath);
            }
            catch (Exception ex)
            {
                report.ErrorMessage = ex.Message;
                Logger.LogMessage(StringTable.oX() + filePath + StringTable.mq() + ex.Message);
                return report;
            }

            // From here on the read succeeded; with an empty range list Analyze is not run, so
            // there are no findings and both counts stay 0.
            report.Succeeded = true;
            if (ranges.Count == 0)
                return report;

            // Workbook files skip the cache index. For other files, an index list longer than the
            // queried count replaces it; e.g. a query count of 1 with 3 index items gives 3, while
            // a count of 2 with 1 item stays 2.
            Dictionary<int, List<ReferenceItem>> index = isWorkbook ? null : PageCache.LoadIndex(filePath);
            if (index != null)
                foreach (KeyValuePair<int, List<ReferenceItem>> entry in index)
                {
                    attendance.TryGetValue(entry.Key, out var known);
                    if (entry.Value.Count > known)
                        attendance[entry.Key] = entry.Value.Count;
                }

            Analyze(report, ranges, rows, attendance, isWorkbook);
            return report;
        }

        /// <summary>
        /// Runs the checks in a fixed order on one deduplicated row list; each check only appends
        /// findings, and the final sort decides the order callers see.
        /// </summary>
        private static void Analyze(ValidationReport report, List<RangeEntry> ranges, List<FieldRow> rows, Dictionary<int, int> attendance, bool isWorkbook)
        {
            // Shared by every check. Most callers pass Level, Position and Sequence as row, column
            // and length; the missing-sequence check passes Revision, Number and the first missing
            // sequence, and the attendance check passes zeros.
            Action<Switch, string, string, int, int, int, string> add = (severity, findingCode, subject, rowNumber, columnNumber, lengthValue, text) =>
            {
                report.Findings.Add(new Finding
                {
                    Severity = severity,
                    Code = findingCode,
                    Subject = subject,
                    Row = rowNumber,
                    Column = columnNumber,
                    Length = lengthValue,
                    Message = text
                });
            };
            // Keeps one row per table, level, position and sequence: the one with the highest
            // RowId. E.g. ids 7 and 12 for the same key leave only 12, so no later check reports a
            // slot twice.
            rows = rows.GroupBy(f => f.TableName + StringTable.gG() + f.Level + StringTable.gG() + f.Position + StringTable.gG() + f.Sequence)
                   .Select(g => g.OrderByDescending(f => f.RowId).First()).ToList();
            // Keyed by table, revision and number, so a later range with the same key replaces an
            // earlier one; rows look ranges up with Level in the revision place and Position in
            // the number place.
            var rangeByKey = new Dictionary<string, RangeEntry>();
            foreach (RangeEntry range in ranges)
                rangeByKey[range.TableName + StringTable.gG() + range.Revision + StringTable.gG() + range.Number] = range;
            report.RecordCount = rows.Count;
            // Counts every range in the list, duplicates included, whose minimum and maximum are
            // positive and whose end is not before its start; e.g. a span of 1 to 24 adds 24.
            report.ValidRowCount = ranges.Where(r => r.Minimum > 0 && r.Maximum > 0 && r.RangeEnd >= r.RangeStart).Sum(r => r.RangeEnd - r.RangeStart + 1);

            // Only the first failing case is reported per row, in this order: no matching range, a
            // zero minimum or maximum, a sequence outside the span, then start or end differing
            // from minimum or maximum. E.g. with span 1 to 24, sequence 25 gets the out-of-span
            // message and its start and end are not compared.
            foreach (FieldRow row in rows)
                if (!rangeByKey.TryGetValue(row.TableName + StringTable.gG() + row.Level + StringTable.gG() + row.Position, out var range))
                    add(Switch.Off, StringTable.ox(), row.TableName, row.Level, row.Position, row.Sequence, StringTable.oY());
                else if (range.Minimum == 0 || range.Maximum == 0)
                    add(Switch.Off, StringTable.ox(), row.TableName, row.Level, row.Position, row.Sequence, StringTable.oy());
                else if (row.Sequence < range.RangeStart || row.Sequence > range.RangeEnd)
                    add(Switch.Off, StringTable.ox(), row.TableName, row.Level, row.Position, row.Sequence, StringTable.oZ() + range.RangeStart + StringTable.Dj() + range.RangeEnd + StringTable.oz());
                else if (row.Start != range.Minimum || row.End != range.Maximum)
                    add(Switch.Off, StringTable.PA(), row.TableName, row.Level, row.Position, row.Sequence,
                       StringTable.Pa() + row.Start + StringTable.PB() + row.End + StringTable.Pb() + range.Minimum + StringTable.PB() + range.Maximum + StringTable.gm());

            // Within one table and sequence, each positive Start or End value may belong to only
            // one row. The first row using a value owns it, and each later use is reported against
            // that owner; e.g. row A with 5 and 6, then row B with 6 and 7, reports B at value 6.
            foreach (IGrouping<string, FieldRow> group in rows.GroupBy(f => f.TableName + StringTable.gG() + f.Sequence))
            {
                var owners = new Dictionary<int, FieldRow>();
                foreach (FieldRow row in group)
                    foreach (int value in new[] { row.Start, row.End })
                    {
                        // Zero or negative values are never treated as clashes.
                        if (value <= 0)
                            continue;
                        if (owners.TryGetValue(value, out FieldRow other))
                            add(Switch.Off, StringTable.PC(), row.TableName, row.Level, row.Position, row.Sequence,
                               StringTable.Kh() + value + StringTable.Pc() + other.Level + StringTable.cJ() + other.Position + StringTable.PD() + row.Level + StringTable.cJ() + row.Position + StringTable.Pd());
                        else
                            owners[value] = row;
                    }
            }

            // Per-row content checks stop at the first decisive case. A ca() status gives a
            // warning and a status starting with PF() is skipped silently. An empty name is an
            // error, and pass names only have their score checked. Every other row needs a format
            // and a known side before the weight and score checks.
            foreach (FieldRow row in rows)
            {
                string name = row.Name.Trim();
                string status = row.Status.Trim();
                if (status.Equals(StringTable.ca(), StringComparison.OrdinalIgnoreCase))
                {
                    add(Switch.On, StringTable.PE(), row.TableName, row.Level, row.Position, row.Sequence, StringTable.Pe());
                    continue;
                }

                if (status.StartsWith(StringTable.PF(), StringComparison.OrdinalIgnoreCase))
                    continue;

                bool isPass = name == StringTable.Fy() || name.Equals(StringTable.CO(), StringComparison.OrdinalIgnoreCase) || name.Equals(StringTable.DG(), StringComparison.OrdinalIgnoreCase);
                if (name == StringTable.R())
                {
                    add(Switch.Off, StringTable.Pf(), row.TableName, row.Level, row.Position, row.Sequence, StringTable.PG());
                    continue;
                }

                // Only a plain, optionally signed integer counts as a recorded score; any other
                // status text leaves hasScore false and skips both score comparisons.
                bool hasScore = int.TryParse(status, System.Globalization.NumberStyles.AllowLeadingSign,
                                       System.Globalization.CultureInfo.InvariantCulture, out int recorded);
                if (isPass)
                {
                    if (hasScore && recorded != 0)
                        add(Switch.On, StringTable.Pg(), row.TableName, row.Level, row.Position, row.Sequence, StringTable.PH() + recorded + StringTable.Ph());
                    continue;
                }

                if (row.Format == StringTable.R())
                {
                    add(Switch.Off, StringTable.Pf(), row.TableName, row.Level, row.Position, row.Sequence, StringTable.PI() + name + StringTable.Pi());
                    continue;
                }

                // DataType is already uppercase. Prefixes cE() or ce() give side cE(), prefixes
                // cF() or cT() give side cF(), and anything else leaves the R() value, reported as
                // an error.
                string side = (row.DataType.StartsWith(StringTable.cE()) || row.DataType.StartsWith(StringTable.ce())) ? StringTable.cE() : ((row.DataType.StartsWith(StringTable.cF()) || row.DataType.StartsWith(StringTable.cT())) ? StringTable.cF() : StringTable.R());
                if (side == StringTable.R())
                {
                    add(Switch.Off, StringTable.Pf(), row.TableName, row.Level, row.Position, row.Sequence, StringTable.PJ());
                    continue;
                }

                // A Weight of zero or less skips this check. Otherwise side cE() expects Start and
                // side cF() expects End; e.g. side cE() with Start 5, End 6 and Weight 6 is
                // reported unless Importer.MatchesSide accepts it.
                if (row.Weight > 0)
                {
                    int expected = side == StringTable.cE() ? row.Start : row.End;
                    if (row.Weight != expected && !Importer.MatchesSide(row.DataType, row.Weight, row.Start, row.End))
                        add(Switch.Off, StringTable.Pj(), row.TableName, row.Level, row.Position, row.Sequence,
                           StringTable.PK() + row.Weight + StringTable.Pk() + (side == StringTable.cE() ? StringTable.Pl() : StringTable.PL()) + StringTable.PM() + expected + StringTable.gm());
                }

                if (hasScore)
                {
                    int computed;
                    // A calculation failure skips only this row's score comparison; findings
                    // already added for the row stay.
                    try { computed = ScoreHttpServer.CalculateBridgeScore(row.Sequence, name, row.Format, side); }
                    catch { continue; }
                    if (computed != recorded)
                        add(Switch.On, StringTable.Pg(), row.TableName, row.Level, row.Position, row.Sequence,
                           StringTable.Pm() + recorded + StringTable.PN() + computed + StringTable.Pn());
                }
            }

            // For non-workbook files, two candidates in one table and sequence with the same
            // normalized name and format but different sides are reported once per pair, on the
            // earlier row. Names are compared with r() removed and uppercased, and formats with
            // r() removed only.
            if (!isWorkbook)
            {
                Func<FieldRow, string> entryKey = f => f.Name.Replace(StringTable.r(), StringTable.R()).ToUpperInvariant() + StringTable.cD() + f.Format.Replace(StringTable.r(), StringTable.R());
                Func<FieldRow, string> sideOf = f => f.DataType.StartsWith(StringTable.cE()) || f.DataType.StartsWith(StringTable.ce()) ? StringTable.sD() : (f.DataType.StartsWith(StringTable.cF()) || f.DataType.StartsWith(StringTable.cT()) ? StringTable.sc() : StringTable.R());
                foreach (IGrouping<string, FieldRow> group in rows.GroupBy(f => f.TableName + StringTable.gG() + f.Sequence))
                {
                    // Excludes empty names, the pass names, rows without a format and rows of
                    // unknown side; these filters test the untrimmed Name.
                    List<FieldRow> candidates = group
                        .Where(f => f.Name != StringTable.R() && f.Name.ToUpperInvariant() != StringTable.Fy() && f.Name.ToUpperInvariant() != StringTable.CO() && !f.Name.Equals(StringTable.DG(), StringComparison.OrdinalIgnoreCase) && f.Format != StringTable.R() && sideOf(f) != StringTable.R())
                        .ToList();
                    // Each unordered pair is compared once, so e.g. three matching rows with sides
                    // A, B and A give two findings (first with second, second with third).
                    for (int i = 0; i < candidates.Count; i++)
                        for (int j = i + 1; j < candidates.Count; j++)
                            if (entryKey(candidates[i]) == entryKey(candidates[j]) && sideOf(candidates[i]) != sideOf(candidates[j]))
                                add(Switch.On, StringTable.PO(), candidates[i].TableName, candidates[i].Level, candidates[i].Position, candidates[i].Sequence,
                                   StringTable.Po() + candidates[i].Sequence + StringTable.PP() + candidates[i].Level + StringTable.TableSideSeparator() + sideOf(candidates[i]) + StringTable.Pp() + candidates[j].Level + StringTable.TableSideSeparator() + sideOf(candidates[j]) + StringTable.PQ() + candidates[i].Name + StringTable.r() + candidates[i].Format + StringTable.Pq());
                }
            }

            // Slot keys in the same table, level, position and sequence order that the range loop
            // below rebuilds from revision, number and sequence.
            var existingKeys = new HashSet<string>(rows.Select(f => f.TableName + StringTable.gG() + f.Level + StringTable.gG() + f.Position + StringTable.gG() + f.Sequence));
            var maxPosition = new Dictionary<string, int>();
            // Highest Position seen per table.
            foreach (FieldRow row in rows)
                if (!maxPosition.TryGetValue(row.TableName, out var max) || row.Position > max)
                    maxPosition[row.TableName] = row.Position;

            // Checks usable ranges in table, number and revision order. A range is checked only
            // when its table has a row at a higher position than its number, so the last position
            // in use and tables without rows are never reported.
            foreach (RangeEntry range in ranges
                                   .Where(r => r.Minimum > 0 && r.Maximum > 0)
                                   .OrderBy(r => r.TableName).ThenBy(r => r.Number).ThenBy(r => r.Revision))
                if (maxPosition.TryGetValue(range.TableName, out var last) && range.Number < last)
                {
                    List<int> missing = new List<int>();
                    // Collects each sequence in the span that has no row; e.g. span 1 to 4 with
                    // rows at 1 and 3 gives 2 and 4, reported as one finding at sequence 2 with
                    // the plural wording and the list joined by o().
                    for (int sequence = range.RangeStart; sequence <= range.RangeEnd; sequence++)
                        if (!existingKeys.Contains(range.TableName + StringTable.gG() + range.Revision + StringTable.gG() + range.Number + StringTable.gG() + sequence))
                            missing.Add(sequence);
                    if (missing.Count > 0)
                        add(Switch.Off, StringTable.PR(), range.TableName, range.Revision, range.Number, missing[0],
                           StringTable.Pr() + range.Number + StringTable.PS() + (missing.Count == 1 ? StringTable.PT() : StringTable.Ps()) + string.Join(StringTable.o(), missing) + StringTable.Pt());
                }

            // Skipped for workbooks and when no counts exist. A used Start or End value with count
            // 0 or no entry gets a Pu() warning. A count of 1 gets a PV() warning only when some
            // number has 2 or more; e.g. counts {3:2, 4:1} flag 4, while {4:1} alone flags
            // nothing.
            if (!isWorkbook && attendance.Count > 0)
            {
                bool hasPairs = attendance.Values.Any(n => n >= 2);
                HashSet<int> used = new HashSet<int>();
                foreach (FieldRow row in rows)
                {
                    if (row.Start > 0) used.Add(row.Start);
                    if (row.End > 0) used.Add(row.End);
                }

                foreach (int number in used.OrderBy(n => n))
                {
                    attendance.TryGetValue(number, out int count);
                    if (count == 0)
                        add(Switch.On, StringTable.PU(), StringTable.R(), 0, 0, 0,
                           StringTable.Kh() + number + StringTable.Pu());
                    else if (hasPairs && count == 1)
                        add(Switch.On, StringTable.PU(), StringTable.R(), 0, 0, 0,
                           StringTable.Kh() + number + StringTable.PV());
                }
            }

            // Sorts by severity, then Column (position), Row (level), Length (sequence) and Code,
            // so findings for one slot sit together within each severity.
            report.Findings = report.Findings.OrderBy(f => f.Severity).ThenBy(f => f.Column).ThenBy(f => f.Row)
                .ThenBy(f => f.Length).ThenBy(f => f.Code).ToList();
        }

        /// <summary>
        /// Null and DBNull become the R() value; anything else is converted with the invariant
        /// culture and trimmed.
        /// </summary>
        private static string ReadString(object value)
        {
            return value == null || value is DBNull ? StringTable.R() : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// Null, DBNull and any text that is not a plain, optionally signed integer all give 0. A
        /// fractional value like 2.5 therefore reads as 0, and callers cannot tell zero from
        /// missing.
        /// </summary>
        private static int ReadInt(object value)
        {
            return value == null || value is DBNull
                ? 0
                : int.TryParse(
                      Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture),
                      System.Globalization.NumberStyles.AllowLeadingSign,
                      System.Globalization.CultureInfo.InvariantCulture,
                      out int result) ? result : 0;
        }

        /// <summary>
        /// One range definition. Rows match it by table, with Level against Revision and Position
        /// against Number.
        /// </summary>
        private class RangeEntry
        {
            public string TableName;
            public int Revision;
            public int Number;
            public int Minimum;
            public int Maximum;
            public int RangeStart;
            public int RangeEnd;
        }

        /// <summary>
        /// One field row as read: DataType is stored uppercased, other strings are trimmed, and
        /// missing numbers are 0.
        /// </summary>
        private class FieldRow
        {
            public int RowId;
            public string TableName = StringTable.R();
            public int Level;
            public int Position;
            public int Sequence;
            public int Start;
            public int End;
            public int Weight;
            public string DataType = StringTable.R();
            public string Name = StringTable.R();
            public string Format = StringTable.R();
            public string Status = StringTable.R();
        }
    }
}
