namespace StringTables
{
    public static partial class StringTable
    {
        // Discovery responder (DiscoveryResponder.cs): log texts, thread name, probe and reply.
        public static string PW() => "Discovery responder started (UDP port ";
        public static string Pw() => "Discovery responder could not start (UDP port ";
        /// <summary>
        /// Closes the parenthesis that PW and Pw leave open after the port.
        /// </summary>
        public static string PX() => ")";
        public static string Pv() => "DiscoveryResponder";
        /// <summary>
        /// The probe and reply texts are a wire format shared with the clients, so a change here
        /// has to be made on both sides.
        /// </summary>
        public static string PY() => "DISCOVER-SCORESERVER";
        /// <summary>
        /// The trailing '|' separates this prefix from whatever follows it.
        /// </summary>
        public static string Px() => "SCORESERVER|";
        public static string Py() => "Discovery responder error: ";

        // Server and licence window (LicenseForm.cs, LicenseForm.InfoText.cs).
        public static string QG() => "Score server and licence";
        public static string Qg() => "Looking for network addresses...";
        /// <summary>
        /// A monospaced font, so characters line up in columns.
        /// </summary>
        public static string hs() => "Consolas";
        public static string QH() => "Copy addresses";
        public static string Qh() => "Table QR codes";
        public static string m() => "table";
        public static string QI() => "address";
        public static string Qi() => "Client address";
        public static string Qj() => "Device";
        public static string QK() => "lastSeen";
        public static string Qk() => "Last seen";
        public static string QL() => "requests";
        public static string Ql() => "Requests";
        public static string QM() => "lastPath";
        public static string Qm() => "Last page";
        public static string QN() => "Clear sessions";
        public static string Qn() => "Choose licence file...";
        /// <summary>
        /// Dialog filter: descriptions and patterns alternate between '|' marks, so the number of
        /// segments must stay even. An odd count makes setting the filter throw ArgumentException.
        /// </summary>
        public static string QO() => "Licence files (*.lic)|*.lic|All files (*.*)|*.*";
        public static string Qo() => "Choose the licence file";
        /// <summary>
        /// Composite format. With "X" and 12 it reads "Licence accepted for X (12 tables)."
        /// </summary>
        public static string QP() => "Licence accepted for {0} ({1} tables).";
        public static string Qp() => " Valid until ";
        public static string QQ() => "Licence";
        public static string Qq() => "The licence is not valid (";
        public static string QR() => "The licence file could not be copied: ";
        public static string Qr() => "valid until {0} ({1} days left)";
        public static string QS() => "valid until {0} ({1} days left)";
        public static string Qs() => ".";
        public static string QT() => "Licensed to {0}, {1} tables, ";
        public static string Qt() => "No valid licence: ";
        /// <summary>
        /// As a .NET date-time format, "zzz" writes the UTC offset in hours and minutes, for
        /// example +01:00.
        /// </summary>
        public static string sF() => "zzz";
        /// <summary>
        /// {0} takes the elapsed count, so 45 gives "45 s ago".
        /// </summary>
        public static string Qu() => "{0} s ago";
        public static string QU() => "{0} min ago";
        public static string pR() => "HH:mm";
        public static string QV() => " (blocked)";
        public static string Qv() => "Blocked: ";
        public static string QW() => ". Clear the sessions to let it in again.";
        public static string Qw() => "No network address found: phones cannot reach the score server.";
        public static string QX() => "Score server addresses:";
        /// <summary>
        /// The two leading spaces indent each address under the QX heading. The slash after the
        /// port is part of the address.
        /// </summary>
        public static string Qx() => "  http://{0}:{1}/  ({2})";
        public static string QY() => "Overview page: http://{0}:{1}/";
        public static string fB() => "Licence number: ";

        // QR codes window (QrCatalogForm.cs): texts, links, the tables query.
        public static string Qy() => "Table QR codes";
        public static string QZ() => "Scan the code at a table to open its score page.";
        public static string Qz() => "Address:";
        public static string qA() => " (";
        public static string qa() => "No network address found.";
        public static string qB() => "Could not read the tables for the QR codes";
        public static string qb() => "No tables: open a session database first.";
        public static string qC() => "http://";
        public static string qc() => ":";
        public static string qD() => "/";
        public static string qd() => "Overview";
        /// <summary>
        /// The keys "t" here and "s" in qF match TableField and SectionField, and the path matches
        /// TablePagePath, so change them together.
        /// </summary>
        public static string qe() => "/table?t=";
        /// <summary>
        /// Begins with '&amp;' because it follows the first query parameter.
        /// </summary>
        public static string qF() => "&s=";
        public static string qE() => "Table ";
        /// <summary>
        /// Begins with the ';' separator, so it has to follow a connection-string part that has no
        /// trailing one.
        /// </summary>
        public static string qf() => ";Data Source=";
        /// <summary>
        /// Ordering by section, then table, keeps the list grouped and stable between reads.
        /// </summary>
        public static string qG() => "SELECT [Section], [Table] FROM [Tables] ORDER BY [Section], [Table]";

        // Licence file (LicenseStore.cs): fields, reasons.
        public static string LicenseNumberField() => "Licence";
        public static string LicenseClubField() => "Club";
        public static string LicenseClubCodeField() => "ClubCode";
        public static string LicenseTablesField() => "Tables";
        public static string LicenseExpiresField() => "Expires";
        public static string LicenseSignatureField() => "Signature";
        public static string LicenseHashName() => "SHA256";
        public static string LicenseNoFile() => "no licence file";
        public static string LicenseUnreadable() => "the licence file cannot be read";
        public static string LicenseExpired() => "expired on ";
        public static string LicenseBadSignature() => "the licence signature does not match";
        public static string LicenseInvalidPrefix() => "not valid - ";
        /// <summary>
        /// With "Club", "C1" and 12 this gives "Club (C1), 12 tables " and keeps the trailing
        /// space.
        /// </summary>
        public static string LicenseDescriptionFormat() => "{0} ({1}), {2} tables ";

        // Settings holder and players database (ScoreHttpServer.cs).
        public static string WebFolderName() => "Web";
        /// <summary>
        /// NULLIF turns an empty [strID] into NULL, so COALESCE falls back to [ID]. A row with
        /// strID '' and ID 17 yields 17; a row with strID 'A9' yields 'A9'.
        /// </summary>
        public static string PlayerNamesQuery() => "SELECT COALESCE(NULLIF([strID], ''), [ID]), [Name] FROM [PlayerNames]";
        public static string PlayerNameByCode() => "SELECT [Name] FROM [PlayerNames] WHERE [strID] = ?";
        public static string PlayerInsert() => "INSERT INTO [PlayerNames] ([ID], [Name], [strID]) VALUES (?, ?, ?)";
        /// <summary>
        /// The '?' markers bind by position, not by name: the name comes first and the code second.
        /// </summary>
        public static string PlayerUpdate() => "UPDATE [PlayerNames] SET [Name] = ? WHERE [strID] = ?";
        public static string PlayerImportFailed() => "Players import failed";
        /// <summary>
        /// COALESCE treats NULL and empty alike. A row is picked when Score_NS is NULL or empty,
        /// Contract is neither, and Erased is NULL or 0.
        /// </summary>
        public static string UnscoredResultsQuery() => "SELECT [ID], [Board], [Contract], [Result], [NS/EW] FROM [ReceivedData] WHERE COALESCE([Score_NS], '') = '' AND COALESCE([Contract], '') <> '' AND COALESCE([Erased], 0) = 0";
        public static string RecalculateFailed() => "Scores could not be recalculated: ";
        public static string ScoreUpdate() => "UPDATE [ReceivedData] SET [Score_NS] = ? WHERE [ID] = ?";

        // Score server (ScoreHttpServer.Server.cs): listener, routes, form fields, SQL, pages.
        public static string ServerPrefixFormat() => "http://+:{0}/";
        public static string ServerThreadName() => "ScoreHttpServer";
        public static string ServerStartedLog() => "Score server listening on port ";
        public static string ServerRequestFailed() => "Score server request failed: ";
        public static string PostMethod() => "POST";
        public static string TablePagePath() => "/table";
        public static string ScorePostPath() => "/score";
        public static string RegisterPostPath() => "/register";
        public static string HtmlContentType() => "text/html; charset=utf-8";
        public static string JsonContentType() => "application/json; charset=utf-8";
        public static string BinaryContentType() => "application/octet-stream";
        public static string HtmlExtension() => ".html";
        /// <summary>
        /// These letters are the field names that TablePage writes into its inputs. Renaming one
        /// means editing the page too.
        /// </summary>
        public static string SectionField() => "s";
        public static string TableField() => "t";
        public static string RoundField() => "r";
        public static string BoardField() => "b";
        public static string ContractField() => "contract";
        public static string DeclarerField() => "declarer";
        public static string ResultField() => "result";
        public static string LeadField() => "lead";
        public static string Ns1Field() => "ns1";
        public static string Ns2Field() => "ns2";
        public static string Ew1Field() => "ew1";
        public static string Ew2Field() => "ew2";
        public static string Ns1NameField() => "ns1name";
        public static string Ns2NameField() => "ns2name";
        public static string Ew1NameField() => "ew1name";
        public static string Ew2NameField() => "ew2name";
        public static string EastSeat() => "E";
        public static string WestSeat() => "W";
        /// <summary>
        /// Given "A" and 3, this gives "A-3".
        /// </summary>
        public static string TableKeyFormat() => "{0}-{1}";
        /// <summary>
        /// The third argument needs to be a DateTime for HH:mm:ss to give a time of day.
        /// </summary>
        public static string WrongTableViolation() => "posted for table {0} while at table {1} ({2:HH:mm:ss})";
        /// <summary>
        /// The sixth column is a count of non-erased ReceivedData rows for the same section, table
        /// and round. The two markers take the section, then the table.
        /// </summary>
        public static string TableRoundsQuery() => "SELECT r.[Round], r.[NSPair], r.[EWPair], r.[LowBoard], r.[HighBoard], (SELECT COUNT(*) FROM [ReceivedData] AS d WHERE d.[Section] = r.[Section] AND d.[Table] = r.[Table] AND d.[Round] = r.[Round] AND COALESCE(d.[Erased], 0) = 0) FROM [RoundData] AS r WHERE r.[Section] = ? AND r.[Table] = ? ORDER BY r.[Round]";
        public static string SeatDelete() => "DELETE FROM [PlayerNumbers] WHERE [Section] = ? AND [Table] = ? AND [Direction] = ? AND [Round] = ?";
        /// <summary>
        /// The seven markers bind in column order from Section to TimeLog. Updated is always
        /// written as 1.
        /// </summary>
        public static string SeatInsert() => "INSERT INTO [PlayerNumbers] ([Section], [Table], [Direction], [Number], [Name], [Round], [TimeLog], [Updated]) VALUES (?, ?, ?, ?, ?, ?, ?, 1)";
        public static string ScoreSentMessage() => "Board {0}: {1} by {2}, {3} - sent to the scorer.";
        public static string PlayersRegisteredLog() => "Players registered at table {0}-{1}, round {2}: {3} seats";
        public static string PlayersRegisteredMessage() => "{0} players registered.";
        public static string BoardOptionFormat() => "<option>{0}</option>";
        public static string OverviewLinkFormat() => "<li><a href='{0}'>{1}</a></li>";
        /// <summary>
        /// Placeholders {0} to {7} are filled by composite formatting, so any literal brace added
        /// to this HTML has to be written doubled. {1}, {5} and {6} appear in both forms. The field
        /// names and the '/score' and '/register' actions repeat the constants above.
        /// </summary>
        public static string TablePage() => "<!DOCTYPE html><html><head><meta charset='utf-8'><meta name='viewport' content='width=device-width, initial-scale=1'><title>Table {0}</title></head>"
            + "<body style='font-family:sans-serif;max-width:440px;margin:auto;padding:8px'>"
            + "<h2>Table {0} - round {1}</h2><p>NS pair {2} - EW pair {3}</p><p style='color:#15803d'>{7}</p>"
            + "<form method='post' action='/score'><input type='hidden' name='s' value='{5}'><input type='hidden' name='t' value='{6}'><input type='hidden' name='r' value='{1}'>"
            + "<p>Board <select name='b'>{4}</select></p>"
            + "<p>Contract <input name='contract' placeholder='4S, 3NTX, PASS' required></p>"
            + "<p>Declarer <select name='declarer'><option>N</option><option>E</option><option>S</option><option>W</option></select></p>"
            + "<p>Result <input name='result' placeholder='=, +1, -2'></p>"
            + "<p>Lead <input name='lead' placeholder='SK'></p>"
            + "<p><button type='submit'>Save score</button></p></form>"
            + "<h3>Players</h3><form method='post' action='/register'><input type='hidden' name='s' value='{5}'><input type='hidden' name='t' value='{6}'><input type='hidden' name='r' value='{1}'>"
            + "<p>North <input name='ns1' size='8'> South <input name='ns2' size='8'></p>"
            + "<p>East <input name='ew1' size='8'> West <input name='ew2' size='8'></p>"
            + "<p><button type='submit'>Register players</button></p></form>"
            + "<p><a href='/'>Overview</a></p></body></html>";
        /// <summary>
        /// {0} fills the Tables list and {1} the Files list, each with &lt;li&gt; items.
        /// </summary>
        public static string OverviewPage() => "<!DOCTYPE html><html><head><meta charset='utf-8'><meta name='viewport' content='width=device-width, initial-scale=1'><title>Overview</title></head>"
            + "<body style='font-family:sans-serif;max-width:440px;margin:auto;padding:8px'><h2>Tables</h2><ul>{0}</ul><h2>Files</h2><ul>{1}</ul></body></html>";
        public static string NoTablePage() => "<!DOCTYPE html><html><head><meta charset='utf-8'><title>Table {0}</title></head><body style='font-family:sans-serif'><h2>Table {0} is not in the open session.</h2><p><a href='/'>Overview</a></p></body></html>";
        public static string BlockedPage() => "<!DOCTYPE html><html><head><meta charset='utf-8'><title>Blocked</title></head><body style='font-family:sans-serif'><h2>This device is blocked</h2><p>{0}</p><p>Ask the scorer to clear the sessions.</p></body></html>";
        public static string NotFoundPage() => "<!DOCTYPE html><html><head><meta charset='utf-8'><title>Not found</title></head><body style='font-family:sans-serif'><h2>Not found</h2><p><a href='/'>Overview</a></p></body></html>";
    }
}
