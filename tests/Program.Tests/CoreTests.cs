using System;
using System.Threading;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App;
using Newtonsoft.Json.Linq;
using StringTables;
using VelnoLin;
using Xunit;
using static Program.Tests.Reflect;

namespace Program.Tests
{
    public class CoreTests
    {
        /// <summary>Two tables, three boards a round (Scoring's two-table movement), with the given ReceivedData rows.</summary>
        static string NewDatabase(string receivedRows)
        {
            string path = Path.Combine(Path.GetTempPath(), "coretests_" + Guid.NewGuid().ToString("N") + ".bws");
            Assert.True(Scoring.CreateDatabase(path, "Core", 2, 3, false, out string error), error);
            using (var conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                new SQLiteCommand("INSERT INTO [ReceivedData] ([Section], [Table], [Round], [Board], [PairNS], [PairEW], [Declarer], [NS/EW], [Contract], [Result], [Score_NS]) VALUES " + receivedRows, conn).ExecuteNonQuery();
            }
            return path;
        }

        static List<string> Column(string path, string sql)
        {
            var values = new List<string>();
            using (var conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                using (var reader = new SQLiteCommand(sql, conn).ExecuteReader())
                    while (reader.Read()) values.Add(Convert.ToString(reader.GetValue(0)));
            }
            return values;
        }

        /// <summary>While a modal dialog runs, hands every open form to the handler.</summary>
        static System.Windows.Forms.Timer WhileModal(Action<Form> handler)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            int ticks = 0;
            // After 20 s every open dialog is given up, so a test fails instead of hanging.
            timer.Tick += (s, e) => { bool giveUp = ++ticks > 200; foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) if (form.Visible) { if (giveUp) form.DialogResult = DialogResult.Abort; else handler(form); } };
            timer.Start();
            return timer;
        }

        // J6: the scores view of the open database, and "fill missing" writing CalculateScore's
        // scores (NS side) back to the rows that have none; a stored score stays.
        [Fact]
        public void ScoresViewFillMissingWritesComputedScores()
        {
            string db = NewDatabase("(1, 1, 1, 1, 1, 2, 1, 'N', '4S', '=', NULL), (1, 1, 1, 2, 1, 2, 2, 'E', '3NT', '-1', ''), (1, 2, 1, 1, 3, 4, 3, 'N', '2H', '+1', '999')");
            using (var main = new frmMain())
            {
                main.filePathBox.Text = db;
                main.LoadMemoryData("test");
                Assert.Equal(StringTable.CaptionSystemJudgement(), Field<ComboBox>(main, "filterBox").SelectedItem);
                Assert.Equal(18, ((DataTable)Field<DataGridView>(main, "dataGrid").DataSource).Rows.Count);
                Call(main, "FillMissingScores", main, EventArgs.Empty);
            }
            Assert.Equal(new[] { "420", "50", "999" }, Column(db, "SELECT [Score_NS] FROM [ReceivedData] ORDER BY [ID]"));
        }

        // The score rules behind "fill missing" and the validator: undertricks doubled and
        // redoubled by vulnerability, game and slam bonuses, the insult, an absolute trick count,
        // a pass, and the NS sign for an EW declarer.
        [Theory]
        [InlineData("4 SX", "-3", "N", 2, -800)]
        [InlineData("4 SX", "-5", "N", 1, -1100)]
        [InlineData("2 HXX", "-2", "E", 3, 1000)]
        [InlineData("2 HX", "=", "N", 1, 470)]
        [InlineData("6 NT", "+1", "S", 4, 1470)]
        [InlineData("7 C", "=", "W", 16, -2140)]
        [InlineData("3 NT", "9", "N", 1, 400)]
        [InlineData("PASS", "", "", 5, 0)]
        public void CalculateScoreFollowsScoringRules(string contract, string result, string side, int board, int expected)
        {
            var main = (frmMain)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(frmMain));
            Assert.Equal(expected, main.CalculateScore(contract, result, side, board));
        }

        // J8: GetSessionSeconds as its comments give it; a started round runs for the most unentered
        // boards at a table; pause while running toggles overtime only, otherwise starts an extension.
        [Fact]
        public void RoundTimerStartsAndPausesAsCommented()
        {
            int savedMinutesPerBoard = frmMain.MinutesPerBoard, boardOffset = frmMain.BoardOffset;
            try
            {
                frmMain.MinutesPerBoard = 7;
                frmMain.BoardOffset = 30;
                Assert.Equal(2100, frmMain.GetSessionSeconds(0));
                Assert.Equal(840, frmMain.GetSessionSeconds(2));
                Assert.Equal(1230, frmMain.GetSessionSeconds(3));
                frmMain.BoardOffset = 1000;
                Assert.Equal(60, frmMain.GetSessionSeconds(4));
                frmMain.BoardOffset = 30;

                string db = NewDatabase("(1, 1, 1, 1, 1, 2, 1, 'N', '4S', '=', ''), (1, 1, 1, 2, 1, 2, 1, 'N', '4S', '=', ''), (1, 2, 1, 1, 3, 4, 3, 'N', '4S', '=', '')");
                using (var main = new frmMain())
                {
                    main.filePathBox.Text = db;
                    Assert.Equal(3, main.GetRemainingCount());
                    main.StartSession(1, "test");
                    Assert.Equal(840, frmMain.SessionSeconds);
                    DateTime started = frmMain.SessionStart.Value;

                    Call(main, "TogglePause", main, EventArgs.Empty);
                    Assert.True(frmMain.IsOvertime);
                    Assert.Equal(started, frmMain.SessionStart);

                    frmMain.IsStopped = true;
                    Call(main, "TogglePause", main, EventArgs.Empty);
                    Assert.True(frmMain.IsStopped);
                    Assert.False(frmMain.IsOvertime);
                    Assert.True(frmMain.SessionStart >= started);
                }
            }
            finally
            {
                frmMain.MinutesPerBoard = savedMinutesPerBoard;
                frmMain.BoardOffset = boardOffset;
                frmMain.SessionStart = null;
                frmMain.IsStopped = false;
                frmMain.IsOvertime = false;
            }
        }

        // J10: two files chosen in the main window's board dialog: a PBN event file with two boards
        // gives its log, report and JSON (both boards, the event title); a file with no boards gets
        // the "no boards" line in the summary and writes nothing.
        [Fact]
        public void BoardFilesFromMainWindow()
        {
            string folder = Path.Combine(Path.GetTempPath(), "coretests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string pbn = Path.Combine(folder, "club.pbn"), empty = Path.Combine(folder, "empty.csv");
            File.WriteAllText(pbn, "[Event \"Club Pairs\"]\n[Board \"1\"]\n[Dealer \"N\"]\n[Vulnerable \"None\"]\n[Deal \"N:AKQJ.T98.765.432 T98.765.432.AKQJ 765.432.AKQJ.T98 432.AKQJ.T98.765\"]\n\n"
                + "[Event \"\"]\n[Board \"2\"]\n[Dealer \"E\"]\n[Vulnerable \"NS\"]\n[Deal \"E:AKQJ.T98.765.432 T98.765.432.AKQJ 765.432.AKQJ.T98 432.AKQJ.T98.765\"]\n");
            File.WriteAllText(empty, "Board,Dealer,Vulnerable,North,East,South,West\n");
            string summary = null, webFolder;
            using (var main = new frmMain())
            {
                webFolder = main.GetSettings().GetWebFolder();
                using (WhileModal(form =>
                {
                    if (form.GetType().Name == "DialogForm")
                    {
                        object dialog = Field<object>(form, "owner");
                        Field<ComboBox>(dialog, "fileNameComboBox").Text = "\"" + pbn + "\" \"" + empty + "\"";
                        typeof(FileDialog).GetMethod("OnClickOpenSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { dialog, EventArgs.Empty });
                    }
                    else if (MessageText(form) != null)
                    {
                        summary = MessageText(form);
                        form.DialogResult = DialogResult.OK;
                    }
                }))
                    Call(main, "OnOpenFilesClick", main, EventArgs.Empty);
            }

            Assert.Contains("empty.csv" + StringTable.Im(), summary);
            Assert.Single(Directory.GetFiles(folder, "empty*"));
            JObject json = JObject.Parse(File.ReadAllText(Path.Combine(folder, "club" + StringTable.IO())));
            Assert.Equal("Club Pairs", (string)json["title"]);
            Assert.Equal(new[] { 1, 2 }, json["boards"].Select(b => (int)b["board"]));
            Assert.Equal("AKQJ.T98.765.432", (string)json["boards"][1]["east"]);
            Assert.Equal(json.ToString(), JObject.Parse(File.ReadAllText(Path.Combine(webFolder, "club" + StringTable.IO()))).ToString());
        }

        // J13: DataValidator on the file finds a board outside its round and a board missing from a
        // finished round; ResultsForm lists them and closes with Yes only after the confirm prompt.
        [Fact]
        public void ValidationFindingsAndProceedConfirm()
        {
            string db = NewDatabase("(1, 1, 1, 1, 1, 2, 1, 'N', '4S', '=', ''), (1, 1, 1, 2, 1, 2, 2, 'E', '3NT', '-1', ''), (1, 1, 1, 3, 1, 2, 1, 'S', '2H', '+1', ''), (1, 1, 1, 9, 1, 2, 1, 'N', '1C', '=', ''), "
                + "(1, 2, 1, 1, 3, 4, 3, 'N', '3S', '=', ''), (1, 2, 1, 2, 3, 4, 3, 'S', '2D', '=', ''), (1, 1, 2, 4, 1, 3, 1, 'N', '1NT', '=', '')");
            ValidationReport report = DataValidator.Validate(db);
            Assert.True(report.Succeeded, report.ErrorMessage);
            // Row, Column and Length carry table, round and board.
            Assert.Equal(new[] { "1|1|9", "2|1|3" }, report.Findings.Select(f => f.Row + "|" + f.Column + "|" + f.Length));
            Assert.Equal(2, report.ErrorCount());

            string prompt = null;
            DialogResult result;
            SynchronizationContext previous = SynchronizationContext.Current;
            using (var viewer = new ResultsForm(db, "Proceed"))
            {
                // The viewer loads its report when shown; the test runs that load itself, with its
                // continuation queued here, so the rows are there before the dialog opens.
                var queue = new QueueContext();
                SynchronizationContext.SetSynchronizationContext(queue);
                var load = (System.Threading.Tasks.Task)Call(viewer, "LoadReportAsync");
                for (int i = 0; i < 1000 && !load.IsCompleted; i++) { queue.RunPosted(); Thread.Sleep(20); }
                queue.RunPosted();
                SynchronizationContext.SetSynchronizationContext(previous);
                Assert.Equal(2, Field<DataGridView>(viewer, "grid").Rows.Count);
                viewer.Show();
                Assert.All(new[] { "closeButton", "proceedButton" }, name => Assert.True(viewer.ClientRectangle.Contains(viewer.RectangleToClient(Field<Button>(viewer, name).RectangleToScreen(Field<Button>(viewer, name).ClientRectangle))), name));
                using (WhileModal(form =>
                {
                    if (MessageText(form) != null)
                    {
                        prompt = MessageText(form);
                        form.DialogResult = DialogResult.Yes;
                    }
                }))
                    Field<Button>(viewer, "proceedButton").PerformClick();
                result = viewer.DialogResult;
            }
            Assert.Equal(DialogResult.Yes, result);
            Assert.Equal(StringTable.pj(), prompt);
        }
    }
}
