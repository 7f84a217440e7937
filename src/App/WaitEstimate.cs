/*
 * Builds a wait-time summary for one round from a list of loosely typed entry objects. Each
 * entry's members are read by name at run time, and flagged entries are dropped before counts and
 * size totals are taken. If a database path is given, the code reads per-key first and last
 * timestamps and warning rows for the round over OLE DB. It then estimates remaining seconds for
 * each unfinished row from its observed pace, using 420 seconds per unit when no timing exists.
 * The rows are ranked by wait, and the longest wait and the latest finish are recorded.
 */
using Microsoft.CSharp.RuntimeBinder;
using StringTables;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace App
{
    public class WaitEstimate
    {
        public string EstimatedFinish = StringTable.R();
        public string LongestWaitName = StringTable.R();
        public string LongestWaitText = StringTable.R();
        public List<string> RankedEntries = new List<string>();
        public List<string> Warnings = new List<string>();

        public int ActiveCount;
        public int EntryCount;
        public int ProcessedSum;
        public int TotalSize;
        /// <summary>
        /// Clamped so that a processed sum above the total size reports zero rather than a negative
        /// count.
        /// </summary>
        public int Remaining => Math.Max(0, this.TotalSize - this.ProcessedSum);
        public bool HasEntries => this.EntryCount > 0;

        public int QueuePosition;
        public int Capacity;
        public static WaitEstimate Build(string databasePath, int round, int roundCount, List<object> entries)
        {
            // Round and round count are stored before any checks, so a null or fully skipped entry
            // list still returns them with zero counts.
            WaitEstimate estimate = new WaitEstimate { QueuePosition = round, Capacity = roundCount };
            if (entries == null)
            {
                return estimate;
            }

            var rows = new List<(string Name, bool Done, int Processed, int Size)>();
            foreach (object entry in entries)
            {
                dynamic skip = ReadMember(entry, StringTable.pk());
                // Either of the two flags excludes the entry from every count and sum below.
                if (skip || ReadMember(entry, StringTable.pL()))
                {
                    continue;
                }

                // The casts run outside the try block, so a missing member or a wrong type
                // surfaces to the caller.
                rows.Add(((string)ReadMember(entry, StringTable.pl()),
                          (bool)ReadMember(entry, StringTable.pM()),
                          (int)ReadMember(entry, StringTable.pm()),
                          (int)ReadMember(entry, StringTable.pN())));
            }

            estimate.EntryCount = rows.Count;
            estimate.ActiveCount = rows.Count(m => !m.Done);
            estimate.ProcessedSum = rows.Sum(m => m.Processed);
            estimate.TotalSize = rows.Sum(m => m.Size);

            if (estimate.EntryCount == 0)
            {
                return estimate;
            }

            var firstTimes = new Dictionary<string, DateTime>();
            var lastTimes = new Dictionary<string, DateTime>();
            // Any failure here is swallowed, and whatever timestamps were read before it are kept,
            // so estimates fall back to the default pace for the remaining rows.
            try
            {
                if (!string.IsNullOrEmpty(databasePath))
                {
                    string connectionString = StringTable.aZ() + OleDbProvider.DiagnosticProviderName + StringTable.az() + databasePath + StringTable.em();
                    using (var connection = new System.Data.OleDb.OleDbConnection(connectionString))
                    {
                        connection.Open();
                        string query = StringTable.pn()
                                  + string.Format(StringTable.pO(), round);
                        using (var command = new System.Data.OleDb.OleDbCommand(query, connection))
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (reader[StringTable.FJ()] == DBNull.Value || reader[StringTable.Fj()] == DBNull.Value) continue;
                                // Keys take the form column letter, separator, then the second
                                // column. Timing applies to an entry only when its name has
                                // exactly this form.
                                string key = ToColumnLetter(reader[StringTable.Bu()]?.ToString()) + StringTable.Dj() + reader[StringTable.BV()]?.ToString();
                                DateTime time = Convert.ToDateTime(reader[StringTable.FJ()]).Date
                                            .Add(Convert.ToDateTime(reader[StringTable.Fj()]).TimeOfDay);
                                // Both dictionaries are updated for the same key on each row, so
                                // they always hold the same keys.
                                if (!firstTimes.ContainsKey(key) || time < firstTimes[key]) firstTimes[key] = time;
                                if (!lastTimes.ContainsKey(key) || time > lastTimes[key]) lastTimes[key] = time;
                                if ((reader[StringTable.BY()]?.ToString() ?? StringTable.R()).StartsWith(StringTable.ca()))
                                    estimate.Warnings.Add(string.Format(StringTable.po(), key, reader[StringTable.bc()]));
                            }
                        }
                    }
                }
            }
            catch { /* không đọc được CompletedTime: dùng giả định tốc độ mặc định */ }

            DateTime now = DateTime.Now;
            DateTime earliest = firstTimes.Count > 0 ? firstTimes.Values.Min() : now;
            DateTime latestFinish = now;
            double longestSeconds = 0;
            var ranked = new List<(string Name, string Text, double Seconds)>();
            foreach (var row in rows.Where(m => !m.Done))
            {
                int left = Math.Max(0, row.Size - row.Processed);
                string waitText = StringTable.R();
                double seconds = 0;
                if (row.Processed > 0 && lastTimes.ContainsKey(row.Name))
                {
                    DateTime start = firstTimes.ContainsKey(row.Name) ? firstTimes[row.Name] : earliest;
                    // Pace spreads the span between the first and last times over processed minus
                    // one intervals. For example, 10:00 to 10:30 with 4 processed gives 1800 / 3 =
                    // 600 seconds per row.
                    double perRow = (lastTimes[row.Name] - start).TotalSeconds / Math.Max(1, row.Processed - 1); // giây mỗi hàng
                    if (perRow <= 0) perRow = 420;
                    // The remaining work is added to the last completion time. With a last time of
                    // 10:30, a current time of 10:40 and 6 left at 600 seconds each, this gives
                    // -600 + 3600 = 3000 seconds.
                    seconds = (lastTimes[row.Name] - now).TotalSeconds + left * perRow;
                    // When the last completion lies further back than the remaining work, the
                    // estimate drops the time offset and uses the work alone.
                    if (seconds < 0) seconds = left * perRow;
                    DateTime finish = now.AddSeconds(seconds);
                    if (finish > latestFinish) latestFinish = finish;
                    // Minutes are rounded and floored at 1, so waits under half a minute still
                    // show 1.
                    waitText = string.Format(StringTable.pP(), Math.Max(1, (int)Math.Round(seconds / 60)));
                }
                else
                {
                    waitText = StringTable.pp();             // chưa có dữ liệu Completed Time
                    // Default-paced rows do not move latestFinish, so they never affect
                    // EstimatedFinish.
                    seconds = left * 420;                    // giả định mặc định ~7 phút/hàng
                }
                ranked.Add((row.Name, string.Format(StringTable.pQ(),
                    row.Name, row.Processed, row.Size, waitText), seconds));
                // The comparison is strict, so on ties the earlier row stays the longest wait, and
                // zero-second rows never qualify.
                if (seconds > longestSeconds)
                {
                    longestSeconds = seconds;
                    estimate.LongestWaitName = row.Name;
                    estimate.LongestWaitText = string.Format(StringTable.pq(),
                        row.Processed, row.Size, waitText);
                }
            }
            estimate.RankedEntries = ranked.OrderByDescending(b => b.Seconds).Select(b => b.Text).ToList();
            // The finish time is set only when at least one measured row ends after now.
            if (ranked.Count > 0 && latestFinish > now) estimate.EstimatedFinish = latestFinish.ToString(StringTable.pR());
            return estimate;
        }

        /// <summary>
        /// A new call site is created on every call. A member the object lacks makes the binder
        /// throw.
        /// </summary>
        private static dynamic ReadMember(object target, string name)
        {
            var site = CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(CSharpBinderFlags.None, name, typeof(WaitEstimate),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, target);
        }

        /// <summary>
        /// Numbers 1 to 26 map to letters, for example "3" becomes "C". Anything else, such as
        /// "27", is trimmed and upper-cased, and null falls back to StringTable.R().
        /// </summary>
        private static string ToColumnLetter(string value)
        {
            if (int.TryParse(value, out int number) && number >= 1 && number <= 26)
            {
                return ((char)('A' + number - 1)).ToString();
            }

            return (value ?? StringTable.R()).Trim().ToUpper();
        }
    }
}
