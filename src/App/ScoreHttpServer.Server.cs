using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using VelnoLin;
using StringTables;

namespace App
{
    public partial class ScoreHttpServer
    {
        /// <summary>
        /// What the server knows of one client (by address): the table it belongs to, set by its
        /// first table page or post, and why it was blocked.
        /// </summary>
        public class ClientSession
        {
            /// <summary>
            /// Empty until the client opens a table that has rounds. After that, every post must
            /// name this same key.
            /// </summary>
            public string CurrentKey { get; set; }
            public string ClientAddress { get; set; }
            public string ClientLabel { get; set; }
            public DateTime LastSeen { get; set; }
            public int RequestCount { get; set; }
            public string LastPath { get; set; }
            /// <summary>
            /// Any non-null value blocks the client. Here it is only ever set, never reset, so a
            /// block ends only when ClearClientCaches drops the session.
            /// </summary>
            public string ViolationDetails { get; set; }

            public bool IsBlocked()
            {
                return ViolationDetails != null;
            }
        }

        /// <summary>
        /// Keyed by the remote address text, so all clients behind one address share one session,
        /// one table and one block. A concurrent dictionary is used because requests are handled on
        /// pool threads.
        /// </summary>
        public static readonly ConcurrentDictionary<string, ClientSession> ClientSessions = new ConcurrentDictionary<string, ClientSession>();

        private static HttpListener listener;

        /// <summary>
        /// Forgets every client, which also lifts every block.
        /// </summary>
        public static void ClearClientCaches()
        {
            ClientSessions.Clear();
        }

        /// <summary>
        /// Starts the score server on the port, and the discovery responder with it; nothing when
        /// the server is switched off. A second call while running is ignored. A listener that
        /// cannot start throws, for the caller's BuildErrorMessage.
        /// </summary>
        public void StartListening(int port)
        {
            // The listener is static, so this guard also holds across server instances.
            if (!IsServerEnabled || listener != null) return;
            HttpListener started = new HttpListener();
            started.Prefixes.Add(string.Format(StringTable.ServerPrefixFormat(), port));
            // Start runs before the field is set. A start that throws leaves listener null, so a
            // later call can try again.
            started.Start();
            listener = started;
            new Thread(() =>
            {
                // Stopping the listener makes GetContext throw HttpListenerException, which is
                // swallowed here. The loop then ends because IsListening is false. Each request
                // goes to the pool so that a slow database read does not hold up accepting the
                // next one.
                while (started.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = started.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true, Name = StringTable.ServerThreadName() }.Start();
            Logger.LogInfo(StringTable.ServerStartedLog() + port);
            DiscoveryResponder.Start(port);
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            // The address, count, path and label are recorded before the block check, so a blocked
            // client's requests are still tracked.
            ClientSession session = ClientSessions.GetOrAdd(request.RemoteEndPoint.Address.ToString(), address => new ClientSession { ClientAddress = address });
            session.LastSeen = DateTime.Now;
            session.RequestCount++;
            session.LastPath = request.Url.PathAndQuery;
            session.ClientLabel = request.UserAgent;
            try
            {
                if (session.IsBlocked())
                {
                    Reply(context, 403, string.Format(StringTable.BlockedPage(), WebUtility.HtmlEncode(session.ViolationDetails)));
                    return;
                }
                string path = request.Url.AbsolutePath;
                // A post reads its body as the form, and anything else uses the query string. Only
                // posted values are trimmed.
                NameValueCollection form = request.HttpMethod == StringTable.PostMethod() ? ReadForm(request) : request.QueryString;
                if (path == StringTable.qD())
                    Reply(context, 200, OverviewPage());
                else if (path == StringTable.TablePagePath() || path == StringTable.ScorePostPath() || path == StringTable.RegisterPostPath())
                    HandleTable(context, session, path, form);
                else
                    ServeFile(context, path);
            }
            catch (Exception ex)
            {
                Logger.LogException(StringTable.ServerRequestFailed() + request.Url.PathAndQuery, ex);
                // Writing the error reply can itself fail, for instance when the response is
                // already closed. The inner catch keeps that from escaping the pool thread.
                try { Reply(context, 500, WebUtility.HtmlEncode(ex.Message)); } catch { }
            }
        }

        private static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            NameValueCollection form = new NameValueCollection();
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                foreach (string pair in reader.ReadToEnd().Split('&'))
                {
                    string[] parts = pair.Split(new[] { '=' }, 2);
                    // '+' is turned into a space before unescaping, so a literal plus must arrive
                    // as %2B. A piece without '=' is dropped, and a repeated name keeps its last
                    // value.
                    if (parts.Length == 2) form[Uri.UnescapeDataString(parts[0].Replace('+', ' '))] = Uri.UnescapeDataString(parts[1].Replace('+', ' ')).Trim();
                }
            return form;
        }

        private static void Reply(HttpListenerContext context, int status, string html)
        {
            byte[] body = Encoding.UTF8.GetBytes(html);
            context.Response.StatusCode = status;
            context.Response.ContentType = StringTable.HtmlContentType();
            // The length is the UTF-8 byte count, not the character count. A non-ASCII character
            // takes more than one byte.
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The open session database of the main window, read on its own thread; null when none.
        /// </summary>
        private static string OpenDatabase()
        {
            frmMain main = frmMain.GetInstance();
            // The text box belongs to the UI thread, so it is read through Invoke. This blocks the
            // request until the UI thread answers.
            string path = main == null ? null : (string)main.Invoke(new Func<string>(() => main.filePathBox.Text));
            return string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : path;
        }

        /// <summary>
        /// The letter the QR links use for a section number, and back.
        /// </summary>
        private static string SectionLetter(int section)
        {
            // 1 gives "A", 2 gives "B".
            return ((char)('A' + section - 1)).ToString();
        }

        private static int SectionNumber(string letter)
        {
            // A number is taken as it is ("3" gives 3). Otherwise the first letter counts from A
            // ("b" gives 2). A missing or blank field throws, and Handle answers that with 500.
            return int.TryParse(letter, out int number) ? number : char.ToUpperInvariant(letter.Trim()[0]) - 'A' + 1;
        }

        /// <summary>
        /// The rounds of a table in order: round, NS pair, EW pair, low board, high board and how
        /// many results are entered.
        /// </summary>
        private static List<int[]> LoadRounds(string databasePath, int section, int table)
        {
            List<int[]> rounds = new List<int[]>();
            using (OleDbConnection connection = Open(databasePath))
            using (OleDbCommand command = Command(connection, StringTable.TableRoundsQuery(), section, table))
            using (OleDbDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    rounds.Add(Enumerable.Range(0, 6).Select(i => Convert.ToInt32(reader[i])).ToArray());
            return rounds;
        }

        /// <summary>
        /// The table page and the two posts made from it. A client belongs to the first table it
        /// opens that exists; a post for another table blocks it until the sessions are cleared.
        /// The current round is the first one not fully entered, else the last.
        /// </summary>
        private void HandleTable(HttpListenerContext context, ClientSession session, string path, NameValueCollection form)
        {
            int section = SectionNumber(form[StringTable.SectionField()]);
            // A missing or non-numeric table field throws here, which ends in a 500 reply.
            int table = int.Parse(form[StringTable.TableField()]);
            string key = string.Format(StringTable.TableKeyFormat(), SectionLetter(section), table);
            // Opening a page never blocks, and a client with no table yet is never blocked. Only a
            // post naming a table other than its own is.
            if (path != StringTable.TablePagePath() && !string.IsNullOrEmpty(session.CurrentKey) && session.CurrentKey != key)
            {
                session.ViolationDetails = string.Format(StringTable.WrongTableViolation(), key, session.CurrentKey, DateTime.Now);
                Logger.LogMessage(session.ClientAddress + StringTable.mq() + session.ViolationDetails);
                Reply(context, 403, string.Format(StringTable.BlockedPage(), WebUtility.HtmlEncode(session.ViolationDetails)));
                return;
            }
            string databasePath = OpenDatabase();
            // With no open database every table has no rounds, so every table page answers 404.
            List<int[]> rounds = databasePath == null ? new List<int[]>() : LoadRounds(databasePath, section, table);
            if (rounds.Count == 0)
            {
                Reply(context, 404, string.Format(StringTable.NoTablePage(), key));
                return;
            }
            // The client is bound only after its table is found to exist, so opening a wrong table
            // number first does not tie it to that number.
            if (string.IsNullOrEmpty(session.CurrentKey))
                session.CurrentKey = key;
            string message = StringTable.R();
            if (path == StringTable.ScorePostPath())
                message = SaveScore(databasePath, section, table, rounds, form);
            else if (path == StringTable.RegisterPostPath())
                message = RegisterPlayers(databasePath, section, table, rounds, form);
            // After a post the rounds are read again, so the new entry can move the page to the
            // next round.
            if (message != StringTable.R()) rounds = LoadRounds(databasePath, section, table);
            // For example, boards 4 to 6 make 3 boards, so a round with 2 entered is still
            // current. When every round is full, the last round is shown.
            int[] current = rounds.FirstOrDefault(r => r[5] < r[4] - r[3] + 1) ?? rounds.Last();
            // Math.Max keeps a high board below the low board from giving Range a negative count,
            // which would throw; such a round simply gets no options.
            string boards = string.Concat(Enumerable.Range(current[3], Math.Max(0, current[4] - current[3] + 1)).Select(b => string.Format(StringTable.BoardOptionFormat(), b)));
            Reply(context, 200, string.Format(StringTable.TablePage(), key, current[0], current[1], current[2], boards, SectionLetter(section), table, WebUtility.HtmlEncode(message)));
        }

        /// <summary>
        /// Hands the posted score to the main window's ExportScore on its own thread, which checks
        /// the board against the round and logs the outcome.
        /// </summary>
        private static string SaveScore(string databasePath, int section, int table, List<int[]> rounds, NameValueCollection form)
        {
            int round = int.Parse(form[StringTable.RoundField()]);
            // An unknown round gives pairs 0 and 0 instead of failing.
            int[] pairs = rounds.FirstOrDefault(r => r[0] == round) ?? new int[6];
            frmMain.BridgeScore score = new frmMain.BridgeScore
            {
                Section = section.ToString(),
                Table = table,
                Round = round,
                Board = int.Parse(form[StringTable.BoardField()]),
                PairNS = pairs[1],
                PairEW = pairs[2],
                Declarer = (form[StringTable.DeclarerField()] ?? StringTable.R()).ToUpperInvariant(),
                Contract = form[StringTable.ContractField()] ?? StringTable.R(),
                Result = form[StringTable.ResultField()] ?? StringTable.R(),
                LeadCard = (form[StringTable.LeadField()] ?? StringTable.R()).ToUpperInvariant()
            };
            frmMain main = frmMain.GetInstance();
            // ExportScore runs on the UI thread, and this request waits for it to finish.
            main.Invoke(new Action(() => main.ExportScore(databasePath, score)));
            return string.Format(StringTable.ScoreSentMessage(), score.Board, score.Contract, score.Declarer, score.Result);
        }

        /// <summary>
        /// Seats the posted player codes at the table for the round (PlayerNumbers, one row a
        /// seat, replacing that seat's earlier row); a name not given comes from the players
        /// database.
        /// </summary>
        private string RegisterPlayers(string databasePath, int section, int table, List<int[]> rounds, NameValueCollection form)
        {
            int round = int.Parse(form[StringTable.RoundField()]);
            int[] pairs = rounds.FirstOrDefault(r => r[0] == round) ?? new int[6];
            Dictionary<string, string> names;
            // When the name map cannot be loaded, names stay blank instead of failing the whole
            // post.
            try { names = (frmMain.GetInstance()?.GetSettings() ?? this).LoadNameMap(); } catch { names = new Dictionary<string, string>(); }
            Func<string, string> code = field => form[field] ?? StringTable.R();
            // A posted name wins. Otherwise the name is looked up by code, and an unknown code
            // gives an empty name.
            Func<string, string, string> name = (codeField, nameField) => !string.IsNullOrEmpty(form[nameField]) ? form[nameField] : (names.TryGetValue(code(codeField), out string found) ? found : StringTable.R());
            MobilePlayerRegistration registration = new MobilePlayerRegistration
            {
                Section = section.ToString(),
                Table = table,
                Round = round,
                NS1 = code(StringTable.Ns1Field()),
                NS1Name = name(StringTable.Ns1Field(), StringTable.Ns1NameField()),
                NS2 = code(StringTable.Ns2Field()),
                NS2Name = name(StringTable.Ns2Field(), StringTable.Ns2NameField()),
                EW1 = code(StringTable.Ew1Field()),
                EW1Name = name(StringTable.Ew1Field(), StringTable.Ew1NameField()),
                EW2 = code(StringTable.Ew2Field()),
                EW2Name = name(StringTable.Ew2Field(), StringTable.Ew2NameField()),
                BwsFile = databasePath,
                PairNS = pairs[1],
                PairEW = pairs[2]
            };
            int seated = 0;
            using (OleDbConnection connection = Open(registration.BwsFile))
            {
                foreach (var seat in new[] { (StringTable.NorthSeat(), registration.NS1, registration.NS1Name), (StringTable.SouthSeat(), registration.NS2, registration.NS2Name), (StringTable.EastSeat(), registration.EW1, registration.EW1Name), (StringTable.WestSeat(), registration.EW2, registration.EW2Name) })
                {
                    // A seat posted without a code keeps whatever row it had before.
                    if (seat.Item2.Length == 0) continue;
                    // Deleting before inserting keeps one row per seat and round when the same
                    // seat is registered again.
                    Execute(connection, StringTable.SeatDelete(), section, table, seat.Item1, round);
                    Execute(connection, StringTable.SeatInsert(), section, table, seat.Item1, seat.Item2, seat.Item3, round, DateTime.Now.ToString(StringTable.TimeFormat()));
                    seated++;
                }
            }
            Logger.LogInfo(string.Format(StringTable.PlayersRegisteredLog(), SectionLetter(section), table, round, seated));
            return string.Format(StringTable.PlayersRegisteredMessage(), seated);
        }

        /// <summary>
        /// Links to the tables of the open session and to the files of the web folder.
        /// </summary>
        private string OverviewPage()
        {
            StringBuilder tables = new StringBuilder();
            string databasePath = OpenDatabase();
            if (databasePath != null)
                using (OleDbConnection connection = Open(databasePath))
                using (OleDbCommand command = Command(connection, StringTable.qG()))
                using (OleDbDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        string letter = SectionLetter(Convert.ToInt32(reader[StringTable.Bu()]));
                        int table = Convert.ToInt32(reader[StringTable.BV()]);
                        tables.AppendFormat(StringTable.OverviewLinkFormat(), StringTable.qe() + table + StringTable.qF() + letter, string.Format(StringTable.TableKeyFormat(), letter, table));
                    }
            StringBuilder files = new StringBuilder();
            if (Directory.Exists(GetWebFolder()))
                foreach (string file in Directory.GetFiles(GetWebFolder()).Select(Path.GetFileName).OrderBy(f => f))
                    files.AppendFormat(StringTable.OverviewLinkFormat(), Uri.EscapeDataString(file), WebUtility.HtmlEncode(file));
            return string.Format(StringTable.OverviewPage(), tables, files);
        }

        /// <summary>
        /// A file of the web folder; anything outside it is not found.
        /// </summary>
        private void ServeFile(HttpListenerContext context, string path)
        {
            string folder = Path.GetFullPath(GetWebFolder());
            // GetFullPath resolves ".." segments, so the check below sees where the file really
            // is.
            string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/')));
            // The separator is appended so that a sibling folder whose name starts the same way
            // does not pass. The folder itself, for example path "/", also gives 404.
            if (!file.StartsWith(folder + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                Reply(context, 404, StringTable.NotFoundPage());
                return;
            }
            byte[] body = File.ReadAllBytes(file);
            string extension = Path.GetExtension(file).ToLowerInvariant();
            // Only the two listed extensions get their own type; every other file is sent as
            // binary.
            context.Response.ContentType = extension == StringTable.IO() ? StringTable.JsonContentType() : extension == StringTable.HtmlExtension() ? StringTable.HtmlContentType() : StringTable.BinaryContentType();
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
