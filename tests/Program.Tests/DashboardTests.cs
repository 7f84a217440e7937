using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using StringTables;
using VelnoLin;
using Xunit;
using static Program.Tests.Reflect;

namespace Program.Tests
{
    public class DashboardTests
    {
        static object Field(object owner, string name) => owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        static object Get(object row, string name) => row.GetType().GetProperty(name).GetValue(row);

        /// <summary>Scoring's two-table movement (round 1: table 1 pairs 1-2, table 2 pairs 3-4), two boards a round.</summary>
        static string NewDatabase(bool oddPairs = false)
        {
            string path = Path.Combine(Path.GetTempPath(), "dashtests_" + Guid.NewGuid().ToString("N") + ".bws");
            Assert.True(Scoring.CreateDatabase(path, "Club night", 2, 2, oddPairs, out string error), error);
            return path;
        }

        static void Sql(string path, string sql)
        {
            using (var conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                new SQLiteCommand(sql, conn).ExecuteNonQuery();
            }
        }

        /// <summary>Entered results: (table, round, board, NS pair, EW pair, declarer, contract, result, NS score or NULL).</summary>
        static void Enter(string path, string rows)
        {
            Sql(path, "INSERT INTO [ReceivedData] ([Section], [Table], [Round], [Board], [PairNS], [PairEW], [NS/EW], [Contract], [Result], [Score_NS], [DateLog], [TimeLog]) SELECT 1, * , date('now'), time('now') FROM (VALUES " + rows + ")");
        }

        static JObject Payload(DashboardForm dash)
        {
            string script = ((Control)Field(dash, "webView")).Text;
            Assert.StartsWith(StringTable.Text1921(), script);
            return JObject.Parse(script.Substring(StringTable.Text1921().Length, script.Length - StringTable.Text1921().Length - StringTable.Text1922().Length));
        }

        static void ResetTimer()
        {
            DashboardForm.ResetState();
            frmMain.SelectedFiles.Clear();
        }

        // J14: a session database made by the program with entered results: the tables page marks a
        // complete and an incomplete table and a sit-out; the rankings follow the matchpoints; one
        // tick's payload carries the countdown of a started round and the manual-edit notice.
        [Fact]
        public void DashboardShowsTablesRankingsAndCountdown()
        {
            ResetTimer();
            string db = NewDatabase();
            try
            {
                using (var main = new frmMain())
                using (var dash = new DashboardForm())
                {
                    main.filePathBox.Text = db;
                    // Before any result both tables are still playing.
                    Assert.Equal(2, WaitEstimate.Build(null, 1, 1, dash.BuildStandings()).ActiveCount);
                    Enter(db, "(1, 1, 1, 1, 2, 'N', '4S', '=', '420'), (1, 1, 2, 1, 2, 'N', '3NT', '-1', NULL), (2, 1, 1, 3, 4, 'N', '4S', '+1', '450')");

                    List<object> tables = dash.BuildStandings();
                    Assert.Equal(new object[] { true, false }, tables.Select(t => Get(t, "Tamamlandi")));
                    Assert.Equal(new object[] { 0, 1 }, tables.Select(t => Get(t, "Eksik")));
                    Assert.All(tables, t => Assert.Equal(false, Get(t, "Kayipsiz")));

                    // Board 1: pair 3 (NS, 450) beats pair 1 (NS, 420), so pairs 3 and 2 have every
                    // matchpoint and pairs 1 and 4 none; board 2 was played at one table only.
                    List<object> ranking = dash.BuildReportRows();
                    Assert.Equal(new[] { "(2)", "(3)", "(1)", "(4)" }, ranking.Select(r => (string)Get(r, "Name")).Take(2).OrderBy(n => n).Concat(ranking.Select(r => (string)Get(r, "Name")).Skip(2).OrderBy(n => n)));
                    Assert.Equal(new[] { "100.00", "100.00", "0.00", "0.00" }, ranking.Select(r => (string)Get(r, "Percent")));
                    Assert.Equal("2", Get(ranking.Single(r => (string)Get(r, "Name") == "(1)"), "Count"));

                    Sql(db, "UPDATE [ReceivedData] SET [Remarks] = 'Adjusted 60-40' WHERE [Table] = 2");
                    frmMain.SessionSeconds = 600;
                    frmMain.SessionStart = DateTime.Now;
                    IntPtr handle = dash.Handle;
                    dash.Refresh();
                    JObject payload = Payload(dash);
                    Assert.Matches("^(09:5\\d|10:00)$", (string)payload["geriSayim"]);
                    Assert.InRange((int)payload["sonrakiAdimSanyie"], 590, 600);
                    Assert.Equal(StringTable.Text515(), (string)payload["sonrakiAdimBaslik"]);
                    Assert.Equal(4, ((JArray)payload["grupTablo"]).Count);
                    Assert.Equal(2, ((JArray)payload["dogrulamalar"]).Count);
                    Assert.True((bool)payload["mudahaleVar"]);
                    Assert.Contains(string.Format(StringTable.Text603(), 2, 1), (string)payload["mudahaleOzet"]);
                }

                // With odd pairs the highest pair sits out: its table is a bye and counts as complete.
                string odd = NewDatabase(true);
                using (var main = new frmMain())
                using (var dash = new DashboardForm())
                {
                    main.filePathBox.Text = odd;
                    object bye = dash.BuildStandings().Single(t => (bool)Get(t, "Kayipsiz"));
                    Assert.True((bool)Get(bye, "Tamamlandi"));
                    Assert.Equal(StringTable.Text611(), Get(bye, "Eslesme2"));
                }

                // A two-team match: board 1 is 4S= (420) in the open room and 4S-1 (-50) in the
                // closed room, 10 IMPs to the home team; board 2 is played in one room only.
                string match = Path.Combine(Path.GetTempPath(), "dashtests_" + Guid.NewGuid().ToString("N") + ".bws");
                Assert.True(StorageManager.TryCreateDatabase(match, "Match", "Lions", "Tigers", 2, out string error), error);
                Sql(match, "INSERT INTO [ReceivedData] ([Section], [Table], [Round], [Board], [PairNS], [PairEW], [NS/EW], [Contract], [Result]) VALUES (1, 1, 1, 1, 1, 201, 'N', '4S', '='), (2, 1, 1, 1, 101, 301, 'N', '4S', '-1'), (1, 1, 1, 2, 1, 201, 'N', '1NT', '=')");
                using (var main = new frmMain())
                using (var dash = new DashboardForm())
                {
                    main.filePathBox.Text = match;
                    List<object> teams = dash.BuildReportRows();
                    Assert.Equal(new[] { "LIONS", "TIGERS" }, teams.Select(r => (string)Get(r, "Name")));
                    Assert.Equal(new[] { 10, 0 }, teams.Select(r => (int)Get(r, "Imps")));
                    Assert.Equal(new object[] { 1, 1 }, teams.Select(r => Get(r, "Boards")));
                }

                // A file that is not a database: the refresh logs it and completes.
                string broken = Path.Combine(Path.GetTempPath(), "dashtests_" + Guid.NewGuid().ToString("N") + ".bws");
                File.WriteAllText(broken, "not a database");
                using (var main = new frmMain())
                using (var dash = new DashboardForm())
                {
                    main.filePathBox.Text = broken;
                    IntPtr handle = dash.Handle;
                    dash.Refresh();
                }
            }
            finally
            {
                ResetTimer();
            }
        }

        // J8 (the dashboard's share): the tick starts a round once a score is in, turns an
        // expired round into the break, and after the break moves to the next round when every
        // table finished.
        [Fact]
        public void TickStartsBreaksAndAdvancesRounds()
        {
            ResetTimer();
            string db = NewDatabase();
            try
            {
                using (var main = new frmMain())
                using (var dash = new DashboardForm())
                {
                    main.filePathBox.Text = db;
                    IntPtr handle = dash.Handle;
                    Enter(db, "(1, 1, 1, 1, 2, 'N', '4S', '=', '420')");
                    dash.Refresh();
                    Assert.True(frmMain.SessionStart.HasValue);
                    Assert.False(frmMain.IsStopped);

                    frmMain.SessionStart = DateTime.Now.AddSeconds(-frmMain.SessionSeconds - 1);
                    dash.Refresh();
                    Assert.True(frmMain.IsStopped);
                    Assert.Equal(StringTable.Text514(), (string)Payload(dash)["sonrakiAdimBaslik"]);

                    Enter(db, "(1, 1, 2, 1, 2, 'N', '4S', '=', '420'), (2, 1, 1, 3, 4, 'N', '4S', '=', '420'), (2, 1, 2, 3, 4, 'N', '4S', '=', '420')");
                    frmMain.SessionStart = DateTime.Now.AddSeconds(-frmMain.ExtensionCount * 60 - 1);
                    dash.Refresh();
                    Assert.Equal(2, DashboardForm.displayedRound);
                    Assert.False(frmMain.IsStopped);
                    Assert.Equal(frmMain.GetSessionSeconds(2), frmMain.SessionSeconds);
                    Assert.Equal(string.Format(StringTable.Text510(), frmMain.SessionSeconds / 60, frmMain.SessionSeconds % 60), (string)Payload(dash)["geriSayim"]);
                }
            }
            finally
            {
                ResetTimer();
            }
        }

        // J14: the page's messages (minimise, full screen and back, leave full screen only when in
        // it) and the page rotation that spreads rows evenly over the pages.
        [Fact]
        public void PageMessagesAndRotation()
        {
            using (var main = new frmMain())
            using (var dash = new DashboardForm())
            {
                IntPtr handle = dash.Handle;
                dash.FormBorderStyle = FormBorderStyle.None;
                Call(dash, "DashboardForm_Load", dash, EventArgs.Empty);
                ((Timer)Field(dash, "refreshTimer")).Stop();
                Action<string> post = message => Call(dash, "WebView_WebMessageReceived", dash, new CoreWebView2WebMessageReceivedEventArgs(message));

                post(StringTable.Text617());
                Assert.False((bool)Field(dash, "isFullScreen"));
                Assert.Equal(FormBorderStyle.Sizable, dash.FormBorderStyle);
                post(StringTable.Text619());
                Assert.False((bool)Field(dash, "isFullScreen"));
                post(StringTable.Text617());
                Assert.True((bool)Field(dash, "isFullScreen"));
                post(StringTable.Text619());
                Assert.False((bool)Field(dash, "isFullScreen"));
                post(StringTable.Text618());
                Assert.Equal(FormWindowState.Minimized, dash.WindowState);

                var rows = Enumerable.Range(1, 30).Cast<object>().ToList();
                var args = new object[] { rows, null, 24 };
                var pages = Enumerable.Range(0, 3).Select(i => (List<object>)Call(dash, "TakeTablesPage", args)).ToList();
                Assert.Equal(string.Format(StringTable.Text541(), 1, 2), args[1]);
                Assert.Equal(new[] { 1, 16, 1 }, pages.Select(p => (int)p[0]));
                Assert.All(pages, p => Assert.Equal(15, p.Count));
            }
        }

        // J16: two session files, the same two players at different pair numbers in each, merged
        // in MainForm2: their rows line up in one group, a pair missing from a file gets the
        // placeholder there; the loaded switch, copy and clear act on the main window's choice.
        [Fact]
        public void MergedResultsLineUpTheSamePair()
        {
            ResetTimer();
            string first = NewDatabase(), second = NewDatabase(true);
            Sql(first, "INSERT INTO [PlayerNumbers] ([Section], [Table], [Direction], [Number], [Name]) VALUES (1, 1, 'N', '11', 'Ann Smith'), (1, 1, 'S', '12', 'Bob Jones'), (1, 2, 'E', '13', 'Cy Brown')");
            Sql(second, "INSERT INTO [PlayerNumbers] ([Section], [Table], [Direction], [Number], [Name]) VALUES (1, 2, 'N', '11', 'Ann Smith'), (1, 2, 'S', '12', 'Bob Jones')");
            Enter(first, "(1, 1, 1, 1, 2, 'N', '4S', '=', '420')");
            Enter(second, "(1, 2, 3, 1, 3, 'N', '4S', '=', '420')");
            try
            {
                using (var main = new frmMain())
                {
                    main.filePathBox.Text = second;
                    frmMain.SelectedFiles.Add(first);

                    List<ScoreGroup> groups = Importer.MergeParticipants(frmMain.LoadEntries());
                    ScoreGroup pair = groups.Single(g => g.Label.Contains("Ann Smith"));
                    Assert.Equal(1, pair.Entries[0].Number);
                    Assert.Equal(3, pair.Entries[1].Number);
                    ScoreGroup absent = groups.Single(g => g.Label == "Cy Brown");
                    Assert.Null(absent.Entries[1]);

                    using (var form = new MainForm2())
                    {
                        form.Show();
                        var grid = (DataGridView)Field(form, "grid");
                        Assert.Equal(3 + 2 * 2 + 2, grid.Columns.Count);
                        DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[2].Value == "Cy Brown");
                        Assert.Equal(StringTable.Dj(), row.Cells[5].Value);

                        ((CheckBox)Field(form, "chkLoaded")).Checked = false;
                        Assert.False(frmMain.HasFiles());
                        ((CheckBox)Field(form, "chkLoaded")).Checked = true;

                        string question = null;
                        using (WhileModal(dialog =>
                        {
                            if (dialog.GetType().Name != "MessageBoxForm") return;
                            question = dialog.Text;
                            dialog.DialogResult = DialogResult.Yes;
                        }))
                        {
                            Call(form, "CopyTable");
                            Assert.Null(question);
                            Assert.Contains("Cy Brown", Clipboard.GetText());
                            Call(form, "ClearSelection");
                        }
                        Assert.Equal(StringTable.QF(), question);
                        Assert.Empty(frmMain.SelectedFiles);
                        Assert.True(form.IsDisposed);
                    }
                }
            }
            finally
            {
                frmMain.IsLoaded = true;
                ResetTimer();
            }
        }

        // The rules the merged and validated results rest on: a declarer number of the other side
        // marks a swapped entry; an adjusted score's shares; a bye or an empty pair drops out.
        [Fact]
        public void ImporterRules()
        {
            Assert.True(Importer.MatchesSide("N", 2, 1, 2));
            Assert.False(Importer.MatchesSide("S", 1, 1, 2));
            Assert.True(Importer.MatchesSide("W", "1", 1, 2));
            Assert.False(Importer.MatchesSide("E", 2, 1, 2));
            Assert.False(Importer.MatchesSide("N", 2, 2, 2));
            Assert.False(Importer.MatchesSide("", 2, 1, 2));

            Assert.Equal(Tuple.Create(0.6, 0.4), Importer.ParseRatio("Adjusted 60-40"));
            Assert.Equal(-1d, Importer.ParseRatio("Adjusted").Item1);

            Assert.True(new TeamScore { Bye = true, BoardsPlayed = 3, Contact = "x" }.IsEmpty());
            Assert.True(new TeamScore().IsEmpty());
            Assert.False(new TeamScore { Contact = "x" }.IsEmpty());
            Assert.Equal(50d, new TeamScore().Percentage());
        }
    }
}
