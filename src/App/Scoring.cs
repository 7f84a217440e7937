using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using StringTables;

namespace App
{
    /// <summary>
    /// Movements for pairs sessions and the databases built from them: the table counts offered,
    /// the seating of a chosen movement and the new session database with one RoundData row per
    /// seat.
    /// </summary>
    public static class Scoring
    {
        /// <summary>
        /// Boards in one set; more boards than this in a session means a second set is needed.
        /// </summary>
        public const int BoardsPerSet = 32;

        /// <summary>
        /// Two tables use the fixed movement below; 4 to 11 tables the catalogue's movements.
        /// </summary>
        public static readonly int[] TableCounts = { 2, 4, 5, 6, 7, 8, 9, 10, 11 };

        /// <summary>
        /// One table in one round: its Table and Round, pairs PairNS (North-South) and PairEW
        /// (East-West), boards LowBoard to HighBoard. A pair number 0 is an empty seat.
        /// </summary>
        public class Seat
        {
            public int Table;
            public int Round;
            public int PairNS;
            public int PairEW;
            public int LowBoard;
            public int HighBoard;
        }

        /// <summary>
        /// A movement with a board count (interval) shares it over its rounds; otherwise as many
        /// boards per round as one set allows, e.g. 7 rounds give 4. The result can fall outside
        /// the 1 to 8 the dialog offers.
        /// </summary>
        public static int SuggestBoardsPerRound(int rounds, int interval)
        {
            if (rounds < 1) return 0;
            if (interval > 0) return interval / rounds;
            return BoardsPerSet / rounds;
        }

        public static bool IsWithinBoardLimit(int boards)
        {
            return boards <= BoardsPerSet;
        }

        /// <summary>
        /// Reads a movement file: one seat per line as "table round pairNS pairEW set", separated by
        /// spaces, tabs, commas or semicolons; set n covers boards (n-1)*boardsPerRound+1 to
        /// n*boardsPerRound. Lines that are not five numbers (titles, comments) are skipped.
        /// </summary>
        public static List<Seat> ReadMovementFile(string file, int boardsPerRound)
        {
            List<Seat> seats = new List<Seat>();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] parts = line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                int[] values = new int[5];
                if (parts.Length != 5 || !parts.Select((p, i) => int.TryParse(p, out values[i])).All(ok => ok))
                {
                    continue;
                }

                seats.Add(new Seat { Table = values[0], Round = values[1], PairNS = values[2], PairEW = values[3], LowBoard = ((values[4] - 1) * boardsPerRound) + 1, HighBoard = values[4] * boardsPerRound });
            }
            return seats;
        }

        /// <summary>
        /// The seating for the movement with the given key (the default one when the key is empty),
        /// built through its Generator or read from its file; two tables always get the fixed
        /// movement. Null when no movement fits. With odd pairs the highest pair number becomes an
        /// empty seat, so its opponents sit out that round.
        /// </summary>
        public static List<Seat> BuildMovement(int tables, int boardsPerRound, bool oddPairs, string fileKey)
        {
            List<Seat> seats;
            if (tables == 2)
            {
                seats = BuildTwoTableMovement(boardsPerRound);
            }
            else
            {
                FixtureCatalog.FixtureEntry fixture = FixtureCatalog.FindFixture(tables, fileKey);
                if (fixture == null)
                {
                    return null;
                }

                seats = fixture.Generator != null ? fixture.Generator(boardsPerRound) : ReadMovementFile(fixture.FilePath, boardsPerRound);
            }

            if (oddPairs)
            {
                int missing = seats.Max(s => Math.Max(s.PairNS, s.PairEW));
                foreach (Seat s in seats)
                {
                    if (s.PairNS == missing) s.PairNS = 0;
                    if (s.PairEW == missing) s.PairEW = 0;
                }
            }
            return seats;
        }

        /// <summary>
        /// Four pairs over three rounds, both tables sharing the round's boards: every pair meets
        /// every other pair once and plays each board once.
        /// </summary>
        private static List<Seat> BuildTwoTableMovement(int boardsPerRound)
        {
            int[,] pairs = { { 1, 2, 3, 4 }, { 1, 3, 4, 2 }, { 1, 4, 2, 3 } };
            List<Seat> seats = new List<Seat>();
            for (int round = 1; round <= 3; round++)
            {
                for (int table = 1; table <= 2; table++)
                {
                    seats.Add(new Seat { Table = table, Round = round, PairNS = pairs[round - 1, (table - 1) * 2], PairEW = pairs[round - 1, ((table - 1) * 2) + 1], LowBoard = ((round - 1) * boardsPerRound) + 1, HighBoard = round * boardsPerRound });
                }
            }
            return seats;
        }

        public static bool CreateDatabase(string path, string title, int tables, int boardsPerRound, bool oddPairs, out string error, string fileKey = null)
        {
            error = null;
            try
            {
                string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.NR());
                if (!File.Exists(template))
                {
                    error = StringTable.nU() + template;
                    return false;
                }

                // An existing file is never overwritten; returning before the copy keeps the delete
                // in the catch below away from it.
                if (File.Exists(path))
                {
                    error = StringTable.NS() + path;
                    return false;
                }

                List<Seat> seats = BuildMovement(tables, boardsPerRound, oddPairs, fileKey);
                if (seats == null)
                {
                    error = tables + StringTable.MovementNotAvailable();
                    return false;
                }

                File.Copy(template, path);
                using (OleDbConnection conn = new OleDbConnection(StringTable.aZ() + OleDbProvider.ProviderName + StringTable.az() + path + StringTable.BA()))
                {
                    conn.Open();
                    // All rows go in under one transaction; a failure rolls back and the outer
                    // catch removes the copy.
                    using (OleDbTransaction tr = conn.BeginTransaction())
                    {
                        try
                        {
                            Execute(conn, tr, StringTable.MovementSessionInsert(), title, DateTime.Now);
                            Execute(conn, tr, StringTable.Ns(), 1, StringTable.aG(), tables, 0, 0, 1, 1, 1, DBNull.Value, 0);
                            for (int table = 1; table <= tables; table++)
                            {
                                Execute(conn, tr, StringTable.NT(), 1, table, 1, 0, 2, 0, 0, 0, 1, DBNull.Value, DBNull.Value, false);
                            }

                            foreach (Seat s in seats)
                            {
                                Execute(conn, tr, StringTable.Nt(), 1, s.Table, s.Round, s.PairNS, s.PairEW, s.LowBoard, s.HighBoard);
                            }

                            tr.Commit();
                        }
                        catch
                        {
                            tr.Rollback();
                            throw;
                        }
                    }
                }

                Logger.LogInfo(StringTable.MovementDatabaseCreated() + title + StringTable.NV() + path + StringTable.nW() + tables + StringTable.MovementTablesPart() + boardsPerRound + StringTable.NY());
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Logger.LogException(StringTable.MovementDatabaseFailed(), ex);
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                return false;
            }
        }

        /// <summary>
        /// OleDb binds parameters by position, so values follow the placeholders' order.
        /// </summary>
        private static void Execute(OleDbConnection conn, OleDbTransaction tr, string sql, params object[] values)
        {
            using (OleDbCommand command = new OleDbCommand(sql, conn, tr))
            {
                foreach (object value in values)
                    command.Parameters.AddWithValue(StringTable.l(), value);
                command.ExecuteNonQuery();
            }
        }
    }
}
