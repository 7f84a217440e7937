using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using StringTables;

namespace App
{
    /// <summary>
    /// Reads the standings of session databases and lines up the same participant across several
    /// of them.
    /// </summary>
    public static class Importer
    {
        /// <summary>
        /// The standings of one session database, scored by matchpoints from its entered results:
        /// on every board each result is compared with the others of its section, 2 for a better
        /// NS score, 1 for an equal one, and East-West get the rest of the top. Entries are keyed
        /// by pair number; BoardsPlayed is the number of boards a pair has played. Member names come
        /// from the map by player code, else from the names entered at the table. Notes changes
        /// whenever an entered result changes.
        /// </summary>
        public static ResultSet LoadFile(string path, Dictionary<string, string> names)
        {
            ResultSet result = new ResultSet { Title = Path.GetFileNameWithoutExtension(path), Venue = Path.GetFileNameWithoutExtension(path) };
            using (OleDbConnection connection = new OleDbConnection(StringTable.aZ() + OleDbProvider.DiagnosticProviderName + StringTable.az() + path + StringTable.BA()))
            {
                connection.Open();
                using (OleDbCommand command = new OleDbCommand(StringTable.ImportTitleQuery(), connection))
                {
                    string title = Convert.ToString(command.ExecuteScalar())?.Trim();
                    if (!string.IsNullOrEmpty(title)) result.Title = title;
                }

                // Every pair of the movement; a pair missing from the first list sits out.
                var present = new HashSet<int>();
                using (OleDbCommand command = new OleDbCommand(StringTable.Text607(), connection))
                using (OleDbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        present.Add(Convert.ToInt32(reader[0]));
                using (OleDbCommand command = new OleDbCommand(StringTable.Text608(), connection))
                using (OleDbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        int number = Convert.ToInt32(reader[0]);
                        if (number > 0) result.Entries[number] = new TeamScore { Number = number, Bye = !present.Contains(number) };
                    }

                using (OleDbCommand command = new OleDbCommand(StringTable.Text559(), connection))
                using (OleDbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        int number = Convert.ToInt32(reader[StringTable.Text340()]);
                        string code = Convert.ToString(reader[StringTable.Text302()])?.Trim() ?? StringTable.R();
                        string name = code.Length > 0 && names != null && names.ContainsKey(code) ? names[code] : Convert.ToString(reader[StringTable.Text560()])?.Trim();
                        if (string.IsNullOrEmpty(name) || !result.Entries.TryGetValue(number, out TeamScore team)) continue;
                        if (!team.Members.Contains(name)) team.Members.Add(name);
                        team.Contact = string.Join(StringTable.Text29(), team.Members);
                    }

                // The last entry of a board for the same two pairs wins, so a corrected result
                // replaces the first one.
                var boards = new Dictionary<string, Dictionary<string, (int NS, int EW, int Score)>>();
                var notes = new StringBuilder();
                using (OleDbCommand command = new OleDbCommand(StringTable.ImportResultsQuery(), connection))
                using (OleDbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        string section = Convert.ToString(reader[StringTable.Text197()]);
                        int board = Convert.ToInt32(reader[StringTable.Text213()]);
                        int ns = Convert.ToInt32(reader[StringTable.Text160()]);
                        int ew = Convert.ToInt32(reader[StringTable.Text161()]);
                        string contract = Convert.ToString(reader[StringTable.Text285()])?.Trim() ?? StringTable.R();
                        string outcome = Convert.ToString(reader[StringTable.Text286()])?.Trim() ?? StringTable.R();
                        string side = Convert.ToString(reader[StringTable.Text360()])?.Trim().ToUpperInvariant() ?? StringTable.R();
                        notes.Append(reader[StringTable.ImportIdColumn()]).Append(section).Append(board).Append(contract).Append(outcome).Append(side).Append(reader[StringTable.Text204()]).Append(';');
                        if (contract.Length == 0) continue;
                        // A stored NS score wins; otherwise North-South's score is worked out from
                        // the contract, and a passed board (no declarer) scores 0.
                        if (!int.TryParse(Convert.ToString(reader[StringTable.Text204()]), out int score))
                        {
                            try
                            {
                                score = side.Length == 0 ? 0 : ScoreHttpServer.CalculateBridgeScore(board, contract, outcome, side.Substring(0, 1));
                            }
                            catch
                            {
                                continue;
                            }
                        }
                        string key = section + StringTable.Dj() + board;
                        if (!boards.ContainsKey(key)) boards[key] = new Dictionary<string, (int, int, int)>();
                        boards[key][ns + StringTable.Dj() + ew] = (ns, ew, score);
                    }
                result.Notes = boards.Values.Sum(b => b.Count) + StringTable.Dj() + notes.ToString().GetHashCode();

                foreach (var board in boards.Values)
                {
                    var played = board.Values.ToList();
                    int top = 2 * (played.Count - 1);
                    foreach (var row in played)
                    {
                        int points = played.Sum(other => row.Score > other.Score ? 2 : row.Score == other.Score ? 1 : 0) - 1;
                        Credit(result, row.NS, points, top);
                        Credit(result, row.EW, top - points, top);
                    }
                }
            }
            return result;
        }

        private static void Credit(ResultSet result, int number, double earned, double possible)
        {
            if (number <= 0) return;
            if (!result.Entries.TryGetValue(number, out TeamScore team))
                result.Entries[number] = team = new TeamScore { Number = number };
            team.Earned += earned;
            team.Possible += possible;
            team.BoardsPlayed++;
        }

        /// <summary>
        /// One group per participant over all files, ranked by the overall percentage (equal
        /// percentages share a rank). A participant is the same in two files when its member names
        /// match, or, without names, its display name; Entries holds its TeamScore per file in
        /// the order of the files, null where it is absent.
        /// </summary>
        public static List<ScoreGroup> MergeParticipants(List<ResultSet> results)
        {
            var groups = new Dictionary<string, ScoreGroup>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < results.Count; i++)
                foreach (TeamScore team in results[i].Entries.Values.Where(t => !t.IsEmpty()).OrderBy(t => t.Number))
                {
                    string key = team.Members.Count > 0
                        ? string.Join(StringTable.Text29(), team.Members.Select(m => m.Trim().ToUpperInvariant()).OrderBy(m => m))
                        : team.DisplayName();
                    if (!groups.TryGetValue(key, out ScoreGroup group))
                    {
                        group = new ScoreGroup { Label = team.Contact, Entries = new List<TeamScore>(new TeamScore[results.Count]) };
                        groups[key] = group;
                    }
                    if (group.Entries[i] == null) group.Entries[i] = team;
                }

            List<ScoreGroup> ranked = groups.Values.OrderByDescending(g => g.Percentage()).ThenBy(g => g.DisplayName()).ToList();
            for (int i = 0; i < ranked.Count; i++)
                ranked[i].Rank = i > 0 && ranked[i].Percentage() == ranked[i - 1].Percentage() ? ranked[i - 1].Rank : i + 1;
            return ranked;
        }

        /// <summary>
        /// True when the declarer number belongs to the other side than the seat says: a North or
        /// South declarer entered with the East-West pair number, or the other way round. Such an
        /// entry has its two pairs swapped.
        /// </summary>
        public static bool MatchesSide(string side, object value, int nsPair, int ewPair)
        {
            side = (side ?? StringTable.R()).Trim().ToUpperInvariant();
            if (nsPair == ewPair || !int.TryParse(Convert.ToString(value), out int number)) return false;
            if (side.StartsWith(StringTable.cE()) || side.StartsWith(StringTable.ce())) return number == ewPair;
            if (side.StartsWith(StringTable.cF()) || side.StartsWith(StringTable.cT())) return number == nsPair;
            return false;
        }

        /// <summary>
        /// True for a sheet database (an individual event made by SheetTemplate), where every seat
        /// holds its own player number. Errors reach the caller.
        /// </summary>
        public static bool IsValidWorkbook(string path)
        {
            using (OleDbConnection connection = new OleDbConnection(StringTable.aZ() + OleDbProvider.DiagnosticProviderName + StringTable.az() + path + StringTable.BA()))
            {
                connection.Open();
                using (OleDbCommand command = new OleDbCommand(StringTable.WorkbookCheckQuery(), connection))
                    return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// The two shares of an adjusted score as fractions, from the first two numbers in the
        /// text: "60-40" or "60%/40%" gives (0.6, 0.4). (-1, -1) when the text has no two numbers.
        /// </summary>
        public static Tuple<double, double> ParseRatio(string text)
        {
            var match = Regex.Match(text ?? StringTable.R(), StringTable.RatioPattern());
            if (!match.Success) return Tuple.Create(-1d, -1d);
            return Tuple.Create(double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) / 100d,
                                double.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) / 100d);
        }
    }

    /// <summary>
    /// One participant across several result files.
    /// </summary>
    public class ScoreGroup
    {
        public int Rank;
        public string Label = "";
        /// <summary>
        /// One entry per file, in the order of the files; null where the participant is absent.
        /// </summary>
        public List<TeamScore> Entries = new List<TeamScore>();

        /// <summary>
        /// Boards played over all files.
        /// </summary>
        public int BoardsPlayed => Entries.Where(e => e != null).Sum(e => e.BoardsPlayed);

        public string DisplayName()
        {
            return Entries.First(e => e != null).DisplayName();
        }

        /// <summary>
        /// Earned over possible across all files, 50 when nothing was possible yet.
        /// </summary>
        public double Percentage()
        {
            double possible = Entries.Where(e => e != null).Sum(e => e.Possible);
            return possible > 0d ? Entries.Where(e => e != null).Sum(e => e.Earned) / possible * 100d : 50d;
        }
    }
}
