using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App;
using VelnoLin;
using Xunit;

namespace Program.Tests
{
    public class DataTests
    {
        /// <summary>
        /// A renamed field makes GetField return null, so the test fails here with a null
        /// reference.
        /// </summary>
        static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Passes the owner as sender plus EventArgs.Empty, so it fits only (object, EventArgs)
        /// handlers. Other parameter lists throw, and public methods are not found.
        /// </summary>
        static void Call(object owner, string name) => owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, new object[] { owner, EventArgs.Empty });

        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "datatests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Every column is converted to int, so the SQL given must select numeric columns only.
        /// </summary>
        static List<int[]> Rows(string path, string sql)
        {
            var rows = new List<int[]>();
            using (var conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                using (var cmd = new SQLiteCommand(sql, conn))
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToInt32(reader.GetValue(i))).ToArray());
            }
            return rows;
        }

        // J7: movement mode and sheet mode through NewSessionForm's own create handler; the new file
        // becomes the open one in the main window, and a name already used is refused.
        [Fact]
        public void NewSessionFormCreatesMovementAndSheetDatabases()
        {
            string folder = NewFolder();
            using (var main = new frmMain())
            {
                // The new file is created in this folder, which the path checks below rely on.
                main.GetSettings().DataFolder = folder;
                using (var form = new NewSessionForm())
                {
                    ((ComboBox)Field(form, "cboTableCount")).SelectedItem = 7;
                    ((TextBox)Field(form, "txtFileName")).Text = "club";
                    Call(form, "btnCreate_Click");
                    Assert.Equal("", ((Label)Field(form, "lblInfo")).Text);
                }
                string path = Path.Combine(folder, "club.bws");
                Assert.Equal(path, ((TextBox)Field(main, "filePathBox")).Text);

                // [Table], [Round], [NSPair], [EWPair], [LowBoard], [HighBoard]
                List<int[]> seats = Rows(path, "SELECT [Table], [Round], [NSPair], [EWPair], [LowBoard], [HighBoard] FROM [RoundData]");
                // Each of the 7 rounds must hold tables 1 to 7 exactly once.
                var rounds = seats.GroupBy(s => s[1]).ToList();
                Assert.Equal(7, rounds.Count);
                foreach (var round in rounds)
                    Assert.Equal(Enumerable.Range(1, 7), round.Select(s => s[0]).OrderBy(t => t));
                // Expands each seat into pair/board keys for both pairs over LowBoard..HighBoard.
                // For example, boards 4 to 6 give 1/4, 1/5, 1/6 for pair 1. A duplicate key would
                // mean a pair plays a board twice.
                var played = seats.SelectMany(s => new[] { s[2], s[3] }.SelectMany(pair => Enumerable.Range(s[4], s[5] - s[4] + 1).Select(board => pair + "/" + board))).ToList();
                Assert.Equal(played.Count, played.Distinct().Count());
                Assert.Equal(7, Rows(path, "SELECT [Table] FROM [Tables]").Count);

                using (var again = new NewSessionForm())
                {
                    ((ComboBox)Field(again, "cboTableCount")).SelectedItem = 7;
                    ((TextBox)Field(again, "txtFileName")).Text = "club";
                    Call(again, "btnCreate_Click");
                    // A second create with the same name is refused with a message, not an
                    // overwrite.
                    Assert.Contains("already exists", ((Label)Field(again, "lblInfo")).Text);
                }

                using (var form = new NewSessionForm())
                {
                    ((CheckBox)Field(form, "chkOpenEditor")).Checked = true;
                    ((ComboBox)Field(form, "cboTableCount")).SelectedItem = 10;
                    ((ComboBox)Field(form, "cboBoardsPerRound")).SelectedItem = 3;
                    ((TextBox)Field(form, "txtFileName")).Text = "sheet";
                    Call(form, "btnCreate_Click");
                }
                string sheet = Path.Combine(folder, "sheet.bws");
                Assert.Equal(sheet, ((TextBox)Field(main, "filePathBox")).Text);
                // The layout fields map in order to the RoundData columns read below. Both sides
                // are sorted, so row order in the database does not matter.
                var expected = SheetTemplate.BuildLayout(10, 10, 3).Select(x => string.Join(",", x.Group, x.Row, x.Left, x.Top, x.Right, x.Bottom, x.FirstNumber, x.LastNumber));
                var stored = Rows(sheet, "SELECT [Table], [Round], [NSPair], [South], [EWPair], [West], [LowBoard], [HighBoard] FROM [RoundData]").Select(r => string.Join(",", r));
                Assert.Equal(expected.OrderBy(x => x), stored.OrderBy(x => x));
                // One concrete row to anchor the layout: table 3, round 1, NS 1, South 4, EW 11,
                // West 12, boards 31 to 33.
                Assert.Contains("3,1,1,4,11,12,31,33", stored);
                // Ten tables were chosen, yet sheet mode stores three rows in Tables.
                Assert.Equal(3, Rows(sheet, "SELECT [Table] FROM [Tables]").Count);
            }
        }

        // J7: the back link leads to the two-team match form, whose create opens the new file.
        [Fact]
        public void BackLinkLeadsToMatchDatabase()
        {
            string folder = NewFolder();
            using (var main = new frmMain())
            {
                main.GetSettings().DataFolder = folder;
                using (var form = new NewSessionForm())
                {
                    form.GetType().GetMethod("toRuleLink_LinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, null });
                    Assert.True(form.Saved);
                }
                using (var match = new CreateDatabaseForm())
                {
                    ((TextBox)Field(match, "nameBox")).Text = "match";
                    ((ComboBox)Field(match, "firstPlayerBox")).Text = "Lions";
                    ((ComboBox)Field(match, "secondPlayerBox")).Text = "lions";
                    Call(match, "OnCreateClick");
                    // Team names differing only in case count as the same team, so no file is
                    // created.
                    Assert.False(File.Exists(Path.Combine(folder, "match.bws")));
                    ((ComboBox)Field(match, "secondPlayerBox")).Text = "Tigers";
                    Call(match, "OnCreateClick");
                }
                string path = Path.Combine(folder, "match.bws");
                Assert.Equal(path, ((TextBox)Field(main, "filePathBox")).Text);
                // Two sections, each with one table and one round covering boards 1 to 24: pairs 1
                // against 201 and 101 against 301.
                Assert.Equal(new[] { "1,1,1,1,201,1,24", "2,1,1,101,301,1,24" },
                    Rows(path, "SELECT [Section], [Table], [Round], [NSPair], [EWPair], [LowBoard], [HighBoard] FROM [RoundData] ORDER BY [Section]").Select(r => string.Join(",", r)));
                Assert.Equal(8, Rows(path, "SELECT [Section] FROM [PlayerNumbers]").Count);
            }
        }

        // The movement rules the new session rests on: two tables, odd pairs, no overwrite.
        [Fact]
        public void MovementRules()
        {
            List<Scoring.Seat> two = Scoring.BuildMovement(2, 2, false, null);
            Assert.NotNull(FixtureCatalog.AnalyzeSchedule(two));
            // With two tables and four pairs there are 4 choose 2 = 6 pairings, so every pair
            // meets every other once.
            Assert.Equal(6, two.Select(s => Math.Min(s.PairNS, s.PairEW) + "-" + Math.Max(s.PairNS, s.PairEW)).Distinct().Count());

            List<Scoring.Seat> odd = Scoring.BuildMovement(5, 3, true, null);
            foreach (var round in odd.GroupBy(s => s.Round))
                Assert.Equal(1, round.Count(s => s.PairNS == 0 || s.PairEW == 0));
            Assert.Equal(9, odd.SelectMany(s => new[] { s.PairNS, s.PairEW }).Where(p => p != 0).Distinct().Count());

            // Three tables without the odd flag give no movement at all.
            Assert.Null(Scoring.BuildMovement(3, 2, false, null));

            string path = Path.Combine(NewFolder(), "keep.bws");
            File.WriteAllText(path, "keep");
            Assert.False(Scoring.CreateDatabase(path, "keep", 5, 3, false, out string error));
            Assert.NotNull(error);
            // An existing file is left untouched when creation is refused.
            Assert.Equal("keep", File.ReadAllText(path));
        }

        // J20 (part): the rolling backup skips an unchanged file, and the log tells of the copy.
        [Fact]
        public void BackupFileMakesRollingCopy()
        {
            string folder = NewFolder();
            string source = Path.Combine(folder, "night.bws");
            File.WriteAllText(source, "scores");
            string copy = FileBackup.BackupFile(source, Path.Combine(folder, "archive"), "test");
            // With the last argument true, an unchanged source gives no new copy and returns null.
            Assert.Null(FileBackup.BackupFile(source, Path.Combine(folder, "archive"), "test", true));
            Assert.Contains(copy, File.ReadAllText(Logger.BuildLogFilePath()));
        }
    }
}
