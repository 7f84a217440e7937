/*
 * Runs a full-window dashboard that, every five seconds, reads round, table and board data from
 * the database file named in the main form. It drives the round clock held in frmMain's static
 * session fields and pushes one JSON snapshot into a WebView2 page. RefreshTimer_Tick is the hub:
 * it rotates step and tip texts, advances displayedRound, and moves the session between playing,
 * break and overtime. At most once per five seconds it rebuilds manual-edit flags, pace scores,
 * report rows and standings into cachedView before posting. ResetState clears the static round
 * state and the current form's caches so the next tick rebuilds everything. The page answers with
 * string messages that toggle full screen or minimise the window.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO;
using System.Text;
using System.Globalization;
using System.Drawing;
using Newtonsoft.Json;
using VelnoLin;
using StringTables;
using System.ComponentModel;

namespace App
{
    /// <summary>
    /// Much of the round state is static and shared with frmMain's static session fields. The
    /// constructor stores each new instance in Current, which is how the static ResetState reaches
    /// the live form's per-instance caches.
    /// </summary>
    public class DashboardForm : Form
    {
        private WebView2 webView;
        /// <summary>
        /// Set only after NavigateToString has been called. Until then PostToPage drops every
        /// payload, so ticks that fire while the asynchronous WebView setup is still running send
        /// nothing to the page.
        /// </summary>
        private bool isWebViewReady = false;
        /// <summary>
        /// Written by CheckManualEdits on each data rebuild and posted as mudahaleVar. It is true
        /// only when edit rows exist and hasStaleData is false.
        /// </summary>
        private bool hasManualEdits = false;
        /// <summary>
        /// Recomputed on every tick. It is true only when displayedRound has reached roundCount and
        /// that round's tables are all complete; a final round also clears frmMain.SessionStart.
        /// </summary>
        public static bool isFinalRound = false;
        /// <summary>
        /// Picks a 35-row rankings page instead of 15 rows when there are more than 15 rows, and is
        /// also posted to the page as mudahaleTablosu.
        /// </summary>
        public static bool useWideLayout = false;
        /// <summary>
        /// While true, CheckManualEdits keeps hasManualEdits off even when edits exist. The first
        /// edit key not already in seenEdits sets it back to false.
        /// </summary>
        public static bool hasStaleData = false;
        /// <summary>
        /// Static, so keys collect for the life of the process across form instances; ResetState
        /// leaves this set and hasStaleData as they are.
        /// </summary>
        private static readonly HashSet<string> seenEdits = new HashSet<string>();
        /// <summary>
        /// Replaced by WaitEstimate.Build on each data rebuild. Its fields are copied into the
        /// Estimate part of cachedView.
        /// </summary>
        public static WaitEstimate sessionData = new WaitEstimate();
        /// <summary>
        /// Holds the most recently constructed form. ResetState checks it for null or disposed
        /// before touching instance caches.
        /// </summary>
        private static DashboardForm current;

        public static DashboardForm Current
        {
            get { return current; }
            private set { current = value; }
        }

        /// <summary>
        /// Read from the main form's text box on every access, so each query builds its connection
        /// string from whatever path is showing at that moment. An empty path makes the row
        /// builders return empty lists.
        /// </summary>
        private string CurrentFile
        {
            get { return frmMain.GetInstance().filePathBox.Text; }
        }
        /// <summary>
        /// Created once in DashboardForm_Load and disposed in Dispose; each Tick runs
        /// RefreshTimer_Tick on the UI thread.
        /// </summary>
        private Timer refreshTimer;
        /// <summary>
        /// Static and shared. RefreshTimer_Tick only moves it forward, either from the database
        /// round or when a break ends, and ResetState puts it back to 1.
        /// </summary>
        public static int displayedRound = 1;
        /// <summary>
        /// Counts ticks so that the step or tip text changes only on every third tick, or about
        /// every 15 seconds at the 5000 ms interval.
        /// </summary>
        private int tickCount;
        public static int LimitSeconds = 15;
        private const int RefreshInterval = 5000; // 5 seconds auto-refresh
        private string manualEditSummary = StringTable.Text34();
        /// <summary>
        /// Decides what the next rotation shows. When noteCounter % 3 is 0 a step title is shown;
        /// otherwise a tip is shown.
        /// </summary>
        private int noteCounter = 0;
        private int tipIndex = 0;
        private string lastNotes = StringTable.Text34();
        /// <summary>
        /// Maps team number to position from the last time result.Notes changed. It is compared
        /// with the new positions to set rankTrends.
        /// </summary>
        private Dictionary<int, int> previousRanks = new Dictionary<int, int>();
        /// <summary>
        /// Holds an "icon|class" string per team that survives between rebuilds. A team whose rank
        /// is unchanged keeps the trend it already had.
        /// </summary>
        private Dictionary<int, string> rankTrends = new Dictionary<int, string>();
        private int stepIndex = 0;
        private int rankingsPageIndex = 0;
        private int tablesPageIndex = 0;
        /// <summary>
        /// Pace ratios per pair number, gathered across all rounds by CalculatePace and cleared at
        /// the start of each run.
        /// </summary>
        private Dictionary<int, List<double>> paceRatios = new Dictionary<int, List<double>>();
        /// <summary>
        /// Output of RankPace, keyed by pair number and read through GetPace when ranked rows are
        /// built.
        /// </summary>
        private Dictionary<int, (int Skor, string Etiket, string Aciklama)> paceScores = new Dictionary<int, (int, string, string)>();
        private DateTime csvNamesTime = DateTime.MinValue;
        /// <summary>
        /// Code-to-name map read from the newest file beside the database. It is cached for
        /// CacheMinutes and set to null by ResetState.
        /// </summary>
        private Dictionary<string, string> csvNames;
        /// <summary>
        /// Shared lifetime, in minutes, for both csvNames and nameLookupCache.
        /// </summary>
        private const int CacheMinutes = 5;
        private string stepTitle = StringTable.Text34();
        private string stepNote = StringTable.Text34();
        /// <summary>
        /// Time of the last data rebuild. Together with a null cachedView, it decides whether a
        /// tick rebuilds the data or reposts the cached snapshot.
        /// </summary>
        private DateTime lastDataRefresh = DateTime.MinValue;
        /// <summary>
        /// Anonymous object holding the last rebuilt tables, rankings and estimate. It is read back
        /// through dynamic when the payload is posted.
        /// </summary>
        private object cachedView = null;
        /// <summary>
        /// Parallel to stepTitles and indexed by stepIndex. The index wraps at stepNotes.Length, so
        /// stepTitles needs at least as many entries.
        /// </summary>
        private readonly string[] stepNotes = new[]
        {
            StringTable.Text464(),
            StringTable.Text465(),
            StringTable.Text466(),
            StringTable.Text467()
        };
        private readonly string[] stepTitles = new[] { StringTable.Text468(), StringTable.Text469(), StringTable.Text470(), StringTable.Text471() };
        public static int BaseMinutes = 8;
        public static int AltMinutes = 12;
        /// <summary>
        /// Each tip is split on one separator: the first part becomes the title and the second
        /// part, if present, becomes the note.
        /// </summary>
        private readonly string[] tips = new[] { StringTable.Text472(), StringTable.Text473(), StringTable.Text474(), StringTable.Text475(), StringTable.Text476(), StringTable.Text477(), StringTable.Text478(), StringTable.Text479(), StringTable.Text480(), StringTable.Text481(), StringTable.Text482(), StringTable.Text483(), StringTable.Text484(), StringTable.Text485(), StringTable.Text486(), StringTable.Text487(), StringTable.Text488() };
        /// <summary>
        /// Window bounds saved when leaving full screen. It is restored only if its Width is
        /// positive, which means it was saved at least once.
        /// </summary>
        private Rectangle savedBounds;
        /// <summary>
        /// Starts true but is reset in DashboardForm_Load from the actual border style. A border
        /// style of None counts as full screen.
        /// </summary>
        private bool isFullScreen = true;
        private DateTime nameLookupTime = DateTime.MinValue;
        /// <summary>
        /// Merged name map from settings and CSV, rebuilt by GetNameLookup after CacheMinutes or
        /// after ResetState sets it to null.
        /// </summary>
        private Dictionary<string, string> nameLookupCache = null;
        /// <summary>
        /// Current is assigned before the WebView starts loading. InitializeWebViewAsync is async
        /// void, so the constructor returns before the page exists; any failure is handled inside
        /// that method rather than thrown here.
        /// </summary>
        public DashboardForm()
        {
            InitializeComponent();
            DoubleBuffered = true;
            Current = this;
            InitializeWebViewAsync();
        }

        /// <summary>
        /// Creates a WebView2 control that fills the form, gives it an environment whose user data
        /// folder is AppPaths.TempFolder, and loads a fixed HTML string. If any step throws, the
        /// error is logged and a label with the exception message covers the form instead.
        /// </summary>
        private async void InitializeWebViewAsync()
        {
            BackColor = Color.FromArgb(15, 23, 42);
            Text = StringTable.Text1923();

            webView = new WebView2
            {
                Dock = DockStyle.Fill
            };
            Controls.Add(webView);

            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(null, AppPaths.TempFolder, null);
                await webView.EnsureCoreWebView2Async(environment);

                string html = StringTable.Text1924();

                // The ready flag is set and the message handler attached only after navigation is
                // requested. Payloads posted before the page script finishes loading may still be
                // lost.
                webView.NavigateToString(html);
                isWebViewReady = true;
                webView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
            }
            catch (Exception ex)
            {
                Logger.LogException(StringTable.Text1925(), ex);
                // Each fallback action is wrapped in its own try, so a failure while logging to
                // the main form cannot stop the error label from being shown.
                try { frmMain.GetInstance()?.AppendLog(StringTable.Text1926() + ex.Message); } catch { }
                try
                {
                    Label lbl = new Label
                    {
                        Dock = DockStyle.Fill,
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.FromArgb(250, 204, 21),
                        BackColor = Color.FromArgb(15, 23, 42),
                        Font = new Font(StringTable.Text386(), 16, FontStyle.Bold),
                        Text = StringTable.Text1927() + Environment.NewLine + Environment.NewLine +
                               StringTable.Text1928() + Environment.NewLine + Environment.NewLine +
                               StringTable.Text1929() + Environment.NewLine + StringTable.Text1930() + Environment.NewLine + Environment.NewLine +
                               StringTable.Text1931() + Environment.NewLine + Environment.NewLine + StringTable.Text1932() + ex.Message + StringTable.Text232()
                    };
                    Controls.Add(lbl);
                    // Brings the label in front of the WebView, which was already added to
                    // Controls and fills the same area.
                    lbl.BringToFront();
                }
                catch { }
            }
        }
        /// <summary>
        /// Reacts to three fixed string messages from the page: one toggles full screen, one
        /// minimises the window, and one leaves full screen only if the window is currently full
        /// screen. Any other message is ignored.
        /// </summary>
        private void WebView_WebMessageReceived(
            object sender,
            CoreWebView2WebMessageReceivedEventArgs e
        )
        {
            string message;
            try
            {
                // TryGetWebMessageAsString throws when the page posted a non-string value such as
                // a JSON object. The catch turns such messages into a silent return.
                message = e.TryGetWebMessageAsString();
            }
            catch
            {
                return;
            }

            if (message == StringTable.Text617())
            {
                this.ToggleFullScreen();
                return;
            }

            if (message == StringTable.Text618())
            {
                WindowState = FormWindowState.Minimized;
                return;
            }

            if (message == StringTable.Text619() && isFullScreen)
            {
                this.ToggleFullScreen();
                return;
            }
        }

        /// <summary>
        /// Swaps between a sizable 1024x700 window and a borderless maximised one. savedBounds
        /// stores the full-screen bounds on the way out and restores them on the way back.
        /// </summary>
        private void ToggleFullScreen()
        {
            try
            {
                if (isFullScreen)
                {
                    // Bounds are captured before WindowState changes, so they still describe the
                    // full-screen placement.
                    savedBounds = Bounds;
                    WindowState = FormWindowState.Normal;
                    FormBorderStyle = FormBorderStyle.Sizable;
                    Size = new Size(1024, 700);

                    Text = StringTable.Text489();
                    isFullScreen = false;
                }
                else
                {
                    FormBorderStyle = FormBorderStyle.None;
                    if (savedBounds.Width > 0)
                    {
                        Bounds = savedBounds;
                    }
                    // Maximising after setting Bounds means the restored bounds become the
                    // normal-state bounds behind the maximised window.
                    WindowState = FormWindowState.Maximized;
                    isFullScreen = true;
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(StringTable.Text490(), ex);
            }
        }

        /// <summary>
        /// Wired to Load in InitializeComponent. It derives isFullScreen from the border style,
        /// creates the timer only on the first load, starts it, and runs one tick immediately so
        /// the page does not wait five seconds for its first data.
        /// </summary>
        private void DashboardForm_Load(object sender, EventArgs e)
        {
            isFullScreen = FormBorderStyle == FormBorderStyle.None;

            if (refreshTimer == null)
            {
                refreshTimer = new Timer();
                refreshTimer.Interval = RefreshInterval;
                refreshTimer.Tick += RefreshTimer_Tick;
            }
            refreshTimer.Start();
            RefreshTimer_Tick(null, null);
        }

        /// <summary>
        /// Runs on every timer tick and from Refresh and RefreshAll. In order, it rotates the
        /// status text, syncs the round from the database, applies round-complete and overtime
        /// rules to frmMain's static clock, picks countdown and next-step texts, rebuilds the data
        /// if the cache is older than five seconds, and posts the payload.
        /// </summary>
        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            tickCount++;

            // The message changes on the first call and then on every third tick. On other ticks
            // stepTitle and stepNote keep their last values.
            if (string.IsNullOrEmpty(stepTitle) || tickCount % 3 == 0)
            {
                // noteCounter 0, 3, 6 and so on show the next step; the counts in between show
                // tips. The usual pattern is step, tip, tip, step.
                if (noteCounter % 3 == 0)
                {
                    stepTitle = stepTitles[stepIndex].Replace(StringTable.Text491(), StringTable.Text492());
                    stepNote = stepNotes[stepIndex];
                    stepIndex = (stepIndex + 1) % stepNotes.Length;
                }
                else
                {
                    string[] parts = tips[tipIndex].Split(new[] { StringTable.Text493() }, StringSplitOptions.None);
                    stepTitle = parts[0].Replace(StringTable.Text491(), StringTable.Text492());
                    // A tip with no second part gets a fixed note. Otherwise a prefix is added,
                    // two markers are removed, and leading or trailing dashes and spaces are
                    // trimmed.
                    stepNote = parts.Length > 1
                        ? (StringTable.Text495() + parts[1]).Replace(StringTable.Text496(), StringTable.Text34()).Replace(StringTable.Text497(), StringTable.Text34()).Trim(new[] { '-', ' ' })
                        : StringTable.Text494();
                    tipIndex = (tipIndex + 1) % tips.Length;
                    // If the tip title ends with a given marker and the next count would show a
                    // step, noteCounter is bumped an extra time. For example, at noteCounter 2 it
                    // becomes 3 here and 4 below, so the following rotation shows another tip
                    // instead of a step.
                    if (parts[0].Replace(StringTable.Text492(), StringTable.Text35()).Trim().TrimEnd('"', ' ').EndsWith(StringTable.Text23()) && (noteCounter + 1) % 3 == 0)
                        noteCounter++;
                }
                noteCounter++;
            }

            // QueryInt returns 0 on any failure. A roundCount of 0 therefore clamps currentRound
            // to 0, which leaves displayedRound unchanged.
            int roundCount = this.QueryInt(StringTable.Text498());
            int currentRound = this.QueryInt(StringTable.Text499());
            if (currentRound < 1) currentRound = 1;
            if (currentRound > roundCount) currentRound = roundCount;
            // displayedRound only ever moves forward here, so a lower round read from the database
            // never rewinds the board. ResetState is what sets it back to 1.
            if (currentRound > displayedRound) displayedRound = currentRound;
            // Called on every tick with the round now shown, including ticks that come from
            // Refresh or RefreshAll.
            frmMain.GetInstance()?.TryAutoStart(displayedRound);
            List<object> standings = this.BuildStandings();
            // tablesComplete keeps the raw result for the break logic below. roundComplete is then
            // cleared when the board is already ahead of the database round.
            bool roundComplete = this.AllTablesComplete(standings);
            bool tablesComplete = roundComplete;
            if (displayedRound > currentRound) roundComplete = false;

            isFinalRound = false;
            if (displayedRound >= roundCount && roundComplete)
            {
                isFinalRound = true;
            }

            // When every table finishes early during play, the remaining time is cut to ten
            // seconds instead of running out the clock. Example: SessionSeconds 600 and 100 s
            // elapsed leaves 500 > 10, so SessionStart moves to now minus 590 s and 10 s remain.
            if (roundComplete
                && frmMain.SessionStart.HasValue
                && !frmMain.IsStopped
                && !isFinalRound)
            {
                DateTime start = frmMain.SessionStart.Value;
                TimeSpan elapsed = DateTime.Now - start;
                int total = frmMain.SessionSeconds;
                if (total - (int)elapsed.TotalSeconds > 10)
                {
                    int shift = total - 10;
                    frmMain.SessionStart = DateTime.Now.AddSeconds(-shift);
                    frmMain main = (frmMain)System.Windows.Forms.Application.OpenForms[StringTable.Text500()];
                    if (main != null)
                    {
                        main.AppendLog(StringTable.Text501());
                    }
                }
                // Cleared so that the overtime check below does not treat the same completion as a
                // reason to stop immediately.
                roundComplete = false;
            }

            // In overtime, the session is switched to the stopped break state with a fresh start
            // once the time is used up or the tables complete. The final round is excluded.
            if (frmMain.SessionStart.HasValue
                && !frmMain.IsStopped
                && frmMain.IsOvertime
                && !isFinalRound)
            {
                DateTime start = frmMain.SessionStart.Value;
                TimeSpan elapsed = DateTime.Now - start;
                int total = frmMain.SessionSeconds;
                if (total - (int)elapsed.TotalSeconds <= 0 || roundComplete)
                {
                    frmMain.IsStopped = true;
                    frmMain.IsOvertime = false;
                    frmMain.SessionStart = DateTime.Now;
                    roundComplete = false;
                }
            }

            string countdown = StringTable.Text502();
            string nextTitle = StringTable.Text503();
            string nextNote = StringTable.Text504();
            // A value of -1 tells the page there is no running countdown; the playing and break
            // branches below replace it with seconds left.
            int nextSeconds = -1;
            if (isFinalRound)
            {
                countdown = StringTable.Text505();
                nextNote = StringTable.Text506();
                nextTitle = StringTable.Text507();
                // A final-round note variant is used only when the validation report exists,
                // succeeded, and still counts errors.
                ValidationReport report = DataValidator.CurrentReport;
                if (report != null && report.Succeeded && report.ErrorCount() > 0)
                {
                    nextNote = StringTable.Text508();
                    nextTitle = StringTable.Text509();
                }
                // Clearing the start means later ticks skip all clock logic for as long as the
                // final round stays complete.
                frmMain.SessionStart = null;
            }
            else if (frmMain.SessionStart.HasValue)
            {
                DateTime start = frmMain.SessionStart.Value;
                TimeSpan elapsed = DateTime.Now - start;
                // While stopped, the limit is ExtensionCount minutes; otherwise it is
                // SessionSeconds. Example: 125 s remaining formats with 2 and 5 as minutes and
                // seconds.
                int remaining = (frmMain.IsStopped ? frmMain.ExtensionCount * 60 : frmMain.SessionSeconds) - (int)elapsed.TotalSeconds;
                if (remaining > 0)
                {
                    countdown = string.Format(StringTable.Text510(), remaining / 60, remaining % 60);
                    nextSeconds = remaining;
                    if (frmMain.IsStopped)
                    {
                        // During a break, the note names the next round only when this round's
                        // tables are all complete and more rounds remain. Otherwise it repeats the
                        // current round, followed by "of roundCount" when roundCount is positive.
                        nextNote = tablesComplete && displayedRound < roundCount ? BreakStepText(displayedRound, roundCount) : StringTable.Text511() + displayedRound.ToString() + (roundCount > 0 ? StringTable.Text512() + roundCount.ToString() : StringTable.Text34()) + StringTable.Text513();
                        nextTitle = StringTable.Text514();
                    }
                    else
                    {
                        nextNote = PlayingStepText(displayedRound, roundCount);
                        nextTitle = StringTable.Text515();
                    }
                }
                else if (frmMain.IsStopped && displayedRound < roundCount)
                {
                    // The break has run out: play resumes. The round advances only if every table
                    // of the current round is complete, so an unfinished round gets played on with
                    // a fresh limit.
                    frmMain.IsStopped = false;
                    if (tablesComplete && displayedRound < roundCount) displayedRound++;
                    // The new round's time limit is read from the database for the updated
                    // displayedRound and converted to seconds before the new start is set.
                    frmMain.SessionSeconds = frmMain.GetSessionSeconds(this.QueryInt(string.Format(StringTable.Text516(), displayedRound)));
                    frmMain.SessionStart = DateTime.Now;
                    countdown = string.Format(StringTable.Text510(), frmMain.SessionSeconds / 60, frmMain.SessionSeconds % 60);
                    nextSeconds = frmMain.SessionSeconds;
                    nextNote = PlayingStepText(displayedRound, roundCount);
                    nextTitle = StringTable.Text515();
                }
                else if (!frmMain.IsStopped && displayedRound < roundCount)
                {
                    // Playing time ran out with rounds still to go: a break of ExtensionCount
                    // minutes starts now, and the main form log records which round ended.
                    frmMain.IsStopped = true;
                    frmMain.IsOvertime = false;
                    frmMain.SessionStart = DateTime.Now;
                    countdown = string.Format(StringTable.Text517(), frmMain.ExtensionCount);
                    nextSeconds = frmMain.ExtensionCount * 60;
                    nextNote = BreakStepText(displayedRound, roundCount);
                    nextTitle = StringTable.Text514();
                    frmMain main = (frmMain)System.Windows.Forms.Application.OpenForms[StringTable.Text500()];
                    if (main != null) main.AppendLog(string.Format(StringTable.Text518(), displayedRound));
                }
                else
                {
                    // Time is up in the last round and the round is not complete, so fixed texts
                    // are shown and nothing changes state.
                    countdown = StringTable.Text502();
                    nextNote = StringTable.Text519();
                    nextTitle = StringTable.Text520();
                }
            }
            else
            {
                // No session is running, so the limit stored for displayedRound is shown as a
                // preview. A limit of zero or less, which includes a failed query, shows the fixed
                // placeholder.
                int limit = this.QueryInt(string.Format(StringTable.Text516(), displayedRound));
                if (limit <= 0)
                {
                    countdown = StringTable.Text502();
                }
                else
                {
                    int seconds = frmMain.GetSessionSeconds(limit);
                    countdown = string.Format(StringTable.Text510(), seconds / 60, seconds % 60);
                }
                nextNote = displayedRound == 1 ? StringTable.Text522() : string.Format(StringTable.Text521(), displayedRound);
                nextTitle = StringTable.Text523();
            }

            // Because the timer interval is also five seconds, most timer ticks rebuild the data.
            // Extra calls through Refresh or RefreshAll in between repost the cached snapshot with
            // fresh clock and status texts.
            if ((DateTime.Now - lastDataRefresh).TotalSeconds > 5 || cachedView == null)
            {
                // CalculatePace runs before BuildReportRows because ranked rows read paceScores
                // through GetPace. RecalculateScores also runs first, so the rows reflect freshly
                // computed scores.
                CheckManualEdits();
                ScoreHttpServer.RecalculateScores(CurrentFile);
                CalculatePace();
                bool pairsMode = IsPairsMode();
                List<object> reportRows = this.BuildReportRows();
                // Tables pages rotate 24 rows at a time. Each rebuild advances tablesPageIndex, so
                // a long list cycles through its pages on successive rebuilds.
                List<object> tablesPage = this.TakeTablesPage(reportRows, out string tablesPageInfo, 24);
                List<object> nextRows = standings;
                int nextRound = displayedRound;
                // Once the shown round is fully entered and more rounds remain, the rankings and
                // estimate switch to the next round's standings, and pageInfo gains an extra
                // marker.
                if (displayedRound < roundCount && this.AllTablesComplete(standings))
                {
                    nextRows = this.BuildStandings(displayedRound + 1);
                    nextRound = displayedRound + 1;
                }
                string pageInfo = StringTable.Text524() + nextRound.ToString() + (roundCount > 0 ? StringTable.Text512() + roundCount.ToString() : StringTable.Text34()) + StringTable.Text525() + (nextRound > displayedRound ? StringTable.Text526() : StringTable.Text34());

                // The estimate is built from the full next-round rows before they are cut down to
                // a single rankings page.
                sessionData = WaitEstimate.Build(CurrentFile, displayedRound, roundCount, nextRows);
                List<object> rankingRows = nextRows;
                int pageSize = useWideLayout && rankingRows.Count > 15 ? 35 : 15;
                nextRows = this.TakeRankingsPage(rankingRows, out string rankingsPageInfo, pageSize);
                cachedView = new
                {
                    IsPairsMode = pairsMode,
                    IsFinal = isFinalRound,
                    Tables = tablesPage,
                    TablesPage = tablesPageInfo,
                    Rankings = nextRows,
                    RankingsPage = rankingsPageInfo,
                    PageInfo = pageInfo,
                    Estimate = new
                    {
                        QueuePosition = sessionData.QueuePosition,
                        Capacity = sessionData.Capacity,
                        ActiveCount = sessionData.ActiveCount,
                        EntryCount = sessionData.EntryCount,
                        ProcessedSum = sessionData.ProcessedSum,
                        TotalSize = sessionData.TotalSize,
                        Remaining = sessionData.Remaining,
                        EstimatedFinish = sessionData.EstimatedFinish,
                        LongestWaitName = sessionData.LongestWaitName,
                        LongestWaitText = sessionData.LongestWaitText,
                        RankedEntries = sessionData.RankedEntries,
                        Warnings = sessionData.Warnings
                    }
                };
                lastDataRefresh = DateTime.Now;
            }

            if (cachedView != null)
            {
                dynamic view = cachedView;
                LicenseStore.Durum license = LicenseStore.GetStatus();
                // The anonymous property names become JSON keys through Newtonsoft serialisation,
                // so renaming any of them changes what the page script receives.
                PostToPage(new
                {
                    sayfaTur = view.IsPairsMode,
                    hasBack = view.IsFinal,
                    grupTablo = view.Tables,
                    grupBilgi = view.TablesPage,
                    dogrulamalar = view.Rankings,
                    dogrulamalarSayfa = view.RankingsPage,
                    sayfaBilgi = view.PageInfo,
                    anlik = view.Estimate,
                    aktifAdimBaslik = stepTitle,
                    aktifAdimNot = stepNote,
                    klupAdi = license.GecerliMi ? license.KulupAdi + StringTable.Text535() : StringTable.Text34(),
                    surum = StringTable.Text28() + Application.ProductVersion,
                    mudahaleVar = hasManualEdits,
                    mudahaleOzet = manualEditSummary,
                    geriSayim = countdown,
                    sonrakiAdimBaslik = nextTitle,
                    sonrakiAdimNot = nextNote,
                    sonrakiAdimSanyie = nextSeconds,
                    mudahaleTablosu = useWideLayout,
                    gercekZaman = frmMain.HasFiles() ? string.Format(
                        StringTable.Text537(),
                        frmMain.SelectedFiles.Count + 1
                    ) : StringTable.Text536()
                });
            }
        }

        /// <summary>
        /// Serialises the payload, wraps the JSON between two fixed script fragments, and runs the
        /// result in the page. It does nothing before the WebView is ready or while CoreWebView2 is
        /// null.
        /// </summary>
        private void PostToPage(object payload)

        {
            if (!isWebViewReady || webView.CoreWebView2 == null)
                return;

            string payloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(payload);

            // Invoke runs the script call on the UI thread, and runs it directly when already
            // there, as with timer ticks. ExecuteScriptAsync is started but not awaited, so script
            // errors are not seen here.
            Invoke((MethodInvoker)delegate
            {
                webView.CoreWebView2.ExecuteScriptAsync(StringTable.Text1921() + payloadJson + StringTable.Text1922());
            });
        }

        /// <summary>
        /// Merges the name map from settings with the CSV names and caches the result for
        /// CacheMinutes. Settings entries win: a CSV code is added only when settings lack it. If
        /// the settings load throws, the map holds only CSV names.
        /// </summary>
        public Dictionary<string, string> GetNameLookup()
        {
            if (nameLookupCache != null)
            {
                var now = DateTime.Now;
                var age = now.Subtract(nameLookupTime);
                if (age.TotalMinutes < CacheMinutes)
                    return nameLookupCache;
            }
            // The capacity is only an initial size; the dictionary grows past 600 entries as
            // needed.
            var lookup = new Dictionary<string, string>(600);
            try
            {
                foreach (var entry in frmMain.GetInstance().GetSettings().LoadNameMap())
                    lookup[entry.Key] = entry.Value;
            }
            catch { }
            var csvLookup = LoadCsvNames();
            foreach (var entry in csvLookup)
                if (!lookup.ContainsKey(entry.Key)) lookup[entry.Key] = entry.Value;
            nameLookupCache = lookup;
            nameLookupTime = DateTime.Now;
            return lookup;
        }

        /// <summary>
        /// Reads code-to-name pairs from the newest file found in the database file's folder. The
        /// first line and blank lines are skipped, fields are split on ';', and rows need at least
        /// three fields with a non-empty first field. Example: "123;X;Y" maps "123" to
        /// NameFormatter.JoinNames("X", "Y").
        /// </summary>
        private Dictionary<string, string> LoadCsvNames()
        {
            if (csvNames != null && (DateTime.Now - csvNamesTime).TotalMinutes < CacheMinutes)
                return csvNames;

            var names = new Dictionary<string, string>(500);
            try
            {
                string folder = System.IO.Path.GetDirectoryName(CurrentFile);
                var file = AppPaths.FindLatestFile(new[] { folder });
                if (file != null)
                {
                    using (var reader = new StreamReader(file.FullName, Encoding.GetEncoding(StringTable.Text244())))
                    {
                        string line;
                        int lineNumber = 0;
                        var separators = new[] { ';' };
                        while ((line = reader.ReadLine()) != null)
                        {
                            lineNumber++;
                            if (lineNumber == 1 || string.IsNullOrWhiteSpace(line)) continue;
                            string[] fields = line.Split(separators, StringSplitOptions.None);
                            if (fields.Length >= 3)
                            {
                                string code = fields[0].Trim();
                                if (string.IsNullOrEmpty(code)) continue;
                                // A repeated code overwrites the earlier entry, so the last line
                                // wins.
                                names[code] = NameFormatter.JoinNames(fields[1], fields[2]);
                            }
                        }
                    }
                }
            }
            catch { }
            csvNames = names;
            csvNamesTime = DateTime.Now;
            return names;
        }

        /// <summary>
        /// Spreads the items over the fewest pages of at most pageSize rows, sized evenly, and
        /// returns the page picked by the counter, which it then advances. Example: 40 items with
        /// pageSize 15 gives 3 pages of 14, 14 and 12. Lists that fit on one page, or null, come
        /// back unchanged with empty page info.
        /// </summary>
        private List<object> TakePage(List<object> items, ref int pageCounter, out string pageInfo, int pageSize)
        {
            pageInfo = StringTable.Text34();
            if (items == null || items.Count <= pageSize)
                return items;

            int pageCount = (int)Math.Ceiling((double)items.Count / pageSize);
            int perPage = (int)Math.Ceiling((double)items.Count / pageCount);
            // The modulo keeps the counter valid when the list shrinks between calls. A counter of
            // 5 with 3 pages shows page index 2.
            int page = pageCounter % pageCount;
            pageCounter = pageCounter + 1;
            pageInfo = string.Format(StringTable.Text541(), page + 1, pageCount);
            return items.Skip(page * perPage).Take(perPage).ToList();
        }

        private List<object> TakeTablesPage(List<object> items, out string pageInfo, int pageSize = 24)
        {
            // Tables and rankings each keep their own counter, so their pages rotate
            // independently; ResetState sets both back to 0.
            return TakePage(items, ref tablesPageIndex, out pageInfo, pageSize);
        }

        private List<object> TakeRankingsPage(List<object> items, out string pageInfo, int pageSize = 15)
        {
            return TakePage(items, ref rankingsPageIndex, out pageInfo, pageSize);
        }

        /// <summary>
        /// Picks the row builder. Live files outside pairs mode use BuildLiveRows, pairs mode uses
        /// BuildPairRows, and everything else uses BuildRankedRows. Any exception, including ones
        /// thrown by BuildPairRows, gives an empty list.
        /// </summary>
        public List<object> BuildReportRows()
        {
            var rows = new List<object>();
            if (string.IsNullOrEmpty(CurrentFile))
                return rows;

            try
            {
                if (frmMain.HasFiles() && !IsPairsMode())
                    return BuildLiveRows();
                if (IsPairsMode())
                    return BuildPairRows();
                return BuildRankedRows();
            }
            catch (Exception) { }
            return rows;
        }

        /// <summary>
        /// Builds rows from the merged live result sets, keeping each group's own Rank. Pace and
        /// trend columns are left blank, and row shading alternates by position.
        /// </summary>
        public List<object> BuildLiveRows()
        {
            var rows = new List<object>();
            try
            {
                List<ResultSet> results = frmMain.LoadEntries();
                if (results.Count == 0)
                    return rows;

                int index = 1;
                foreach (ScoreGroup group in Importer.MergeParticipants(results))
                {
                    rows.Add(new
                    {
                        Rank = group.Rank.ToString(),
                        Name = StringTable.Text163() + group.DisplayName() + StringTable.Text165(),
                        Detail = string.IsNullOrEmpty(group.Label) ? StringTable.Text550() : group.Label,
                        Count = group.BoardsPlayed.ToString(),
                        Percent = StringTable.Text551() + group.Percentage().ToString(StringTable.Text552()),
                        TrendIcon = StringTable.Text34(),
                        TrendClass = StringTable.Text34(),
                        PaceScore = 0,
                        PaceLabel = StringTable.Text34(),
                        PaceNote = StringTable.Text34(),
                        IsAlternate = index % 2 == 0,
                        IsEmpty = false
                    });
                    index++;
                }
            }
            catch (Exception) { }
            return rows;
        }

        /// <summary>
        /// Loads the database through Importer with the current name map, sorts non-empty teams by
        /// percentage descending, and numbers them by position. Ties therefore get different ranks.
        /// Trend and pace values are attached to each row.
        /// </summary>
        public List<object> BuildRankedRows()
        {
            var rows = new List<object>();
            if (string.IsNullOrEmpty(CurrentFile))
                return rows;

            try
            {
                ResultSet result = Importer.LoadFile(CurrentFile, GetNameLookup());
                // Trends are recomputed only when the result's Notes text differs from the last
                // one seen. Otherwise rankTrends and previousRanks stay as they were.
                bool changed = result.Notes != lastNotes;
                List<TeamScore> teams = result.Entries.Values
                    .Where(t => !t.IsEmpty())
                    .OrderByDescending(t => t.Percentage())
                    .ToList();

                if (changed)
                {
                    var ranks = new Dictionary<int, int>();
                    int position = 1;
                    foreach (TeamScore team in teams)
                        ranks[team.Number] = position++;

                    foreach (TeamScore team in teams)
                    {
                        if (previousRanks.ContainsKey(team.Number))
                        {
                            int before = previousRanks[team.Number];
                            int now = ranks[team.Number];
                            // A smaller position number means the team moved up, giving one trend
                            // string; a larger number gives another. An unchanged position keeps
                            // the stored trend.
                            if (now < before)
                                rankTrends[team.Number] = StringTable.Text553();
                            else if (now > before)
                                rankTrends[team.Number] = StringTable.Text554();
                        }
                        else if (!rankTrends.ContainsKey(team.Number))
                        {
                            // A team with no previous position gets the new-entry trend once.
                            // After that, only position changes overwrite it.
                            rankTrends[team.Number] = StringTable.Text555();
                        }
                    }
                    previousRanks = ranks;
                    lastNotes = result.Notes;
                }

                int rank = 1;
                foreach (TeamScore team in teams)
                {
                    string trendIcon = StringTable.Text556();
                    string trendClass = StringTable.Text557();
                    if (rankTrends.ContainsKey(team.Number))
                    {
                        // A trend string that does not split into exactly two '|' parts falls back
                        // to the default icon and class.
                        string[] parts = rankTrends[team.Number].Split('|');
                        if (parts.Length == 2)
                        {
                            trendIcon = parts[0];
                            trendClass = parts[1];
                        }
                    }
                    string contact = string.IsNullOrEmpty(team.Contact) ? StringTable.Text550() : team.Contact;
                    // No boards played is shown as empty, with no percentage, trend or pace.
                    bool isEmpty = team.BoardsPlayed == 0;
                    var pace = GetPace(team.Number);
                    rows.Add(new
                    {
                        Rank = rank.ToString(),
                        Name = StringTable.Text163() + team.DisplayName() + StringTable.Text165(),
                        Detail = contact,
                        Count = team.BoardsPlayed.ToString(),
                        Percent = isEmpty ? StringTable.Text552() : StringTable.Text551() + team.Percentage().ToString(StringTable.Text552()),
                        TrendIcon = isEmpty ? StringTable.Text34() : trendIcon,
                        TrendClass = isEmpty ? StringTable.Text34() : trendClass,
                        PaceScore = isEmpty ? 0 : pace.Skor,
                        PaceLabel = isEmpty ? StringTable.Text34() : pace.Etiket,
                        PaceNote = isEmpty ? StringTable.Text34() : pace.Aciklama,
                        IsAlternate = rank % 2 == 0,
                        IsEmpty = isEmpty
                    });
                    rank++;
                }
            }
            catch (Exception) { }
            return rows;
        }

        /// <summary>
        /// Builds team rows for pairs mode straight from the database. Each table pairs two sides,
        /// per-board scores become ToImps values, the IMP margin becomes points out of 20, and the
        /// rows are sorted by points and then IMPs. Database errors are not caught here; they
        /// propagate to BuildReportRows.
        /// </summary>
        private List<object> BuildPairRows()
        {
            var pairRows = new List<(string Name, string Members, int Boards, int Imps, double Points)>();
            using (var connection = new OleDbConnection(StringTable.Text154() + OleDbProvider.DiagnosticProviderName + StringTable.Text155() + CurrentFile + StringTable.Text545()))
            {
                connection.Open();
                string tableSql = StringTable.Text558();
                // Each table row carries its board range and the two pair numbers seated at it.
                var tables = new List<(int Table, int FirstBoard, int LastBoard, int Pair1, int Pair2)>();
                using (var command = new OleDbCommand(tableSql, connection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        tables.Add((Convert.ToInt32(reader[StringTable.Text198()]),
                            Convert.ToInt32(reader[StringTable.Text210()]),
                            Convert.ToInt32(reader[StringTable.Text211()]),
                            Convert.ToInt32(reader[StringTable.Text261()]),
                            Convert.ToInt32(reader[StringTable.Text262()])));

                var lookup = GetNameLookup();
                var namesByPair = new Dictionary<int, List<string>>();
                var teamByPair = new Dictionary<int, string>();
                using (var command = new OleDbCommand(StringTable.Text559(), connection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        int pair = Convert.ToInt32(reader[StringTable.Text340()]);
                        string team = reader[StringTable.Text303()]?.ToString().Trim();
                        // The first usable team name seen for a pair is kept, and later ones are
                        // ignored. Names containing a given marker are not counted as usable.
                        if (!string.IsNullOrEmpty(team) && !team.Contains(StringTable.Text305()) && !teamByPair.ContainsKey(pair))
                            teamByPair[pair] = team;

                        string name = reader[StringTable.Text560()]?.ToString().Trim();
                        // An empty or marked player name falls back first to the name map by code,
                        // then to another column unless that column starts with a given prefix.
                        if (string.IsNullOrEmpty(name) || name.Contains(StringTable.Text305()))
                        {
                            string code = reader[StringTable.Text302()]?.ToString().Trim();
                            if (!string.IsNullOrEmpty(code) && lookup.ContainsKey(code))
                                name = lookup[code];
                            else if (reader[StringTable.Text561()] != DBNull.Value && !reader[StringTable.Text561()].ToString().StartsWith(StringTable.Text562()))
                                name = reader[StringTable.Text561()].ToString();
                        }
                        if (!string.IsNullOrEmpty(name) && !name.Contains(StringTable.Text305()))
                        {
                            // The name is cleaned by one regex removal, one literal removal, a
                            // trim and a second regex replacement before it is normalised.
                            // Identical cleaned names are stored only once per pair.
                            string formatted = NameFormatter.NormalizeFullName(Regex.Replace(Regex.Replace(name, StringTable.Text563(), StringTable.Text34()).Replace(StringTable.Text383(), StringTable.Text34()).Trim(), StringTable.Text564(), StringTable.Text35()));
                            if (!namesByPair.ContainsKey(pair))
                                namesByPair[pair] = new List<string>();
                            if (!namesByPair[pair].Contains(formatted))
                                namesByPair[pair].Add(formatted);
                        }
                    }

                (string Name, string Members) ResolvePair(int first, int second)
                {
                    // ResolvePair joins the player names of both pair numbers. Its title is the
                    // first pair's team name, else the second pair's, else the joined names, else
                    // a formatted fallback built from the first pair number.
                    var names = new List<string>();
                    if (namesByPair.ContainsKey(first))
                        names.AddRange(namesByPair[first]);
                    if (namesByPair.ContainsKey(second))
                        names.AddRange(namesByPair[second]);
                    string members = string.Join(StringTable.Text29(), names);
                    string title = teamByPair.ContainsKey(first) ? teamByPair[first]
                        : teamByPair.ContainsKey(second) ? teamByPair[second]
                        : !string.IsNullOrEmpty(members) ? members
                        : string.Format(StringTable.Text620(), first);
                    return (title, members);
                }

                foreach (var table in tables)
                {
                    // boardCount covers the whole range, such as 1 to 8 giving 8, and scales the
                    // points. played counts only boards where both sides have a score.
                    int boardCount = table.LastBoard - table.FirstBoard + 1;
                    int impsFirst = 0;
                    int impsSecond = 0;
                    int played = 0;
                    int seatFirst = 0;
                    int seatSecond = 0;
                    // A per-table query supplies another seating. Each side below combines one
                    // pair number from the table row with the opposite seat from this query.
                    using (var command = new OleDbCommand(string.Format(StringTable.Text567(), table.Table), connection))
                    using (var reader = command.ExecuteReader())
                        if (reader.Read())
                        {
                            seatFirst = Convert.ToInt32(reader[StringTable.Text261()]);
                            seatSecond = Convert.ToInt32(reader[StringTable.Text262()]);
                        }

                    var firstSide = ResolvePair(table.Pair1, seatSecond);
                    var secondSide = ResolvePair(table.Pair2, seatFirst);
                    for (int board = table.FirstBoard; board <= table.LastBoard; board++)
                    {
                        int? scoreFirst = GetBoardScore(connection, 1, table.Table, board);
                        int? scoreSecond = GetBoardScore(connection, 2, table.Table, board);
                        if (scoreFirst.HasValue && scoreSecond.HasValue)
                        {
                            played++;
                            int difference = scoreFirst.Value - scoreSecond.Value;
                            // ToImps returns a magnitude. The sign of the difference decides which
                            // side is credited, and an equal score adds to neither side.
                            int imps = ToImps(difference);
                            if (difference > 0)
                                impsFirst += imps;
                            else if (difference < 0)
                                impsSecond += imps;
                        }
                    }

                    // The winner gets ToVictoryPoints of the IMP margin and the loser gets the
                    // rest of 20. With equal IMPs both sides pass both tests and get the
                    // zero-margin value, which is 10.
                    int margin = Math.Abs(impsFirst - impsSecond);
                    double winnerPoints = ToVictoryPoints(margin, boardCount);
                    double loserPoints = 20 - winnerPoints;
                    double firstPoints = impsFirst >= impsSecond ? winnerPoints : loserPoints;
                    double secondPoints = impsSecond >= impsFirst ? winnerPoints : loserPoints;
                    pairRows.Add((firstSide.Name, firstSide.Members, played, impsFirst, firstPoints));
                    pairRows.Add((secondSide.Name, secondSide.Members, played, impsSecond, secondPoints));
                }
            }

            // Ties on points are broken by IMPs. Rank numbers are positions in this order, so
            // equal rows still get different ranks.
            var ordered = pairRows.OrderByDescending(x => x.Points).ThenByDescending(x => x.Imps).ToList();
            var rows = new List<object>();
            int rank = 1;
            foreach (var row in ordered)
            {
                // The member list is shown only when it differs from the title. A team whose title
                // is already the joined names shows a fixed placeholder instead.
                string members = !string.IsNullOrEmpty(row.Members) && row.Members != row.Name ? row.Members : StringTable.Text550();
                var culture = new CultureInfo(StringTable.Text572());
                rows.Add(new
                {
                    Rank = rank.ToString(),
                    Name = row.Name.ToUpper(culture),
                    Detail = members,
                    RowClass = row.Boards > 0 ? StringTable.Text575() : StringTable.Text574(),
                    Boards = row.Boards,
                    Imps = row.Imps,
                    Points = row.Points.ToString(StringTable.Text578()),
                    ImpsText = string.Format(StringTable.Text579(), row.Imps),
                    PointsText = row.Points.ToString(StringTable.Text578()) + StringTable.Text581(),
                    TrendIcon = StringTable.Text34(),
                    TrendClass = StringTable.Text34(),
                    IsAlternate = false,
                    IsEmpty = row.Boards == 0
                });
                rank++;
            }
            return rows;
        }

        /// <summary>
        /// Reads one side's entry for a table and board. A stored contract is scored through the
        /// main form's CalculateScore; otherwise a numeric column is parsed. It returns null when
        /// there is no row or neither value is usable, and that null excludes the board from the
        /// match.
        /// </summary>
        private int? GetBoardScore(OleDbConnection connection, int side, int table, int board)
        {
            using (var command = new OleDbCommand(StringTable.Text582(), connection))
            {
                // OLE DB parameters are positional, so the shared parameter name does not matter,
                // but the order side, table, board must match the placeholders in the SQL.
                command.Parameters.AddWithValue(StringTable.Text23(), side);
                command.Parameters.AddWithValue(StringTable.Text23(), table);
                command.Parameters.AddWithValue(StringTable.Text23(), board);
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        string contract = reader[StringTable.Text285()]?.ToString() ?? StringTable.Text34();
                        string result = reader[StringTable.Text286()]?.ToString() ?? StringTable.Text34();
                        string declarer = reader[StringTable.Text360()]?.ToString().Trim().ToUpper() ?? StringTable.Text34();
                        if (!string.IsNullOrEmpty(contract))
                            return frmMain.GetInstance().CalculateScore(contract, result, declarer, board);
                        if (int.TryParse(reader[StringTable.Text204()]?.ToString(), out int score))
                            return score;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the absolute score difference to the index of the first limit it falls below, or 24
        /// at 4000 and above. Examples: 15 gives 0, 20 gives 1, and 430 gives 10, because 430 is
        /// not below 430 but is below 500.
        /// </summary>
        private int ToImps(int difference)
        {
            int value = Math.Abs(difference);
            int[] limits = { 20, 50, 90, 130, 170, 220, 270, 320, 370, 430, 500, 600, 750, 900, 1100, 1300, 1500, 1750, 2000, 2250, 2500, 3000, 3500, 4000 };
            for (int i = 0; i < limits.Length; i++)
                if (value < limits[i])
                    return i;
            return 24;
        }

        /// <summary>
        /// Looks up points for an IMP margin in a 61-entry scale, running from 10 at margin 0 to 20
        /// at margin 60. Matches of other lengths first rescale the margin by the square root of
        /// 16/boards. Example: 8 boards and margin 10 gives round(14.14) = 14, which maps to 13.75.
        /// </summary>
        private double ToVictoryPoints(int margin, int boards)
        {
            double[] scale = { 10, 10.31, 10.61, 10.91, 11.2, 11.48, 11.76, 12.03, 12.29, 12.55, 12.8, 13.04, 13.28, 13.52, 13.75, 13.97, 14.18, 14.39, 14.6, 14.8, 15, 15.19, 15.38, 15.56, 15.74, 15.92, 16.09, 16.26, 16.42, 16.58, 16.73, 16.88, 17.03, 17.17, 17.31, 17.45, 17.59, 17.72, 17.85, 17.97, 18.09, 18.21, 18.33, 18.44, 18.55, 18.66, 18.77, 18.87, 18.97, 19.07, 19.16, 19.25, 19.34, 19.43, 19.52, 19.61, 19.69, 19.77, 19.85, 19.93, 20 };
            if (boards != 16 && boards > 0)
                margin = (int)Math.Round(margin * Math.Sqrt(16.0 / boards));
            // This check also keeps the index inside the scale after rescaling. A short match can
            // push a modest margin to 60 or above, which returns 20.
            if (margin >= 60)
                return 20;
            return scale[margin];
        }

        /// <summary>
        /// BuildReportRows runs once on its own, and its result is discarded. The tick that follows
        /// rebuilds and posts only when the five-second cache has expired. The method always
        /// returns true.
        /// </summary>
        public bool RefreshAll()
        {
            BuildReportRows();
            RefreshTimer_Tick(null, null);
            return true;
        }

        /// <summary>
        /// Opens a fresh connection for every call and returns the first column of the first row as
        /// an int. Any failure, including a DBNull result that Convert cannot turn into an int,
        /// yields 0. A null scalar also converts to 0.
        /// </summary>
        private int QueryInt(string sql)
        {
            try
            {
                using (var connection = new OleDbConnection(StringTable.Text154() + OleDbProvider.DiagnosticProviderName + StringTable.Text155() + CurrentFile + StringTable.Text545()))
                {
                    connection.Open();
                    using (var command = new OleDbCommand(sql, connection))
                        return Convert.ToInt32(command.ExecuteScalar());
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Shortens a name to the first word's initial, a separator, and the upper-cased last word,
        /// dropping any middle words. A single word is just upper-cased. Blank input, or input
        /// equal to a given marker, returns that marker, which callers then filter out.
        /// </summary>
        private string ShortName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == StringTable.Text23())
                return StringTable.Text23();

            var culture = new CultureInfo(StringTable.Text572());
            string[] parts = name.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
                return NameFormatter.ToUpperCase(parts[0]);
            return parts[0].Substring(0, 1).ToUpper(culture) + StringTable.Text583() + NameFormatter.ToUpperCase(parts[parts.Length - 1]);
        }

        private string ItemName(ReferenceItem item)
        {
            return ShortName(item.Label);
        }

        /// <summary>
        /// Resets the static round and clock state even when no form exists. For a live form it
        /// also clears trends, pace, page counters and name caches, and nulls cachedView with a
        /// minimum refresh time so the next tick rebuilds everything.
        /// </summary>
        public static void ResetState()
        {
            displayedRound = 1;
            isFinalRound = false;
            frmMain.SessionStart = null;
            frmMain.IsStopped = false;
            frmMain.IsOvertime = false;
            DashboardForm form = Current;
            if (form == null || form.IsDisposed)
                return;

            form.previousRanks.Clear();
            form.rankTrends.Clear();
            form.paceRatios.Clear();
            form.paceScores.Clear();
            form.lastNotes = StringTable.Text34();
            form.cachedView = null;
            form.lastDataRefresh = DateTime.MinValue;
            form.rankingsPageIndex = 0;
            form.tablesPageIndex = 0;
            form.nameLookupCache = null;
            form.csvNames = null;
        }

        /// <summary>
        /// The new modifier hides Control.Refresh only when the call is made through a
        /// DashboardForm reference. Calls through a Control or Form reference still run the base
        /// repaint.
        /// </summary>
        public new void Refresh()
        {
            RefreshTimer_Tick(null, null);
        }

        private static string PlayingStepText(int round, int roundCount)
        {
            return StringTable.Text524() + round.ToString() + (roundCount > 0 ? StringTable.Text512() + roundCount.ToString() : StringTable.Text34()) + StringTable.Text585();
        }

        /// <summary>
        /// Names round + 1, the round that follows the break. The "of roundCount" part is added
        /// only when roundCount is positive.
        /// </summary>
        private static string BreakStepText(int round, int roundCount)
        {
            return StringTable.Text586() + (round + 1).ToString() + (roundCount > 0 ? StringTable.Text512() + roundCount.ToString() : StringTable.Text34());
        }

        /// <summary>
        /// Judges a round complete when every non-bye table is marked done. Byes are left out of
        /// the count. An empty list, or one made only of byes, counts as not complete.
        /// </summary>
        private bool AllTablesComplete(List<object> rows)
        {
            if (rows.Count == 0) return false;
            // && binds tighter than ||, so a row counts as completed when it is a non-bye
            // Tamamlandi row or when Secili is set. Example: 5 rows with one bye and 3 complete
            // gives 3 < 4, so the round is not complete.
            int completed = rows.OfType<dynamic>().Count(m => !m.Kayipsiz && m.Tamamlandi || m.Secili);
            int playing = rows.OfType<dynamic>().Count(m => !m.Kayipsiz);
            return playing > 0 && completed >= playing;
        }

        /// <summary>
        /// Times every table of every round from its first to its last entry stamp, compares each
        /// table's finish to the round average, and credits the resulting ratio to both pairs at
        /// that table. Any error is swallowed and leaves paceRatios partly filled, and RankPace
        /// then runs only if no error occurred.
        /// </summary>
        private void CalculatePace()
        {
            try
            {
                paceRatios.Clear();
                if (string.IsNullOrEmpty(CurrentFile)) return;

                var minCounts = new Dictionary<int, int>();
                // Each stamp holds round, formatted section-table key, both pair numbers, and a
                // timestamp. Rows with a null date or time are skipped.
                var stamps = new List<(int Tur, string Grup, int Kg, int Db, DateTime Damga)>();

                using (var connection = new OleDbConnection(StringTable.Text154() + OleDbProvider.DiagnosticProviderName + StringTable.Text155() + CurrentFile + StringTable.Text545()))
                {
                    connection.Open();
                    using (var command = new OleDbCommand(StringTable.Text587(), connection))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            minCounts[Convert.ToInt32(reader[StringTable.Text159()])] = Convert.ToInt32(reader[StringTable.Text588()]);

                    using (var command = new OleDbCommand(StringTable.Text589(), connection))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            if (reader[StringTable.Text590()] == DBNull.Value || reader[StringTable.Text591()] == DBNull.Value) continue;
                            // The date column supplies only the calendar day and the time column
                            // supplies only the time of day; the two are added together.
                            DateTime date = Convert.ToDateTime(reader[StringTable.Text590()]).Date;
                            DateTime time = Convert.ToDateTime(reader[StringTable.Text591()]);
                            stamps.Add((Convert.ToInt32(reader[StringTable.Text159()]),
                                string.Format(StringTable.Text549(), reader[StringTable.Text197()], reader[StringTable.Text198()]),
                                Convert.ToInt32(reader[StringTable.Text160()]),
                                Convert.ToInt32(reader[StringTable.Text161()]),
                                date.Add(time.TimeOfDay)));
                        }
                }

                foreach (var round in stamps.GroupBy(k => k.Tur))
                {
                    int minCount = minCounts.ContainsKey(round.Key) ? minCounts[round.Key] : 0;
                    var groups = round.GroupBy(k => k.Grup)
                        .Select(m => new
                        {
                            Ilk = m.Min(k => k.Damga),
                            Son = m.Max(k => k.Damga),
                            BordSayisi = m.Count(),
                            Kg = m.First().Kg,
                            Db = m.First().Db
                        }).ToList();

                    // All tables in a round are measured from the round's earliest stamp, so a
                    // table that starts late is judged by its finish relative to the room.
                    var start = groups.Min(k => k.Ilk);
                    // A positive minimum count for the round drops tables with fewer stamps than
                    // that minimum. Rounds without a minimum, or with one of 0 or below, count
                    // every table.
                    var counted = groups.Where(m => minCount <= 0 || m.BordSayisi >= minCount).ToList();
                    if (counted.Count >= 2)
                    {
                        // Tables whose last stamp equals the round start are dropped. At least two
                        // remaining samples are needed so that a ratio compares something.
                        var samples = counted
                            .Select(m => new { m.Kg, m.Db, Saniye = (m.Son - start).TotalSeconds })
                            .Where(k => k.Saniye > 0).ToList();
                        if (samples.Count >= 2)
                        {
                            double average = samples.Average(k => k.Saniye);
                            if (average > 0)
                                foreach (var sample in samples)
                                {
                                    // Example: two tables finishing 600 s and 900 s after the
                                    // start average 750 s, giving ratios 0.8 and 1.2. Lower ratios
                                    // mean a faster table.
                                    double ratio = sample.Saniye / average;
                                    if (!paceRatios.ContainsKey(sample.Kg)) paceRatios[sample.Kg] = new List<double>();
                                    if (!paceRatios.ContainsKey(sample.Db)) paceRatios[sample.Db] = new List<double>();
                                    paceRatios[sample.Kg].Add(ratio);
                                    paceRatios[sample.Db].Add(ratio);
                                }
                        }
                    }
                }
                RankPace();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Averages each pair's ratios, sorts them fastest first, and scores positions from 10
        /// downward in steps of 10 divided by the number of pairs. A lone pair gets 6. Labels break
        /// at scores of 8 and 5, and the note reports the percentage above or below average, with a
        /// neutral note within 2 percent.
        /// </summary>
        private void RankPace()
        {
            paceScores.Clear();
            if (paceRatios.Count == 0) return;

            var ordered = paceRatios
                .Select(k => new { Cift = k.Key, Oran = k.Value.Average() })
                .OrderBy(k => k.Oran).ToList();

            int count = ordered.Count;
            for (int i = 0; i < count; i++)
            {
                // Example with 4 pairs: positions 0 to 3 give ceil(10), ceil(7.5), ceil(5) and
                // ceil(2.5), which are 10, 8, 5 and 3.
                int score = count == 1 ? 6 : (int)Math.Ceiling((count - i) * 10.0 / count);
                if (score < 1) score = 1;
                if (score > 10) score = 10;
                string label = score >= 8 ? StringTable.Text594() : score >= 5 ? StringTable.Text593() : StringTable.Text592();
                // An average ratio of 0.9 gives -10 percent and uses the faster-than-average
                // format; 1.25 gives 25 and uses the slower one.
                double percent = (ordered[i].Oran - 1) * 100;
                string note = Math.Abs(percent) < 2 ? StringTable.Text597() :
                             percent < 0 ? string.Format(StringTable.Text596(), Math.Abs(percent)) :
                             string.Format(StringTable.Text595(), percent);
                paceScores[ordered[i].Cift] = (score, label, string.Format(StringTable.Text598(), score, note));
            }
        }

        private (int Skor, string Etiket, string Aciklama) GetPace(int pair)
        {
            // Pairs without a pace score get 0 and fixed texts. Ranked rows for teams with no
            // boards played blank these fields anyway.
            return paceScores.TryGetValue(pair, out var pace) ? pace : (0, StringTable.Text599(), StringTable.Text600());
        }

        /// <summary>
        /// Collects every edited entry reported by a fixed query into a summary string and decides
        /// whether the edit flag shows. Read errors are swallowed, leaving the list as far as it
        /// got.
        /// </summary>
        private void CheckManualEdits()
        {
            var edits = new List<string>();
            bool hasNew = false;
            try
            {
                using (var connection = new OleDbConnection(StringTable.Text154() + OleDbProvider.DiagnosticProviderName + StringTable.Text155() + CurrentFile + StringTable.Text545()))
                {
                    connection.Open();
                    using (var command = new OleDbCommand(StringTable.Text601(), connection))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            string section = reader[StringTable.Text197()].ToString();
                            int table = Convert.ToInt32(reader[StringTable.Text198()]);
                            int board = Convert.ToInt32(reader[StringTable.Text213()]);
                            string key = string.Format(StringTable.Text602(), section, table, board);
                            edits.Add(string.Format(StringTable.Text603(), table, board));
                            // HashSet.Add returns false for keys already seen, so hasNew is true
                            // only when at least one edit appears for the first time in this
                            // process.
                            if (seenEdits.Add(key)) hasNew = true;
                        }
                }
            }
            catch { }
            if (hasNew) hasStaleData = false;
            // Edits that existed before hasStaleData was set stay hidden until a new edit arrives.
            // The summary is still built from all edits either way.
            hasManualEdits = edits.Count > 0 && !hasStaleData;
            manualEditSummary = edits.Count == 0 ? StringTable.Text34() : StringTable.Text604() + string.Join(StringTable.Text605(), edits) + StringTable.Text606();
        }

        public bool IsRoundComplete()
        {
            return AllTablesComplete(BuildStandings());
        }

        /// <summary>
        /// Builds one row per table of the given round, defaulting to displayedRound. Each row
        /// carries section label, pair numbers, short names, per-board entry flags, and recorded
        /// and missing counts. Byes count as fully entered. Any exception returns whatever rows
        /// were built so far.
        /// </summary>
        public List<object> BuildStandings(int? round = null)
        {
            var rows = new List<object>();
            if (string.IsNullOrEmpty(CurrentFile)) return rows;

            try
            {
                int targetRound = round ?? displayedRound;
                using (var connection = new OleDbConnection(StringTable.Text154() + OleDbProvider.DiagnosticProviderName + StringTable.Text155() + CurrentFile + StringTable.Text545()))
                {
                    connection.Open();
                    var pairNames = new Dictionary<int, string>();
                    var lookup = this.GetNameLookup();
                    var pairsMode = this.IsPairsMode();
                    using (var command = new OleDbCommand(StringTable.Text559(), connection))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            int pair = Convert.ToInt32(reader[StringTable.Text340()]);
                            // Pairs mode takes the player name column and other modes take the
                            // team name column. Blank or marked values fall back to the name map
                            // and then to another column.
                            string name = pairsMode
                                ? (reader[StringTable.Text560()]?.ToString() ?? StringTable.Text34())
                                : (reader[StringTable.Text303()]?.ToString() ?? StringTable.Text34());
                            if (string.IsNullOrEmpty(name) || name == StringTable.Text306())
                            {
                                string code = reader[StringTable.Text302()]?.ToString().Trim();
                                if (!string.IsNullOrEmpty(code) && lookup.ContainsKey(code))
                                    name = lookup[code];
                                else if (reader[StringTable.Text561()] != DBNull.Value && !reader[StringTable.Text561()].ToString().StartsWith(StringTable.Text562()))
                                    name = reader[StringTable.Text561()].ToString();
                            }
                            string shortName = this.ShortName(name);
                            if (!string.IsNullOrWhiteSpace(shortName) && shortName != StringTable.Text23())
                            {
                                // Several players with the same pair number are joined with a
                                // separator in read order.
                                if (pairNames.ContainsKey(pair)) pairNames[pair] += StringTable.Text299() + shortName;
                                else pairNames[pair] = shortName;
                            }
                        }

                    if (!pairsMode)
                    {
                        // Outside pairs mode, a cached index replaces a pair's name with its item
                        // labels when at least two usable short names come out of it.
                        var index = PageCache.LoadIndex(CurrentFile);
                        if (index != null)
                            foreach (var entry in index)
                            {
                                var names = entry.Value.Select(this.ItemName).Where(name => !string.IsNullOrWhiteSpace(name) && name != StringTable.Text23()).ToList();
                                if (names.Count >= 2)
                                    pairNames[entry.Key] = string.Join(StringTable.Text299(), names);
                            }
                    }

                    var letterMode = pairsMode;
                    var presentPairs = new HashSet<int>();
                    using (var command = new OleDbCommand(StringTable.Text607(), connection))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            presentPairs.Add(Convert.ToInt32(reader[0]));

                    // Pairs returned by the second query but not by the first are treated as
                    // missing. Their tables become byes and show a fixed label.
                    var missingPairs = new HashSet<int>();
                    using (var command = new OleDbCommand(StringTable.Text608(), connection))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            int pair = Convert.ToInt32(reader[0]);
                            if (!presentPairs.Contains(pair)) missingPairs.Add(pair);
                        }

                    var entered = new HashSet<string>();
                    var flagged = new HashSet<string>();
                    using (var command = new OleDbCommand(StringTable.Text609(), connection))
                    {
                        // The round is passed as a positional parameter here, while the table
                        // query below formats it straight into the SQL text.
                        command.Parameters.AddWithValue(StringTable.Text23(), targetRound);
                        using (var reader = command.ExecuteReader())
                            while (reader.Read())
                            {
                                string section = reader[StringTable.Text197()].ToString();
                                int table = Convert.ToInt32(reader[StringTable.Text198()]);
                                int board = Convert.ToInt32(reader[StringTable.Text213()]);
                                entered.Add(string.Format(StringTable.Text602(), section, table, board));
                                string mark = reader[StringTable.Text204()]?.ToString() ?? StringTable.Text34();
                                // An entry whose mark column starts with a given prefix is
                                // flagged; the flag is shown per board as Bord.
                                if (mark.StartsWith(StringTable.Text313()))
                                    flagged.Add(string.Format(StringTable.Text602(), section, table, board));
                            }
                    }

                    using (var command = new OleDbCommand(string.Format(StringTable.Text610(), targetRound), connection))
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            string section = reader[StringTable.Text197()].ToString();
                            int table = Convert.ToInt32(reader[StringTable.Text198()]);
                            int pair1 = Convert.ToInt32(reader[StringTable.Text261()]);
                            int pair2 = Convert.ToInt32(reader[StringTable.Text262()]);
                            int firstBoard = Convert.ToInt32(reader[StringTable.Text210()]);
                            int lastBoard = Convert.ToInt32(reader[StringTable.Text211()]);
                            // A table is a bye when either pair number is 0 or either pair is
                            // missing. Every board then counts as entered, and the table is
                            // complete.
                            bool isBye = pair1 == 0 || pair2 == 0 || missingPairs.Contains(pair1) || missingPairs.Contains(pair2);
                            string name1 = pairNames.ContainsKey(pair1) ? pairNames[pair1] : (missingPairs.Contains(pair1) ? StringTable.Text611() : StringTable.Text550());
                            string name2 = pairNames.ContainsKey(pair2) ? pairNames[pair2] : (missingPairs.Contains(pair2) ? StringTable.Text611() : StringTable.Text550());
                            var boards = new List<object>();
                            bool complete = true;
                            int recorded = 0;

                            for (int board = firstBoard; board <= lastBoard; board++)
                            {
                                if (isBye)
                                {
                                    boards.Add(new { Durum = true, Puan = board.ToString(), Bord = false });
                                    recorded++;
                                    continue;
                                }
                                bool isEntered = entered.Contains(string.Format(StringTable.Text602(), section, table, board));
                                bool isFlagged = flagged.Contains(string.Format(StringTable.Text602(), section, table, board));
                                boards.Add(new { Durum = isEntered, Puan = board.ToString(), Bord = isFlagged });
                                // Example: boards 1 to 3 with only board 2 entered gives Kayitli
                                // 1, Eksik 2 and Tamamlandi false.
                                if (isEntered) recorded++; else complete = false;
                            }

                            if (isBye) complete = true;
                            int boardCount = lastBoard - firstBoard + 1;
                            // AllTablesComplete reads Secili, Tamamlandi and Kayipsiz from these
                            // rows through dynamic, so renaming them breaks completion checks.
                            // Secili is always false here.
                            rows.Add(new
                            {
                                Secili = false,
                                Grup = string.Format(StringTable.Text549(),
                                    this.SectionLetter(section, letterMode), table),
                                Tamamlandi = complete,
                                Kayipsiz = isBye,
                                Pist1Kg = pair1,
                                Pist2Kg = pair2,
                                Eslesme = name1,
                                Eslesme2 = name2,
                                Puanlar = boards,
                                Virgulsuz = boardCount,
                                Kayitli = recorded,
                                Eksik = boardCount - recorded,
                                SayfaTuru = this.SectionTitle(this.SectionLetter(section, letterMode), letterMode)
                            });
                        }
                }
            }
            catch { }
            return rows;
        }

        /// <summary>
        /// Pairs mode is on only when the fixed query returns 4. A failed query returns 0, which
        /// counts as off.
        /// </summary>
        private bool IsPairsMode()
        {
            return QueryInt(StringTable.Text338()) == 4;
        }

        /// <summary>
        /// Numeric sections map differently by mode. In pairs mode, 2 gives one letter and any
        /// other number gives another. Otherwise 1 to 26 become A to Z, so 3 gives "C". Anything
        /// else is trimmed and upper-cased, so 27 stays "27".
        /// </summary>
        private string SectionLetter(string section, bool pairsMode)
        {
            if (int.TryParse(section, out int number))
            {
                if (pairsMode)
                {
                    return number == 2 ? StringTable.Text411() : StringTable.Text116();
                }
                if (number >= 1 && number <= 26)
                    return ((char)(65 + number - 1)).ToString();
            }
            return section.Trim().ToUpper();
        }

        /// <summary>
        /// In pairs mode the title is picked by comparing the letter with one fixed letter;
        /// otherwise a fixed prefix is put before the letter.
        /// </summary>
        private string SectionTitle(string letter, bool pairsMode)
        {
            return pairsMode ? letter == StringTable.Text411() ? StringTable.Text613() : StringTable.Text612() : StringTable.Text614() + letter;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // The timer is disposed explicitly because it is not in components. The WebView, as a
            // child in Controls, is disposed by the base Form.
            if (disposing) refreshTimer?.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private IContainer components;

        /// <summary>
        /// Sets basic form size and name and wires DashboardForm_Load to Load, which is the only
        /// place the refresh timer gets created and started.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Name = StringTable.Text615();
            this.Text = StringTable.Text616();
            this.Load += new EventHandler(this.DashboardForm_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
