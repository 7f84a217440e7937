using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using StringTables;
using VelnoLin;
using Xunit;
using static Program.Tests.Reflect;

namespace Program.Tests
{
    public class ServerTests
    {
        /// <summary>Two tables, three boards a round (Scoring's two-table movement: round 1 has boards 1-3, pairs 1-2 at table 1).</summary>
        static string NewDatabase()
        {
            string path = Path.Combine(Path.GetTempPath(), "servertests_" + Guid.NewGuid().ToString("N") + ".bws");
            Assert.True(Scoring.CreateDatabase(path, "Server", 2, 3, false, out string error), error);
            return path;
        }

        /// <summary>While a modal dialog runs: picks the file in a file dialog, and answers a message box Yes (or OK), keeping its text.</summary>
        static System.Windows.Forms.Timer WhileModal(string file, List<string> messages)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                {
                    List<Button> buttons = form.Controls.OfType<Button>().ToList();
                    if (form.GetType().Name == "DialogForm")
                    {
                        form.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                        buttons.First(b => b.Text == "Open").PerformClick();
                    }
                    else if (form.GetType().Name == "MessageBoxForm")
                    {
                        messages.Add(Field<string>(form, "msgbox_text"));
                        (buttons.FirstOrDefault(b => b.Text == "Yes") ?? buttons.First(b => b.Text == "OK")).PerformClick();
                    }
                }
            };
            timer.Start();
            return timer;
        }

        static HttpResponseMessage Post(HttpClient client, string path, string form) =>
            Pump(() => client.PostAsync(Server + path, new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded")));

        static string Server;

        /// <summary>
        /// A session database open in the main window with the score server running: on a free
        /// port, or on the port of a server already started in this process (a second start is
        /// ignored).
        /// </summary>
        static frmMain StartServer(string db)
        {
            var main = new frmMain();
            IntPtr handle = main.Handle;
            main.filePathBox.Text = db;
            main.GetSettings().ScoreDatabaseFile = db;
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            main.GetSettings().StartListening(port);
            var listener = (HttpListener)typeof(ScoreHttpServer).GetField("listener", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Server = "http://127.0.0.1:" + new Uri(listener.Prefixes.First().Replace("+", "localhost")).Port;
            ScoreHttpServer.ClearClientCaches();
            return main;
        }

        // J9: the main window's import of a players CSV adds the new codes, then updates the changed
        // names, with the counts it reports; the name lookup reads them back.
        [Fact]
        public void PlayersCsvImportAddsThenUpdates()
        {
            string db = NewDatabase();
            string csv = Path.Combine(Path.GetTempPath(), "servertests_players_" + Guid.NewGuid().ToString("N") + ".csv");
            var messages = new List<string>();
            using (var main = new frmMain())
            {
                main.GetSettings().ScoreDatabaseFile = db;
                File.WriteAllText(csv, "Code;First names;Last name\n101;anne marie;smith\n102;bob;jones\n");
                using (WhileModal(csv, messages)) Call(main, "ImportFromFile", main, EventArgs.Empty);
                Assert.Contains(StringTable.ImportDoneAdded() + "2" + StringTable.ImportDoneUpdated() + "0", messages.Last());
                File.WriteAllText(csv, "Code;First names;Last name\n101;anne;smith\n102;bob;jones\n103;carl;berg\n");
                using (WhileModal(csv, messages)) Call(main, "ImportFromFile", main, EventArgs.Empty);
                Assert.Contains(StringTable.ImportDoneAdded() + "1" + StringTable.ImportDoneUpdated() + "1", messages.Last());
                Dictionary<string, string> names = main.GetSettings().LoadNameMap();
                Assert.Equal(new[] { "Anne SMITH", "Bob JONES", "Carl BERG" }, new[] { names["101"], names["102"], names["103"] });
            }
        }

        // J17: the table page of a QR link; a score posted from it lands in ReceivedData through the
        // main window's ExportScore and gets its computed score (4S made vulnerable, 3NT doubled two
        // down vulnerable); the players registered there are seated in PlayerNumbers; the UDP probe
        // on 5051 is answered (by whichever program holds that port).
        [Fact]
        public void ScoresAndPlayersPostedOverHttpLandInTheSession()
        {
            string db = NewDatabase();
            using (var conn = new SQLiteConnection("Data Source=" + db))
            {
                conn.Open();
                new SQLiteCommand("INSERT INTO [PlayerNames] ([ID], [Name], [strID]) VALUES (101, 'Anne SMITH', '101')", conn).ExecuteNonQuery();
            }
            using (var main = StartServer(db))
            using (var client = new HttpClient())
            {
                string url = (string)typeof(QrCatalogForm).GetMethod("BuildTableUrl", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "127.0.0.1", "A", 1 });
                string page = Pump(() => client.GetStringAsync(url.Replace("http://127.0.0.1:5050", Server)));
                Assert.Contains("Table A-1 - round 1", page);
                Assert.Contains("<option>3</option>", page);

                Assert.Equal(HttpStatusCode.OK, Post(client, "/score", "s=A&t=1&r=1&b=2&contract=4S&declarer=N&result=%3D&lead=SK").StatusCode);
                Assert.Equal(HttpStatusCode.OK, Post(client, "/score", "s=A&t=1&r=1&b=3&contract=3NTX&declarer=E&result=-2&lead=H5").StatusCode);
                ScoreHttpServer.RecalculateScores(db);
                Assert.Equal(new[] { "1|1|1|2|1|2|N|4S|=|620", "1|1|1|3|1|2|E|3NTX|-2|500" },
                    Rows(db, "SELECT [Section], [Table], [Round], [Board], [PairNS], [PairEW], [NS/EW], REPLACE([Contract], ' ', ''), [Result], [Score_NS] FROM [ReceivedData] ORDER BY [Board]"));

                Assert.Equal(HttpStatusCode.OK, Post(client, "/register", "s=A&t=1&r=1&ns1=101&ns2=102&ew1=103&ew2=104&ew2name=Dan+Holm").StatusCode);
                Assert.Equal(new[] { "N|101|Anne SMITH|1", "S|102||1", "E|103||1", "W|104|Dan Holm|1" },
                    Rows(db, "SELECT [Direction], [Number], [Name], [Round] FROM [PlayerNumbers] WHERE [Section] = 1 AND [Table] = 1 ORDER BY INSTR('NSEW', [Direction])"));
            }

            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 5000;
                byte[] probe = Encoding.UTF8.GetBytes(StringTable.PY());
                udp.Send(probe, probe.Length, new IPEndPoint(IPAddress.Loopback, DiscoveryResponder.DiscoveryPort));
                IPEndPoint from = null;
                Assert.StartsWith(StringTable.Px(), Encoding.UTF8.GetString(udp.Receive(ref from)));
            }
        }

        // J17: a client that posts for a table other than its own is refused, and stays refused
        // until the sessions are cleared.
        [Fact]
        public void ClientPostingForAnotherTableIsBlockedUntilCleared()
        {
            string db = NewDatabase();
            using (var main = StartServer(db))
            using (var client = new HttpClient())
            {
                // A link for a table not in the session ties the phone to nothing.
                Assert.Equal(HttpStatusCode.NotFound, Pump(() => client.GetAsync(Server + "/table?t=9&s=A")).StatusCode);
                Assert.Null(ScoreHttpServer.ClientSessions["127.0.0.1"].CurrentKey);
                Assert.Equal(HttpStatusCode.OK, Pump(() => client.GetAsync(Server + "/table?t=1&s=A")).StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, Post(client, "/score", "s=A&t=2&r=1&b=1&contract=1NT&declarer=S&result=%3D").StatusCode);
                ScoreHttpServer.ClientSession session = ScoreHttpServer.ClientSessions["127.0.0.1"];
                Assert.True(session.IsBlocked());
                Assert.Equal("A-1", session.CurrentKey);
                Assert.Equal(HttpStatusCode.Forbidden, Pump(() => client.GetAsync(Server + "/table?t=1&s=A")).StatusCode);
                Assert.Empty(Rows(db, "SELECT * FROM [ReceivedData]"));

                ScoreHttpServer.ClearClientCaches();
                Assert.Equal(HttpStatusCode.OK, Pump(() => client.GetAsync(Server + "/table?t=2&s=A")).StatusCode);
            }
        }

        /// <summary>A licence file signed with a throwaway key made here, so it never passes the program's own key.</summary>
        static void WriteLicence(string path, string expires, bool tamper)
        {
            string text = "Licence=T-1\nClub=Test Club\nClubCode=TC\nTables=12\nExpires=" + expires;
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(text), "SHA256"));
                File.WriteAllText(path, (tamper ? text.Replace("Tables=12", "Tables=99") : text) + "\nSignature=" + signature + "\n");
            }
        }

        /// <summary>Removes the licence folder beside the exe and reads the (missing) licence again.</summary>
        static void RemoveLicence()
        {
            string folder = Path.GetDirectoryName(LicenseStore.A());
            File.Delete(LicenseStore.A());
            if (Directory.Exists(folder)) Directory.Delete(folder);
            LicenseStore.b();
        }

        // J18: with no licence file and with an expired one the status is invalid, with its reason;
        // the program's description says so.
        [Fact]
        public void LicenceWithoutValidFileIsInvalidWithReason()
        {
            try
            {
                RemoveLicence();
                Assert.False(LicenseStore.GetStatus().GecerliMi);
                Assert.Equal(StringTable.LicenseNoFile(), LicenseStore.B().Sebep);
                Assert.Null(LicenseStore.a());

                Directory.CreateDirectory(Path.GetDirectoryName(LicenseStore.A()));
                WriteLicence(LicenseStore.A(), "2020-01-31", false);
                LicenseStore.b();
                Assert.False(LicenseStore.B().GecerliMi);
                Assert.Equal(StringTable.LicenseExpired() + "2020-01-31", LicenseStore.B().Sebep);
                Assert.Equal("T-1", LicenseStore.a());
                Assert.Equal(StringTable.LicenseInvalidPrefix() + StringTable.LicenseExpired() + "2020-01-31", LicenseStore.GetDescription());
            }
            finally
            {
                RemoveLicence();
            }
        }

        // J18: the server and licence window: choosing a licence file copies it to the licence
        // place, where the overview line finds it, and the status label follows; its sessions grid
        // lists the clients and clearing empties it.
        [Fact]
        public void LicenceWindowChoosesFileAndClearsSessions()
        {
            string chosen = Path.Combine(Path.GetTempPath(), "servertests_" + Guid.NewGuid().ToString("N") + ".lic");
            WriteLicence(chosen, DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"), true);
            var messages = new List<string>();
            try
            {
                RemoveLicence();
                ScoreHttpServer.ClearClientCaches();
                ScoreHttpServer.ClientSessions["127.0.0.9"] = new ScoreHttpServer.ClientSession { ClientAddress = "127.0.0.9", CurrentKey = "A-2", LastSeen = DateTime.Now, ViolationDetails = "x" };
                using (var form = new LicenseForm())
                {
                    Label label = Field<Label>(form, "lblLic");
                    DataGridView grid = Field<DataGridView>(form, "grid");
                    Assert.Equal(StringTable.Qt() + StringTable.LicenseNoFile(), label.Text);
                    Assert.Equal("A-2" + StringTable.QV(), grid.Rows[0].Cells[0].Value);

                    using (WhileModal(chosen, messages)) Call(form, "LisansSec");
                    Assert.Equal(File.ReadAllText(chosen), File.ReadAllText(LicenseStore.A()));
                    Assert.Equal(StringTable.Qq() + StringTable.LicenseBadSignature() + StringTable.oz(), messages.Single());
                    Assert.Equal(StringTable.Qt() + StringTable.LicenseBadSignature(), label.Text);
                    Call(form, "UpdateLicenseInfo");
                    Assert.Contains(string.Format(StringTable.QY(), ScoreHttpServer.GetLocalAddresses()[0].Item2, 5050), Field<Label>(form, "lblInfo").Text);

                    Call(form, "OturumTemizle");
                    Assert.Equal(0, grid.Rows.Count);
                    // The form was never shown, so FormClosed will not stop its refresh timer.
                    Field<System.Windows.Forms.Timer>(form, "timer").Stop();
                }
            }
            finally
            {
                RemoveLicence();
            }
        }

        // J18: the QR codes window shows one card with a code per table of the open session.
        [Fact]
        public void QrWindowHasCardPerTable()
        {
            string db = NewDatabase();
            using (var main = new frmMain())
            using (var form = new QrCatalogForm())
            {
                main.filePathBox.Text = db;
                Call(form, "LoadAddresses");
                Call(form, "RefreshCards");
                List<Control> cards = Field<FlowLayoutPanel>(form, "cardPanel").Controls.Cast<Control>()
                    .Where(card => card.Controls.OfType<Label>().Any(l => l.Text.StartsWith(StringTable.qE()))).ToList();
                Assert.Equal(new[] { "Table 1", "Table 2" }, cards.Select(card => card.Controls.OfType<Label>().Single().Text));
                Assert.All(cards, card => Assert.NotNull(card.Controls.OfType<PictureBox>().Single().Image));
            }
        }
    }
}
