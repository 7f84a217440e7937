namespace StringTables
{
    public static partial class StringTable
    {
        public static string BY() => "Remarks";
        public static string FD() => "0.00";
        public static string FJ() => "DateLog";
        public static string Fj() => "TimeLog";
        public static string MC() => "colNumber";
        public static string PZ() => "The pair index could not be read: ";
        public static string Pz() => "*.txt";
        public static string QA() => "colBoards";
        public static string QB() => "colTotal";
        public static string QC() => "\t";
        public static string QD() => "Copying failed: ";
        public static string QE() => "Merged results: the chosen files are included.";
        public static string QF() => "Merged results";
        public static string Qa() => "Boards";
        public static string Qb() => "Total %";
        public static string Qc() => "Merged results copied to the clipboard.";
        public static string Qd() => "Merged results: only the open session is shown.";
        public static string Qe() => "Clear the chosen result files and close this window?";
        public static string Qf() => "Chosen result files cleared.";
        public static string Text116() => "A";
        public static string Text154() => "Provider=";
        public static string Text155() => ";Data Source=";
        public static string Text159() => "Round";
        public static string Text160() => "PairNS";
        public static string Text161() => "PairEW";
        public static string Text163() => "(";
        public static string Text165() => ")";
        public static string Text1921() => "window.updateDashboard(";
        public static string Text1922() => ");";
        public static string Text1923() => "Live scoreboard";
        /// <summary>
        /// updateDashboard is called with one object (see Text1921 and Text1922). Its property
        /// names, and those read from each table and board row, must stay exactly as written here.
        /// The messages passed to send must equal Text617 to Text619. Every value put into
        /// innerHTML goes through esc, while text() assigns textContent. The colours match Ui.
        /// </summary>
        public static string Text1924() => @"<!DOCTYPE html>
<html>
<head>
<meta charset=""utf-8"">
<title>Live scoreboard</title>
<style>
body { margin: 0; padding: 12px; background: #0f172a; color: #e2e8f0; font-family: 'Segoe UI', sans-serif; }
header, section { margin-bottom: 12px; }
h1 { font-size: 22px; margin: 0; display: inline; }
h2 { font-size: 16px; color: #38bdf8; margin: 4px 0; }
button { background: #334155; color: #e2e8f0; border: 0; padding: 4px 10px; margin-left: 6px; float: right; }
table { border-collapse: collapse; width: 100%; }
td, th { padding: 3px 6px; border-bottom: 1px solid #334155; text-align: left; }
.clock { font-size: 40px; font-weight: bold; color: #facc15; }
.notice { background: #7f1d1d; padding: 6px; }
.alt { background: #1e293b; }
.empty { color: #64748b; }
.done { color: #4ade80; }
.board { display: inline-block; min-width: 20px; margin: 1px; padding: 1px 3px; background: #475569; }
.board.in { background: #15803d; }
.board.flag { background: #b45309; }
.up { color: #4ade80; } .down { color: #f87171; } .new { color: #38bdf8; }
</style>
</head>
<body>
<header>
<button onclick=""send('minimize')"">Minimise</button>
<button onclick=""send('fullscreen')"">Full screen</button>
<h1 id=""club"">Live scoreboard</h1>
<span id=""mode""></span> <span id=""version"" class=""empty""></span>
</header>
<section>
<div class=""clock"" id=""countdown"">--:--</div>
<h2 id=""nextTitle""></h2><div id=""nextNote""></div><div id=""nextSeconds"" class=""empty""></div>
<div id=""pageInfo""></div>
</section>
<section id=""notice"" class=""notice"" style=""display:none""></section>
<section><h2 id=""stepTitle""></h2><div id=""stepNote""></div></section>
<section><h2>Rankings <span id=""rankingsPage"" class=""empty""></span> <span id=""final""></span></h2><table id=""rankings""></table></section>
<section><h2>Tables <span id=""tablesPage"" class=""empty""></span></h2><table id=""tables""></table></section>
<section><h2>Pace</h2><div id=""estimate""></div></section>
<script>
function send(message) { if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage(message); }
document.addEventListener('keydown', function (e) { if (e.key === 'Escape') send('exitFullscreen'); if (e.key === 'F11') { e.preventDefault(); send('fullscreen'); } });
function esc(v) { return String(v === null || v === undefined ? '' : v).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;'); }
function text(id, v) { document.getElementById(id).textContent = v === null || v === undefined ? '' : v; }
function row(cells, cls, tag) { return '<tr class=""' + (cls || '') + '"">' + cells.map(function (c) { return '<' + (tag || 'td') + '>' + c + '</' + (tag || 'td') + '>'; }).join('') + '</tr>'; }
function rankings(rows, teamMatch) {
  if (!rows || rows.length === 0) return row(['No results yet'], 'empty');
  if (teamMatch) return row(['#', 'Team', 'Players', 'Boards', 'IMPs', 'VP'], '', 'th') + rows.map(function (r) {
    return row([esc(r.Rank), esc(r.Name), esc(r.Detail), esc(r.Boards), esc(r.ImpsText), esc(r.PointsText)], esc(r.RowClass) + (r.IsEmpty ? ' empty' : ''));
  }).join('');
  return row(['#', '', 'Pair', 'Players', 'Boards', '%', 'Pace'], '', 'th') + rows.map(function (r) {
    return row([esc(r.Rank), '<span class=""' + esc(r.TrendClass) + '"">' + esc(r.TrendIcon) + '</span>', esc(r.Name), esc(r.Detail), esc(r.Count), esc(r.Percent),
      r.PaceScore ? esc(r.PaceLabel) + ' <span class=""empty"">' + esc(r.PaceNote) + '</span>' : ''], (r.IsAlternate ? 'alt' : '') + (r.IsEmpty ? ' empty' : ''));
  }).join('');
}
function tables(rows) {
  if (!rows || rows.length === 0) return row(['No tables in this round'], 'empty');
  return row(['Table', 'North-South', 'East-West', 'Boards', 'Entered', 'Missing'], '', 'th') + rows.map(function (t) {
    var boards = (t.Puanlar || []).map(function (b) { return '<span class=""board' + (b.Durum ? ' in' : '') + (b.Bord ? ' flag' : '') + '"">' + esc(b.Puan) + '</span>'; }).join('');
    return row([esc(t.Grup) + ' <span class=""empty"">' + esc(t.SayfaTuru) + '</span>', esc(t.Pist1Kg) + ' ' + esc(t.Eslesme), esc(t.Pist2Kg) + ' ' + esc(t.Eslesme2), boards,
      esc(t.Kayitli) + '/' + esc(t.Virgulsuz), t.Kayipsiz ? 'sit-out' : (t.Tamamlandi ? 'complete' : esc(t.Eksik))], (t.Tamamlandi ? 'done' : '') + (t.Secili ? ' alt' : ''));
  }).join('');
}
function estimate(a) {
  if (!a) return '';
  return esc(a.ActiveCount) + ' of ' + esc(a.EntryCount) + ' tables still playing, ' + esc(a.ProcessedSum) + ' of ' + esc(a.TotalSize) + ' boards entered, ' + esc(a.Remaining) + ' to go (round ' + esc(a.QueuePosition) + ' of ' + esc(a.Capacity) + ').'
    + (a.EstimatedFinish ? ' Expected finish: ' + esc(a.EstimatedFinish) + '.' : '')
    + (a.LongestWaitName ? ' Slowest: ' + esc(a.LongestWaitName) + ' ' + esc(a.LongestWaitText) + '.' : '')
    + '<ul>' + (a.RankedEntries || []).map(function (e) { return '<li>' + esc(e) + '</li>'; }).join('') + (a.Warnings || []).map(function (w) { return '<li class=""notice"">' + esc(w) + '</li>'; }).join('') + '</ul>';
}
window.updateDashboard = function (d) {
  text('club', d.klupAdi || 'Live scoreboard');
  text('version', d.surum);
  text('mode', d.gercekZaman);
  text('countdown', d.geriSayim);
  text('nextTitle', d.sonrakiAdimBaslik);
  text('nextNote', d.sonrakiAdimNot);
  text('nextSeconds', d.sonrakiAdimSanyie >= 0 ? d.sonrakiAdimSanyie + ' s' : '');
  text('pageInfo', d.sayfaBilgi);
  text('stepTitle', d.aktifAdimBaslik);
  text('stepNote', d.aktifAdimNot);
  var notice = document.getElementById('notice');
  notice.style.display = d.mudahaleVar ? '' : 'none';
  notice.textContent = d.mudahaleOzet || '';
  text('final', d.hasBack ? 'Final standings' : '');
  text('rankingsPage', d.grupBilgi);
  text('tablesPage', d.dogrulamalarSayfa);
  document.body.style.fontSize = d.mudahaleTablosu ? '13px' : '16px';
  document.getElementById('rankings').innerHTML = rankings(d.grupTablo, d.sayfaTur);
  document.getElementById('tables').innerHTML = tables(d.dogrulamalar);
  document.getElementById('estimate').innerHTML = estimate(d.anlik);
};
</script>
</body>
</html>
";
        public static string Text1925() => "The live scoreboard page could not be started";
        public static string Text1926() => "Live scoreboard page error: ";
        public static string Text1927() => "The live scoreboard cannot be shown.";
        public static string Text1928() => "It needs the Microsoft Edge WebView2 Runtime.";
        public static string Text1929() => "Install the WebView2 Runtime from Microsoft,";
        public static string Text1930() => "then start the program again.";
        public static string Text1931() => "Scores are still received and saved meanwhile.";
        public static string Text1932() => "(Error: ";
        public static string Text197() => "Section";
        public static string Text198() => "Table";
        public static string Text204() => "Score_NS";
        public static string Text210() => "LowBoard";
        public static string Text211() => "HighBoard";
        public static string Text213() => "Board";
        public static string Text23() => "?";
        public static string Text232() => ")";
        public static string Text244() => "utf-8";
        public static string Text261() => "NSPair";
        public static string Text262() => "EWPair";
        public static string Text28() => "Version ";
        public static string Text285() => "Contract";
        public static string Text286() => "Result";
        public static string Text29() => ", ";
        public static string Text299() => " - ";
        public static string Text302() => "Code";
        public static string Text303() => "Team";
        public static string Text305() => "?";
        public static string Text306() => "-";
        public static string Text313() => "A";
        public static string Text338() => "SELECT MAX([ScoringType]) FROM [Section]";
        public static string Text34() => "";
        public static string Text340() => "Pair";
        public static string Text35() => " ";
        public static string Text360() => "NS/EW";
        public static string Text383() => "*";
        public static string Text386() => "Segoe UI";
        public static string Text411() => "B";
        public static string Text464() => "Check the table number on the QR card and take your seat.";
        public static string Text465() => "After each board, enter contract, declarer, result and lead on the table's phone.";
        public static string Text466() => "Both pairs check the score before the next board is played.";
        public static string Text467() => "When the round ends, move on as the movement says; the countdown shows the time left.";
        public static string Text468() => "Find your table";
        public static string Text469() => "Enter every board";
        public static string Text470() => "Check the score";
        public static string Text471() => "Move on time";
        /// <summary>
        /// Every tip is a title and its text split at "|" (Text493). Neither part may contain
        /// another "|".
        /// </summary>
        public static string Text472() => "Enter the lead card|The opening lead helps the director check a board later.";
        public static string Text473() => "Passed out?|Choose PASS as the contract; no declarer or result is needed.";
        public static string Text474() => "Wrong board played?|Call the director before entering anything; the score can be adjusted.";
        public static string Text475() => "Vulnerability|It follows the board number; the score is worked out from it.";
        public static string Text476() => "Doubled contracts|Add X for doubled and XX for redoubled after the strain.";
        public static string Text477() => "Who enters the score?|North enters it; East-West check it on the same phone.";
        public static string Text478() => "Made overtricks?|Enter +1, +2 ...; a contract made exactly is =.";
        public static string Text479() => "Going down|Enter -1, -2 ... for each undertrick.";
        public static string Text480() => "Keep the pace|A slow table holds up the next round for everyone.";
        public static string Text481() => "Page gone from the phone?|Scan the QR card on the table again to reopen it.";
        public static string Text482() => "Live rankings|The rankings change every few seconds as results come in.";
        public static string Text483() => "A score looks wrong?|Call the director; changed scores are listed on this screen.";
        public static string Text484() => "Board order|Play the boards in the order the table page shows.";
        public static string Text485() => "Your names|Enter your player numbers so the rankings show your names.";
        public static string Text486() => "Tables page|Green boards are entered, grey ones are still missing.";
        public static string Text487() => "Round over?|When the countdown ends the break starts; then move to your next table.";
        public static string Text488() => "Thank you|Leave the boards and the table card in order at the end.";
        public static string Text489() => "Live scoreboard (window)";
        public static string Text490() => "Switching full screen failed";
        public static string Text491() => "\n";
        public static string Text492() => " ";
        public static string Text493() => "|";
        public static string Text494() => "Enjoy the session.";
        public static string Text495() => "- ";
        public static string Text496() => "\"";
        public static string Text497() => "\r";
        public static string Text498() => "SELECT MAX([Round]) FROM [RoundData]";
        public static string Text499() => "SELECT MAX([Round]) FROM [ReceivedData] WHERE COALESCE([Erased], 0) = 0";
        public static string Text500() => "frmMain";
        public static string Text501() => "All tables finished the round early: the timer jumps to its last 10 seconds.";
        public static string Text502() => "--:--";
        public static string Text503() => "Waiting";
        public static string Text504() => "The round has not started yet.";
        public static string Text505() => "Finished";
        public static string Text506() => "All rounds are played. Thank you for playing!";
        public static string Text507() => "Session complete";
        public static string Text508() => "Some results are being checked; the final standings follow shortly.";
        public static string Text509() => "Checking results";
        /// <summary>
        /// Minutes and seconds, each padded to two digits: 5 and 7 give "05:07".
        /// </summary>
        public static string Text510() => "{0:00}:{1:00}";
        public static string Text511() => "Round ";
        public static string Text512() => " of ";
        public static string Text513() => ": extra time, please finish the last boards.";
        public static string Text514() => "Break";
        public static string Text515() => "Playing";
        /// <summary>
        /// The largest board count of the round, for example LowBoard 4 and HighBoard 6 give 3.
        /// Text587 takes the smallest count for each round instead.
        /// </summary>
        public static string Text516() => "SELECT MAX([HighBoard] - [LowBoard] + 1) FROM [RoundData] WHERE [Round] = {0}";
        public static string Text517() => "{0:00}:00";
        public static string Text518() => "Round {0} is over; the break has started.";
        public static string Text519() => "Time is up. Please finish the boards in play.";
        public static string Text520() => "Time is up";
        public static string Text521() => "Round {0} starts when the director starts the timer.";
        public static string Text522() => "The session starts when the director starts the timer.";
        public static string Text523() => "Get ready";
        public static string Text524() => "Round ";
        public static string Text525() => " seating";
        public static string Text526() => " (next round)";
        public static string Text535() => " – live results";
        public static string Text536() => "Live: this session";
        public static string Text537() => "Live: merged results of {0} sessions";
        public static string Text541() => "Page {0} of {1}";
        public static string Text545() => ";Persist Security Info=False;";
        public static string Text549() => "{0}-{1}";
        public static string Text550() => "-";
        public static string Text551() => "";
        public static string Text552() => "0.00";
        /// <summary>
        /// Icon and CSS class split at "|". The classes up, down and new are styled in the page.
        /// </summary>
        public static string Text553() => "▲|up";
        public static string Text554() => "▼|down";
        public static string Text555() => "●|new";
        public static string Text556() => "–";
        public static string Text557() => "same";
        public static string Text558() => "SELECT [Table], [LowBoard], [HighBoard], [NSPair], [EWPair] FROM [RoundData] WHERE [Section] = 1 ORDER BY [Table], [Round]";
        /// <summary>
        /// N and S seats belong to the NS pair, the others to the EW pair. A null or 0 round is
        /// taken as round 1 by the larger-of-two MAX. Team is filled only for an S or W seat whose
        /// number equals its pair number. A name from PlayerNames wins over the name entered at the
        /// table.
        /// </summary>
        public static string Text559() => "SELECT DISTINCT CASE WHEN UPPER(SUBSTR(p.[Direction], 1, 1)) IN ('N', 'S') THEN r.[NSPair] ELSE r.[EWPair] END AS [Pair], p.[Direction] AS [Seat], p.[Number] AS [Code], p.[Name] AS [PlayerName], CASE WHEN UPPER(SUBSTR(p.[Direction], 1, 1)) IN ('S', 'W') AND p.[Number] = CAST(CASE WHEN UPPER(SUBSTR(p.[Direction], 1, 1)) IN ('N', 'S') THEN r.[NSPair] ELSE r.[EWPair] END AS TEXT) THEN p.[Name] END AS [Team], COALESCE(n.[Name], p.[Name]) AS [RegisteredName] FROM [PlayerNumbers] p INNER JOIN [RoundData] r ON r.[Section] = p.[Section] AND r.[Table] = p.[Table] AND r.[Round] = MAX(COALESCE(p.[Round], 0), 1) LEFT JOIN [PlayerNames] n ON n.[strID] = p.[Number] ORDER BY [Pair], [Seat]";
        public static string Text560() => "PlayerName";
        public static string Text561() => "RegisteredName";
        public static string Text562() => "#";
        /// <summary>
        /// The lazy match removes each bracketed part on its own: "A (x) B (y)" keeps "A  B ", not
        /// just "A ".
        /// </summary>
        public static string Text563() => "\\(.*?\\)";
        public static string Text564() => "\\s+";
        public static string Text567() => "SELECT [NSPair], [EWPair] FROM [RoundData] WHERE [Section] = 2 AND [Table] = {0} ORDER BY [Round]";
        public static string Text572() => "en-GB";
        public static string Text574() => "row-empty";
        public static string Text575() => "row-played";
        public static string Text578() => "0.00";
        public static string Text579() => "{0} IMPs";
        public static string Text581() => " VP";
        /// <summary>
        /// The three '?' are positional: section, table and board, in that order. The newest entry
        /// comes first.
        /// </summary>
        public static string Text582() => "SELECT [Contract], [Result], [NS/EW], [Score_NS] FROM [ReceivedData] WHERE [Section] = ? AND [Table] = ? AND [Board] = ? AND COALESCE([Erased], 0) = 0 ORDER BY [ID] DESC";
        public static string Text583() => ". ";
        public static string Text585() => " in play";
        public static string Text586() => "Break. Next: round ";
        public static string Text587() => "SELECT [Round], MIN([HighBoard] - [LowBoard] + 1) AS [BoardCount] FROM [RoundData] GROUP BY [Round]";
        public static string Text588() => "BoardCount";
        public static string Text589() => "SELECT [Round], [Section], [Table], [PairNS], [PairEW], [DateLog], [TimeLog] FROM [ReceivedData] WHERE COALESCE([Erased], 0) = 0";
        public static string Text590() => "DateLog";
        public static string Text591() => "TimeLog";
        public static string Text592() => "Slow";
        public static string Text593() => "Steady";
        public static string Text594() => "Fast";
        public static string Text595() => "{0:0}% slower than average";
        public static string Text596() => "{0:0}% faster than average";
        public static string Text597() => "on the average pace";
        public static string Text598() => "Pace {0}/10, {1}";
        public static string Text599() => "-";
        public static string Text600() => "Not enough timed boards yet";
        /// <summary>
        /// A board is listed when it was entered more than once, has a remark or has an erased row.
        /// Erased rows are not filtered out here, because they are what marks a change.
        /// </summary>
        public static string Text601() => "SELECT [Section], [Table], [Board] FROM [ReceivedData] GROUP BY [Section], [Table], [Round], [Board] HAVING COUNT(*) > 1 OR MAX(COALESCE([Remarks], '')) <> '' OR MAX(COALESCE([Erased], 0)) <> 0 ORDER BY [Section], [Table], [Board]";
        /// <summary>
        /// Section, table and board joined into one key, for example "1|3|12".
        /// </summary>
        public static string Text602() => "{0}|{1}|{2}";
        public static string Text603() => "table {0} board {1}";
        public static string Text604() => "Scores changed by the director: ";
        public static string Text605() => ", ";
        public static string Text606() => ".";
        /// <summary>
        /// Each section's missing pair is left out, and a table without a section row compares with
        /// 0.
        /// </summary>
        public static string Text607() => "SELECT r.[NSPair] FROM [RoundData] r LEFT JOIN [Section] s ON s.[ID] = r.[Section] WHERE r.[NSPair] <> COALESCE(s.[MissingPair], 0) UNION SELECT r.[EWPair] FROM [RoundData] r LEFT JOIN [Section] s ON s.[ID] = r.[Section] WHERE r.[EWPair] <> COALESCE(s.[MissingPair], 0)";
        public static string Text608() => "SELECT [NSPair] FROM [RoundData] UNION SELECT [EWPair] FROM [RoundData]";
        public static string Text609() => "SELECT [Section], [Table], [Board], [Score_NS] FROM [ReceivedData] WHERE [Round] = ? AND COALESCE([Erased], 0) = 0";
        public static string Text610() => "SELECT [Section], [Table], [NSPair], [EWPair], [LowBoard], [HighBoard] FROM [RoundData] WHERE [Round] = {0} ORDER BY [Section], [Table]";
        public static string Text611() => "Sit-out";
        public static string Text612() => "Open room";
        public static string Text613() => "Closed room";
        public static string Text614() => "Section ";
        public static string Text615() => "DashboardForm";
        public static string Text616() => "Live scoreboard";
        public static string Text617() => "fullscreen";
        public static string Text618() => "minimize";
        public static string Text619() => "exitFullscreen";
        public static string Text620() => "Pair {0}";
        public static string ep() => "%";
        public static string pA() => "utf-8";
        public static string pB() => "SELECT COUNT(*) FROM [Section]";
        public static string pC() => "Pair,";
        public static string pD() => "Player,";
        public static string pE() => "Position=";
        /// <summary>
        /// These column names are the properties the page script reads from each table row
        /// (t.Secili and the rest), so renaming one blanks its cell.
        /// </summary>
        public static string pL() => "Secili";
        public static string pM() => "Tamamlandi";
        public static string pN() => "Virgulsuz";
        /// <summary>
        /// A WHERE condition appended to pn; erased results are left out.
        /// </summary>
        public static string pO() => "[Round] = {0} AND COALESCE([Erased], 0) = 0";
        public static string pP() => "about {0} min";
        public static string pQ() => "{0}: {1}/{2} boards, {3}";
        public static string pS() => "No result files yet: choose extra session files in the main window; the open session is added last.";
        public static string pT() => "Refresh";
        public static string pU() => "Copy table";
        public static string pV() => "; ";
        public static string pW() => "colRank";
        public static string pX() => "No.";
        public static string pY() => "Players";
        public static string pZ() => " (open)";
        public static string pa() => "Source,";
        public static string pb() => "Pair index";
        public static string pc() => "EndPair";
        public static string pd() => "Name=";
        public static string pe() => "EndPlayer";
        public static string pk() => "Kayipsiz";
        public static string pl() => "Grup";
        public static string pm() => "Kayitli";
        public static string pn() => "SELECT * FROM [ReceivedData] WHERE ";
        public static string po() => "Table {0}, board {1}: marked not played";
        public static string pp() => "no timing yet";
        public static string pq() => "{0}/{1} boards, {2}";
        public static string pr() => "Merged results";
        public static string ps() => "Include the chosen files";
        public static string pt() => "Clear chosen files";
        public static string pu() => "Files: ";
        public static string pv() => "The results could not be loaded: ";
        public static string pw() => "Rank";
        public static string px() => "colPlayers";
        public static string py() => "File {0}";
        public static string pz() => "colPercent";
        public static string sd() => "Exports";
        public static string se() => "{0}. {1}";
        public static string ImportTitleQuery() => "SELECT [Name] FROM [Session] ORDER BY [ID] LIMIT 1";
        public static string ImportResultsQuery() => "SELECT [ID], [Section], [Board], [PairNS], [PairEW], [NS/EW], [Contract], [Result], [Score_NS] FROM [ReceivedData] WHERE COALESCE([Erased], 0) = 0 ORDER BY [ID]";
        public static string ImportIdColumn() => "ID";
        public static string WorkbookCheckQuery() => "SELECT COUNT(*) FROM [RoundData] WHERE [South] > 0";
        /// <summary>
        /// Two numbers, each with an optional decimal part, separated by at least one non-digit:
        /// "12.5 / 20" gives 12.5 and 20.
        /// </summary>
        public static string RatioPattern() => "(\\d+(?:\\.\\d+)?)\\D+?(\\d+(?:\\.\\d+)?)";
    }
}
