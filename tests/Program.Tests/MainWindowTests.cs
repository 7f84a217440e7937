using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using App;
using StringTables;
using VelnoLin;
using Xunit;
using static Program.Tests.Reflect;

namespace Program.Tests
{
    public class MainWindowTests
    {
        static void Click(Control control) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });

        /// <summary>Two tables, three boards a round over three rounds, with the given ReceivedData rows.</summary>
        static string NewDatabase(string receivedRows = null)
        {
            string path = Path.Combine(Path.GetTempPath(), "mainwindow_" + Guid.NewGuid().ToString("N") + ".bws");
            Assert.True(Scoring.CreateDatabase(path, "Main", 2, 3, false, out string error), error);
            if (receivedRows != null)
                Rows(path, "INSERT INTO [ReceivedData] ([Section], [Table], [Round], [Board], [PairNS], [PairEW], [Declarer], [NS/EW], [Contract], [Result], [Score_NS], [Select_Status]) VALUES " + receivedRows);
            return path;
        }

        // J1: the first start asks for the folders and writes the settings file; a start with the
        // file shows the main window as Bridge.Program.Main does without asking: the score server
        // answers on 5050, the log box has the port, licence and status lines, the dashboard is open
        // (and closes without its refresh running on).
        [Fact]
        public void StartServesOnPortLogsStatusAndOpensDashboard()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mainwindow_" + Guid.NewGuid().ToString("N"));
            string settingsFile = Path.Combine(folder, "settings.txt"), data = Path.Combine(folder, "data"), logs = Path.Combine(folder, "logs");
            Directory.CreateDirectory(folder);
            int asked = 0;
            Action<Form> answer = form =>
            {
                if (!(form is PathSetupForm)) return;
                asked++;
                Field<TextBox>(form, "txtDataFolder").Text = data;
                Field<TextBox>(form, "txtLogFolder").Text = logs;
                Call(form, "SaveAndClose");
            };
            using (WhileModal(answer))
            {
                using (var main = new frmMain())
                {
                    main.GetType().GetField("settingsPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, settingsFile);
                    Call(main, "LoadSettingsFile");
                }
                Assert.Equal(1, asked);
                Assert.True(Directory.Exists(data) && Directory.Exists(logs));
                Assert.Equal(data, File.ReadAllLines(settingsFile)[0]);

                frmMain started = StartMainWindow(settingsFile, data, false);
                try
                {
                    Assert.Equal(1, asked);
                    Assert.Equal(data, started.GetSettings().DataFolder);
                    using (var client = new System.Net.Http.HttpClient())
                        Assert.Equal(System.Net.HttpStatusCode.OK, Pump(() => client.GetAsync("http://127.0.0.1:5050/")).StatusCode);
                    string log = Field<TextBox>(started, "logBox").Text;
                    Assert.Contains(string.Format(StringTable.ServerPortMessage(), 5050), log);
                    Assert.Contains(StringTable.LicenseLabel() + LicenseStore.GetDescription(), log);
                    Assert.Contains(StringTable.StatusPrefix(), log);
                    Assert.True(DashboardForm.Current != null && DashboardForm.Current.Visible);
                    // Closing the dashboard window stops its refresh, which would reach the closed window.
                    var refresh = Field<System.Windows.Forms.Timer>(DashboardForm.Current, "refreshTimer");
                    DashboardForm.Current.Close();
                    Assert.False(refresh.Enabled);
                }
                finally
                {
                    CloseMainWindow(started);
                }
            }
        }

        // J2: opening a session database shows its name, lists its tables after the overview
        // entry, makes a backup copy in the archive folder and clears the cached result files.
        [Fact]
        public void OpeningDatabaseListsTablesAndMakesBackup()
        {
            string db = NewDatabase();
            string archive = Path.Combine(Path.GetTempPath(), "mainwindow_" + Guid.NewGuid().ToString("N"));
            using (var main = new frmMain())
            {
                main.GetSettings().ArchiveFolder = archive;
                frmMain.SelectedFiles.Add(db);
                main.SetFilePath(db);

                Assert.Equal(StringTable.FileNamePrefix() + Path.GetFileName(db), Field<Label>(main, "fileNameLabel").Text);
                List<string> items = Field<ComboBox>(main, "filterBox").Items.Cast<object>().Select(o => o.ToString()).ToList();
                Assert.Equal(StringTable.NoTableItem(), items[0]);
                Assert.Contains("ReceivedData", items);
                Assert.Contains("RoundData", items);
                Assert.Empty(frmMain.SelectedFiles);
            }
            Assert.Single(Directory.GetFiles(archive, Path.GetFileNameWithoutExtension(db) + "*", SearchOption.AllDirectories));
        }

        // J3: a table chosen in the list is edited and saved by its primary key, then the selected
        // row is deleted.
        [Fact]
        public void TableBrowserSavesEditAndDeletesRow()
        {
            string db = NewDatabase("(1, 1, 1, 1, 1, 2, 1, 'N', '4S', '=', '420', 'N'), (1, 2, 1, 1, 3, 4, 3, 'N', '2H', '+1', '140', 'N')");
            var messages = new List<string>();
            using (var main = new frmMain())
            using (WhileModal(form => { if (MessageText(form) != null) { messages.Add(MessageText(form)); form.DialogResult = DialogResult.Yes; } }))
            {
                main.filePathBox.Text = db;
                Field<ComboBox>(main, "filterBox").Items.Add("ReceivedData");
                Field<ComboBox>(main, "filterBox").SelectedItem = "ReceivedData";
                Call(main, "OnTableSelected", main, EventArgs.Empty);
                DataTable table = Field<DataTable>(main, "dataTable");
                Assert.Equal("ID", table.PrimaryKey.Single().ColumnName);

                table.Rows[1]["Contract"] = "3NT";
                Call(main, "SaveChanges", main, EventArgs.Empty);
                Assert.Equal(new[] { "4S", "3NT" }, Rows(db, "SELECT [Contract] FROM [ReceivedData] ORDER BY [ID]"));

                DataGridView grid = Field<DataGridView>(main, "dataGrid");
                grid.CurrentCell = grid.Rows[0].Cells[0];
                Call(main, "DeleteSelectedRow", main, EventArgs.Empty);

                // A row added in the grid is inserted and a row deleted there is deleted.
                table = Field<DataTable>(main, "dataTable");
                DataRow added = table.NewRow();
                added["ID"] = 7;
                added["Contract"] = "1NT";
                table.Rows.Add(added);
                table.Rows[0].Delete();
                Call(main, "SaveChanges", main, EventArgs.Empty);
            }
            Assert.Equal(new[] { "7|1NT" }, Rows(db, "SELECT [ID], [Contract] FROM [ReceivedData]"));
            Assert.Equal(new[] { StringTable.SaveComplete(), string.Format(StringTable.ConfirmDeleteMemberPrompt(), 1, "ReceivedData"), StringTable.DeleteComplete(), StringTable.SaveComplete() }, messages);
        }

        // J4: the boards overview lists every board of every round, in board order, with the
        // entered result and score; a score saved through ExportScore joins it, one for a board
        // outside the table's round is refused.
        [Fact]
        public void BoardsOverviewShowsEveryBoardWithItsResult()
        {
            // Board 2 is vulnerable for NS; Score_NS holding the EW pair's number is the case the
            // overview computes the declarer's score for.
            string db = NewDatabase("(1, 1, 1, 2, 1, 2, 1, 'N', '4S', '=', '2', 'N')");
            using (var main = new frmMain())
            {
                main.filePathBox.Text = db;
                Assert.True(main.ExportScore(db, new frmMain.BridgeScore { Section = "1", Table = 2, Round = 2, Board = 5, PairNS = 4, PairEW = 2, Declarer = "E", Contract = "3NT", Result = "-1", LeadCard = "SK" }));
                Assert.False(main.ExportScore(db, new frmMain.BridgeScore { Section = "1", Table = 2, Round = 2, Board = 1, PairNS = 4, PairEW = 2, Declarer = "E", Contract = "3NT", Result = "=" }));
                main.LoadTable(StringTable.DefaultTableName(), "ASC", "ASC", "ASC");

                DataTable overview = (DataTable)Field<DataGridView>(main, "dataGrid").DataSource;
                Assert.Equal(18, overview.Rows.Count);
                Assert.Equal(Enumerable.Range(1, 9).SelectMany(b => new[] { b, b }), overview.Rows.Cast<DataRow>().Select(r => (int)r["Board"]));
                DataRow entered = overview.Rows.Cast<DataRow>().Single(r => (int)r["Board"] == 2 && (int)r["Table"] == 1);
                Assert.Equal("4S|=|2|Pair 2: 620", string.Join("|", entered["Contract"], entered["Result"], entered["Score_NS"], entered["RecordDate"]));
                DataRow saved = overview.Rows.Cast<DataRow>().Single(r => (int)r["Board"] == 5 && (int)r["Table"] == 2);
                Assert.Equal("3 NT|-1|2", string.Join("|", saved["Contract"], saved["Result"], saved["Declarer"]));
                Assert.Equal(16, overview.Rows.Cast<DataRow>().Count(r => (string)r["RecordDate"] == Tools.VarDeleteFlag()));

                // A correction that comes with no contract still replaces the score it names.
                main.ExportBoardScore(1, new frmMain.BridgeScore { Section = "1", Table = 1, Round = 1, Board = 2, PairNS = 1, PairEW = 2, Declarer = "N", Result = "=" });
            }
            Assert.Equal(new[] { "2|", "5|3 NT" }, Rows(db, "SELECT [Board], [Contract] FROM [ReceivedData] ORDER BY [Board]"));
        }

        // J5: the main window opens the score dialog from the scores view on a board with no
        // result: a first score is saved as a new row, the next board as a pass; an entered board
        // is corrected in place of its row and the pass deleted; "fill missing" scores both.
        [Fact]
        public void ScoreDialogEntersCorrectsPassesAndDeletes()
        {
            string db = NewDatabase("(1, 1, 1, 1, 1, 2, 1, 'N', '4S', '=', '', 'N')");
            var messages = new List<string>();
            bool driven = false, stayed = false;
            using (var main = new frmMain())
            using (WhileModal(form =>
            {
                if (MessageText(form) != null) { messages.Add(MessageText(form)); form.DialogResult = DialogResult.Yes; }
                else if (form is ScoreEntryForm dialog && !driven)
                {
                    driven = true;
                    // With no database path the save keeps the board on screen.
                    int board = Field<int>(dialog, "rowIndex");
                    main.filePathBox.Text = "";
                    Call(dialog, "OnSaveClick", dialog, EventArgs.Empty);
                    stayed = Field<int>(dialog, "rowIndex") == board;
                    main.filePathBox.Text = db;
                    Click(All(dialog).OfType<Button>().First(b => b.Text == "4" + StringTable.Dp()));
                    Call(dialog, "OnSouthClick", dialog, EventArgs.Empty);
                    Call(dialog, "OnMadeClick", dialog, EventArgs.Empty);
                    dialog.LeadCard = StringTable.DQ() + StringTable.Dx();
                    Call(dialog, "OnSaveClick", dialog, EventArgs.Empty);
                    Call(dialog, "OnPassClick", dialog, EventArgs.Empty);
                    Call(dialog, "OnSaveClick", dialog, EventArgs.Empty);
                    for (int i = 0; i < 3; i++) Call(dialog, "OnPreviousBoardClick", dialog, EventArgs.Empty);
                    Call(dialog, "OnRestartClick", dialog, EventArgs.Empty);
                    Click(All(dialog).OfType<Button>().First(b => b.Text == "5" + StringTable.DP()));
                    Call(dialog, "OnDoubledClick", dialog, EventArgs.Empty);
                    Call(dialog, "OnSouthClick", dialog, EventArgs.Empty);
                    Click(All(dialog).OfType<Button>().First(b => b.Text == string.Format(StringTable.Dw(), 2)));
                    dialog.LeadCard = StringTable.Dp() + StringTable.Dx();
                    Call(dialog, "OnSaveClick", dialog, EventArgs.Empty);
                    Call(dialog, "OnNextBoardClick", dialog, EventArgs.Empty);
                    // The delete asks first; it runs after this tick so the next tick answers.
                    dialog.BeginInvoke(new Action(() => { Call(dialog, "DeleteScore"); dialog.Close(); }));
                }
            }))
            {
                main.filePathBox.Text = db;
                Call(main, "RefreshRecords", main, EventArgs.Empty);
                DataGridView grid = Field<DataGridView>(main, "dataGrid");
                Assert.Equal(18, ((DataTable)grid.DataSource).Rows.Count);
                Assert.Equal(DBNull.Value, ((DataTable)grid.DataSource).Rows[1]["ScoreId"]);
                grid.CurrentCell = grid.Rows[1].Cells[0];
                Call(main, "OpenRecordEditor", main, EventArgs.Empty);
                Assert.True(driven && stayed);
                Call(main, "FillMissingScores", main, EventArgs.Empty);
            }
            Assert.Equal(new[] { "1|2|S|4 H|=|SK|620", "1|1|S|5 DX|-2|HK|-300" }, Rows(db, "SELECT [Table], [Board], [NS/EW], [Contract], [Result], [LeadCard], [Score_NS] FROM [ReceivedData] ORDER BY [ID]"));
            Assert.Equal(new[] { StringTable.dm(), StringTable.@do() }, messages);
        }
    }
}
