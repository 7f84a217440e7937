/*
 * Dialog that gathers settings for a new scoring database: name, table count, boards per round,
 * movement or sheet size, and options. It creates a .bws file in the data folder taken from the
 * main form's settings. The "Open Edit Match" checkbox switches between two modes. Template mode
 * fills the lists from SheetTemplate and builds the file with SheetTemplate.CreateDatabase. The
 * other mode fills them from Scoring and FixtureCatalog and uses Scoring.CreateDatabase. Each
 * change runs the same order of steps: refill movements, suggest boards, refresh the suggested
 * name, then redraw the summary. Flags keep code-driven selections from being taken as user input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    public class NewSessionForm : Form
    {
        // ---------------- Renk Paleti ----------------
        private static readonly System.Drawing.Color clrBgDark  = System.Drawing.Color.FromArgb(15, 23, 42);   // #0F172A
        private static readonly System.Drawing.Color clrCard    = System.Drawing.Color.FromArgb(30, 41, 59);  // #1E293B
        private static readonly System.Drawing.Color clrText     = System.Drawing.Color.FromArgb(226, 232, 240); // #E2E8F0
        private static readonly System.Drawing.Color clrAccent   = System.Drawing.Color.FromArgb(56, 189, 248); // #38BDF8 sky cyan
        private static readonly System.Drawing.Color clrError    = System.Drawing.Color.FromArgb(248, 113, 113); // #F87171
        // ---------------------------------------------

        private const string BridgemateProPath = "C:\\Program Files (x86)\\Bridgemate Pro\\BMPro.exe";

        private readonly TextBox txtFileName = new TextBox();
        /// <summary>
        /// Last name produced by UpdateSuggestedFileName. While the text box still equals it,
        /// changes to the other fields may replace the name. Once the user edits the name, the
        /// typed text is kept.
        /// </summary>
        private string suggestedFileName = "";
        private readonly ComboBox cboTableCount = new ComboBox();
        private readonly ComboBox cboBoardsPerRound = new ComboBox();
        private readonly ComboBox cboMovement = new ComboBox();
        /// <summary>
        /// Starts true, so selections made while the constructor builds controls fire no cascade
        /// before every control exists. It is set true again while lists are refilled in code, and
        /// the SelectedIndexChanged handlers return early while it is set.
        /// </summary>
        private bool _uiLoading = true;
        /// <summary>
        /// Set when the user picks a board count. It stops UpdateSuggestedBoardsPerRound from
        /// overwriting that choice until a table-count or mode change resets it. A movement change
        /// does not reset it.
        /// </summary>
        private bool _boardsChangedByUser;
        /// <summary>
        /// True only while UpdateSuggestedBoardsPerRound sets the board count, so its own selection
        /// is not recorded as the user's choice.
        /// </summary>
        private bool _settingBoards;
        /// <summary>
        /// Kept as fields so ApplyModeSelection can relabel them when the mode changes.
        /// </summary>
        private Label lblLegend;
        private Label lblComparisonType;
        private readonly CheckBox chkOpenEditor = new CheckBox();
        private readonly CheckBox chkOddPairs = new CheckBox();
        private readonly CheckBox chkOpenInBridgemate = new CheckBox();
        private readonly Label lblInfo = new Label();
        private readonly Label lblSummary = new Label();

        public bool Saved { get; private set; }

        /// <summary>
        /// When this checkbox is checked, the table-count list holds sheet sizes and the movement
        /// list holds round counts.
        /// </summary>
        private bool TemplateMode => chkOpenEditor.Checked;

        public NewSessionForm()
        {
            // Font tutarlılığı
            this.Font = new System.Drawing.Font("Segoe UI", 9F);

            Text = "BM Data Organizer";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(420, 500);
            this.BackColor = clrBgDark;
            this.ForeColor = clrText;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };

            // ---------- Dosya adı ----------
            var lblFile = new Label { Text = "Enter a file name to proceed. No .txt or .otm extension please:", Left = 0, Top = 0, Width = 380, Height = 40, ForeColor = System.Drawing.Color.FromArgb(148, 163, 184) };

            var lblName = new Label { Text = "Title (preview):", Left = 0, Top = 50, Width = 380 };
            txtFileName.Left = 0; txtFileName.Top = 72; txtFileName.Width = 380;
            txtFileName.BackColor = clrCard; txtFileName.ForeColor = clrText; txtFileName.BorderStyle = BorderStyle.FixedSingle;
            // Spaces are blocked as they are typed. Spaces that arrive another way, such as by
            // pasting, are replaced in txtFileName_TextChanged.
            txtFileName.KeyPress += (s, e) => { if (e.KeyChar == ' ') e.Handled = true; };
            txtFileName.TextChanged += txtFileName_TextChanged;

            // ---------- Oyun line'ı ----------
            var lblLine = new Label { Text = "Rounds", Left = 0, Top = 108, Width = 180 };
            lblLegend = lblLine;
            cboTableCount.Left = 0; cboTableCount.Top = 130; cboTableCount.Width = 180;
            cboTableCount.DropDownStyle = ComboBoxStyle.DropDownList;
            cboTableCount.BackColor = clrCard; cboTableCount.ForeColor = clrText;
            foreach (int tables in Scoring.TableCounts) cboTableCount.Items.Add(tables);
            // Index 0 is chosen before the handler is attached and while _uiLoading is still true,
            // so no update runs here.
            cboTableCount.SelectedIndex = 0;
            cboTableCount.SelectedIndexChanged += cboTableCount_SelectedIndexChanged;

            // ---------- Boards ----------
            var lblPts = new Label { Text = "Board Count", Left = 200, Top = 108, Width = 180 };
            cboBoardsPerRound.Left = 200; cboBoardsPerRound.Top = 130; cboBoardsPerRound.Width = 180;
            cboBoardsPerRound.DropDownStyle = ComboBoxStyle.DropDownList;
            cboBoardsPerRound.BackColor = clrCard; cboBoardsPerRound.ForeColor = clrText;
            foreach (int boards in new int[] { 1, 2, 3, 4, 5, 6, 7, 8 }) cboBoardsPerRound.Items.Add(boards);
            // Default of 4 boards. The match works because the items are boxed ints compared by
            // value. The suggestion made at the end of construction may replace it.
            cboBoardsPerRound.SelectedItem = 4;
            cboBoardsPerRound.SelectedIndexChanged += cboBoardsPerRound_SelectedIndexChanged;

            // ---------- Movement ----------
            var lblLeg = new Label { Text = "Comparison Type", Left = 0, Top = 166, Width = 380 };
            lblComparisonType = lblLeg;
            cboMovement.Left = 0; cboMovement.Top = 188; cboMovement.Width = 380;
            cboMovement.DropDownStyle = ComboBoxStyle.DropDownList;
            cboMovement.BackColor = clrCard; cboMovement.ForeColor = clrText;
            // The list stays empty until PopulateMovementsForTableCount fills it at the end of
            // construction.
            cboMovement.SelectedIndexChanged += cboMovement_SelectedIndexChanged;

            // ---------- Bilgi ve opsiyonlar ----------
            lblSummary.Left = 0;
            lblSummary.Top = 228;
            lblSummary.Width = 380;
            lblSummary.Height = 64;
            lblSummary.ForeColor = clrAccent;

            chkOpenEditor.Left = 0; chkOpenEditor.Top = 296; chkOpenEditor.Width = 380; chkOpenEditor.Height = 24;
            chkOpenEditor.Text = "Open Edit Match after success";
            chkOpenEditor.ForeColor = clrText;
            chkOpenEditor.CheckedChanged += chkOpenEditor_CheckedChanged;

            chkOddPairs.Left = 0; chkOddPairs.Top = 320; chkOddPairs.Width = 380; chkOddPairs.Height = 24;
            chkOddPairs.Text = "Match Points";
            chkOddPairs.ForeColor = clrText;
            chkOddPairs.CheckedChanged += chkOddPairs_CheckedChanged;

            chkOpenInBridgemate.Left = 0; chkOpenInBridgemate.Top = 344; chkOpenInBridgemate.Width = 380; chkOpenInBridgemate.Height = 24;
            chkOpenInBridgemate.Text = "Raw bridge scores before IMP conversion";
            chkOpenInBridgemate.ForeColor = clrText;

            lblInfo.Left = 0; lblInfo.Top = 368; lblInfo.Width = 380; lblInfo.Height = 38; lblInfo.ForeColor = clrError;

            // ---------- Butonlar ----------
            var btnCreate = new Button { Text = "Victory Points", Left = 0, Top = 408, Width = 180, Height = 36 };
            btnCreate.FlatStyle = FlatStyle.Flat;
            btnCreate.BackColor = clrAccent; btnCreate.ForeColor = System.Drawing.Color.FromArgb(6, 40, 58); btnCreate.UseVisualStyleBackColor = false; btnCreate.Font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold);
            btnCreate.Click += btnCreate_Click;

            var btnCancel = new Button { Text = "Cancel", Left = 200, Top = 408, Width = 180, Height = 36 };
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.BackColor = System.Drawing.Color.FromArgb(51, 65, 85); btnCancel.ForeColor = clrText; btnCancel.UseVisualStyleBackColor = false;
            // A button with a DialogResult closes the modal dialog with Cancel without needing a
            // Click handler.
            btnCancel.DialogResult = DialogResult.Cancel;

            root.Controls.Add(lblFile); root.Controls.Add(lblName); root.Controls.Add(txtFileName);
            root.Controls.Add(lblLine); root.Controls.Add(cboTableCount); root.Controls.Add(lblPts);
            root.Controls.Add(cboBoardsPerRound); root.Controls.Add(lblLeg); root.Controls.Add(cboMovement);
            root.Controls.Add(lblSummary);
            root.Controls.Add(chkOpenEditor); root.Controls.Add(chkOddPairs);
            root.Controls.Add(chkOpenInBridgemate);
            root.Controls.Add(lblInfo);
            root.Controls.Add(btnCreate); root.Controls.Add(btnCancel);

            var toRuleLink = new LinkLabel
            {
                Text = "← Back to role and scoring",
                Left = 0,
                Top = 456,
                Width = 380,
                Height = 22,
                LinkColor = clrAccent,
                ActiveLinkColor = System.Drawing.Color.White,
                VisitedLinkColor = clrAccent,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            toRuleLink.LinkClicked += new LinkLabelLinkClickedEventHandler(toRuleLink_LinkClicked);
            root.Controls.Add(toRuleLink);

            Controls.Add(root);

            // Cleared before the first updates, which run in a dependent order. Movements come
            // first because boards and the name read the selected fixture. The summary comes last
            // because it reads all of them.
            _uiLoading = false;
            PopulateMovementsForTableCount();
            UpdateSuggestedBoardsPerRound();
            UpdateSuggestedFileName();
            UpdateSummaryLabel();
        }

        /// <summary>
        /// Refills cboMovement for the current table count with _uiLoading forced true, so
        /// selections made while filling start no cascade. The flag is then restored to its earlier
        /// value. Template mode lists round counts from SheetTemplate.GetSizeRange and preselects
        /// NormalizeGridSize. Two tables get one fixed text entry with the list disabled. Otherwise
        /// the list holds the FixtureCatalog fixtures, the default is selected, and the list is
        /// enabled only when more than one fixture exists.
        /// </summary>
        private void PopulateMovementsForTableCount()
        {
            // Items are boxed ints in both modes, so this cast holds while an item is selected.
            int tableCount = (int)cboTableCount.SelectedItem;
            bool prev = _uiLoading;
            _uiLoading = true;
            cboMovement.Items.Clear();
            if (TemplateMode)
            {
                foreach (int v in SheetTemplate.GetSizeRange(tableCount))
                    cboMovement.Items.Add(v);
                cboMovement.SelectedItem = SheetTemplate.NormalizeGridSize(tableCount);
                cboMovement.Enabled = true;
            }
            else if (tableCount == 2)
            {
                cboMovement.Items.Add("Two tables: fixed movement");
                cboMovement.SelectedIndex = 0;
                cboMovement.Enabled = false;
            }
            else
            {
                List<FixtureCatalog.FixtureEntry> fixtures = FixtureCatalog.GetFixturesForTeams(tableCount);
                foreach (var fixture in fixtures)
                    cboMovement.Items.Add(fixture);
                FixtureCatalog.FixtureEntry defaultFixture = FixtureCatalog.GetDefaultFixture(tableCount);
                if (defaultFixture != null)
                    cboMovement.SelectedItem = defaultFixture;
                // Falls back to the first fixture when there is no default or it did not match an
                // item in the list.
                if (cboMovement.SelectedIndex < 0 && cboMovement.Items.Count > 0)
                    cboMovement.SelectedIndex = 0;
                cboMovement.Enabled = fixtures.Count > 1;
            }
            _uiLoading = prev;
        }

        /// <summary>
        /// Movement items are ints only in template mode. For a fixture or the two-table text, the
        /// grid size is derived from the table count through NormalizeGridSize.
        /// </summary>
        private int SelectedGridSize()
        {
            if (!(cboMovement.SelectedItem is int))
                return SheetTemplate.NormalizeGridSize((int)cboTableCount.SelectedItem);
            return (int)cboMovement.SelectedItem;
        }

        /// <summary>
        /// Runs when the mode checkbox changes. It swaps the table-count list and both captions
        /// between sheet sizes and table counts. Template mode unchecks and disables the two option
        /// checkboxes, and normal mode enables them again. _uiLoading covers only the refill and
        /// the index-0 selection. It is restored before the usual cascade runs, and the boards flag
        /// is reset so the suggestion fits the new mode.
        /// </summary>
        private void ApplyModeSelection()
        {
            bool prev = _uiLoading;
            _uiLoading = true;
            cboTableCount.Items.Clear();
            if (TemplateMode)
            {
                lblLegend.Text = "Sheet size";
                lblComparisonType.Text = "Rounds played";
                foreach (int size in SheetTemplate.ValidGridSizes)
                    cboTableCount.Items.Add(size);
                chkOddPairs.Checked = false;
                chkOddPairs.Enabled = false;
                chkOpenInBridgemate.Checked = false;
                chkOpenInBridgemate.Enabled = false;
            }
            else
            {
                lblLegend.Text = "Rounds";
                lblComparisonType.Text = "Comparison Type";
                foreach (int tables in Scoring.TableCounts)
                    cboTableCount.Items.Add(tables);
                chkOddPairs.Enabled = true;
                chkOpenInBridgemate.Enabled = true;
            }
            cboTableCount.SelectedIndex = 0;
            _uiLoading = prev;
            PopulateMovementsForTableCount();
            _boardsChangedByUser = false;
            UpdateSuggestedBoardsPerRound();
            // A name the user typed is kept, as on the other switches.
            if (txtFileName.Text == suggestedFileName)
                UpdateSuggestedFileName();
            UpdateSummaryLabel();
        }

        private FixtureCatalog.FixtureEntry SelectedFixture()
        {
            return cboMovement.SelectedItem as FixtureCatalog.FixtureEntry;
        }

        /// <summary>
        /// Asks Scoring.SuggestBoardsPerRound for a board count from a round count and an interval.
        /// Template mode passes the selected round count. Otherwise it passes the fixture's
        /// RoundCount, or 3 when no fixture is selected, and the interval is 0 without a fixture. A
        /// suggestion outside the 1 to 8 list is ignored and the current board count stays.
        /// </summary>
        private void UpdateSuggestedBoardsPerRound()
        {
            if (_boardsChangedByUser) return;
            FixtureCatalog.FixtureEntry fixture = SelectedFixture();
            int boards = Scoring.SuggestBoardsPerRound(
                TemplateMode ? SelectedGridSize() : fixture != null ? fixture.RoundCount : 3,
                fixture != null ? fixture.Interval : 0);
            // Marks this selection as code-driven for cboBoardsPerRound_SelectedIndexChanged. The
            // finally block clears the mark even if the assignment throws.
            _settingBoards = true;
            try
            {
                if (cboBoardsPerRound.Items.Contains(boards))
                    cboBoardsPerRound.SelectedItem = boards;
            }
            finally { _settingBoards = false; }
        }

        /// <summary>
        /// Builds the default name as date, table count and grade letter, e.g. 20 tables with grade
        /// 'H' on a day in March gives "yyyyMMdd_20H". It is also kept in suggestedFileName so
        /// later changes only replace the name while it still equals the suggestion.
        /// </summary>
        private void UpdateSuggestedFileName()
        {
            int tableCount = (int)cboTableCount.SelectedItem;
            FixtureCatalog.FixtureEntry fixture = SelectedFixture();
            // Template mode always uses 'B'. Without a fixture, as with the two-table entry, 'H'
            // is used.
            char grade = TemplateMode ? 'B' : fixture != null ? fixture.Grade : 'H';
            suggestedFileName = DateTime.Now.ToString("yyyyMMdd") + "_" + tableCount.ToString() + grade.ToString();
            txtFileName.Text = suggestedFileName;
        }

        /// <summary>
        /// Rebuilds the summary text from the current selections. In template mode the table-count
        /// value is the sheet size and total boards is rounds times boards per round, so 7 rounds
        /// of 4 boards gives 28. Otherwise Scoring.BuildMovement builds the seating, and the round
        /// count is the number of distinct Round values in it.
        /// </summary>
        private void UpdateSummaryLabel()
        {
            int tableCount = (int)cboTableCount.SelectedItem;
            int boardsPerRound = (int)cboBoardsPerRound.SelectedItem;
            bool oddPairs = chkOddPairs.Checked;
            if (TemplateMode)
            {
                int sheetSize = tableCount;
                int rounds = SelectedGridSize();
                int totalBoards = rounds * boardsPerRound;
                string limitInfo = Scoring.IsWithinBoardLimit(totalBoards) ? "" : " More boards than one set holds.";
                // Only a sheet size of 8 is called the largest layout; every other size is called
                // standard.
                string layoutInfo = sheetSize == 8 ? "largest layout" : "standard layout";
                lblSummary.Text = string.Format(
                    "Sheet size {0}: {1} page(s), {2} rounds, {3} boards.",
                    sheetSize, SheetTemplate.CalcPageCount(sheetSize), rounds, totalBoards)
                    + limitInfo + " (" + layoutInfo + ")";
                return;
            }

            FixtureCatalog.FixtureEntry fixture = SelectedFixture();
            string fileKey = fixture != null ? fixture.FileKey : null;
            List<Scoring.Seat> seats = Scoring.BuildMovement(tableCount, boardsPerRound, oddPairs, fileKey);
            // A null seating means no movement exists for this combination, and that is reported
            // in place of the counts.
            if (seats == null)
            {
                lblSummary.Text = tableCount.ToString() + " tables" + (oddPairs ? ", odd number of pairs" : "") + ": no movement available.";
                return;
            }

            int roundCount = seats.Select(s => s.Round).Distinct().Count();
            // Two pairs per table, one fewer with odd pairs: 5 tables give 10 pairs, or 9 with odd
            // pairs.
            int pairCount = tableCount * 2 - (oddPairs ? 1 : 0);
            int boardCount = roundCount * boardsPerRound;
            string fixtureLabel = fixture != null ? fixture.Label() : "Default movement";
            bool hasInterval = fixture != null && fixture.Interval > 0;
            // The note about one set of boards is left out whenever the fixture has a positive
            // Interval, whatever the total.
            string boardInfo = Scoring.IsWithinBoardLimit(boardCount) | hasInterval ? "" : " More boards than one set holds.";
            lblSummary.Text = string.Format("{0} pairs, {1} rounds, {2} boards.", pairCount, roundCount, boardCount)
                + boardInfo
                + (oddPairs ? " One pair sits out each round." : "")
                + Environment.NewLine + fixtureLabel;
        }

        /// <summary>
        /// Checks the name, builds the path in the main form's data folder, and stops if that file
        /// already exists. It then creates the database for the current mode. On success the path
        /// goes to the main form and the dialog closes with OK. On a failure the message is shown
        /// in lblInfo and the dialog stays open.
        /// </summary>
        private void btnCreate_Click(object sender, EventArgs e)
        {
            lblInfo.Text = "";
            // The trimmed text becomes the database title. After SanitizeFileName it also becomes
            // the file name, with ".bws" added.
            string name = txtFileName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                lblInfo.Text = "Please enter a file name.";
                return;
            }

            int tableCount = (int)cboTableCount.SelectedItem;
            int boardsPerRound = (int)cboBoardsPerRound.SelectedItem;
            bool oddPairs = chkOddPairs.Checked;
            bool openInBridgemate = chkOpenInBridgemate.Checked;

            string fileName = SanitizeFileName(name) + ".bws";
            string filepath = Path.Combine(VelnoLin.frmMain.GetInstance().GetSettings().DataFolder, fileName);

            if (File.Exists(filepath))
            {
                lblInfo.Text = "\"" + fileName + "\" already exists. Please pick another file name or remove the existing one.";
                return;
            }

            string error;
            if (TemplateMode)
            {
                if (!SheetTemplate.CreateDatabase(filepath, name, tableCount, SelectedGridSize(), boardsPerRound, out error))
                {
                    lblInfo.Text = "" + error;
                    return;
                }
                // Template mode always turns OleDbProvider diagnostics off and never starts the
                // external program. The other mode makes diagnostics follow the last checkbox.
                OleDbProvider.DiagnosticsEnabled = false;
                VelnoLin.frmMain.GetInstance().SetFilePath(filepath);
                this.DialogResult = DialogResult.OK;
                this.Close();
                return;
            }

            FixtureCatalog.FixtureEntry fixture = SelectedFixture();
            if (!Scoring.CreateDatabase(filepath, name, tableCount, boardsPerRound, oddPairs, out error, fixture != null ? fixture.FileKey : null))
            {
                lblInfo.Text = "" + error;
                return;
            }

            OleDbProvider.DiagnosticsEnabled = openInBridgemate;
            VelnoLin.frmMain.GetInstance().SetFilePath(filepath);
            // The dialog closes with OK whether or not the external program starts, because the
            // file has already been created.
            if (openInBridgemate)
                OpenInBridgematePro(filepath);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Starts the program at the fixed BridgemateProPath. The file path is wrapped in quotes as
        /// a single argument, so a path with spaces stays one argument. If the program is missing
        /// or fails to start, only a message is shown.
        /// </summary>
        private void OpenInBridgematePro(string filePath)
        {
            if (!File.Exists(BridgemateProPath))
            {
                MessageBox.Show(this, "Bridgemate Pro was not found. Please open this file manually:" + Environment.NewLine + filePath, "Bridgemate Pro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            try
            {
                Process.Start(BridgemateProPath, "\"" + filePath + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Bridgemate Pro could not be started: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Replaces the listed Turkish letters with plain ASCII letters. Spaces and every character
        /// from Path.GetInvalidFileNameChars then become underscores. For example, "Çift Oyun:1"
        /// becomes "Cift_Oyun_1".
        /// </summary>
        internal static string SanitizeFileName(string s)
        {
            var replacements = new[]
            {
                ('ç', 'c'), ('Ç', 'C'), ('ğ', 'g'), ('Ğ', 'G'), ('ı', 'i'), ('İ', 'I'),
                ('ö', 'o'), ('Ö', 'O'), ('ş', 's'), ('Ş', 'S'), ('ü', 'u'), ('Ü', 'U')
            };
            foreach (var pair in replacements)
                s = s.Replace(pair.Item1, pair.Item2);

            s = s.Replace(' ', '_');
            foreach (char ch in Path.GetInvalidFileNameChars())
                s = s.Replace(ch, '_');

            return s;
        }

        /// <summary>
        /// Turns spaces that passed the KeyPress filter into underscores and puts the caret back at
        /// its position, capped at the text length. Setting Text raises this handler again, which
        /// finds no space and stops.
        /// </summary>
        private void txtFileName_TextChanged(object sender, EventArgs e)
        {
            if (txtFileName.Text.Contains(' '))
            {
                int pos = txtFileName.SelectionStart;
                txtFileName.Text = txtFileName.Text.Replace(' ', '_');
                txtFileName.SelectionStart = Math.Min(pos, txtFileName.Text.Length);
            }
        }

        /// <summary>
        /// Does nothing while code refills the list. In normal mode, two tables rule out odd pairs,
        /// so that checkbox is cleared and disabled. The movements are refilled and the board count
        /// is suggested again even if the user picked one. The name is replaced only while it still
        /// equals the last suggestion.
        /// </summary>
        private void cboTableCount_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_uiLoading) return;

            if (!TemplateMode)
            {
                bool canHaveOddPairs = (int)cboTableCount.SelectedItem != 2;
                chkOddPairs.Enabled = canHaveOddPairs;
                if (!canHaveOddPairs)
                    chkOddPairs.Checked = false;
            }

            PopulateMovementsForTableCount();
            _boardsChangedByUser = false;
            UpdateSuggestedBoardsPerRound();
            if (txtFileName.Text == suggestedFileName)
                UpdateSuggestedFileName();
            UpdateSummaryLabel();
        }

        private void cboBoardsPerRound_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Any change made neither during loading nor by UpdateSuggestedBoardsPerRound counts
            // as the user's choice. The summary is refreshed either way, except during loading.
            if (!_uiLoading && !_settingBoards)
                _boardsChangedByUser = true;
            if (!_uiLoading)
                UpdateSummaryLabel();
        }

        private void cboMovement_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (_uiLoading) return;
            // Unlike a table-count change, this keeps a board count the user picked. Only an
            // untouched suggestion follows the new fixture.
            if (!_boardsChangedByUser)
                UpdateSuggestedBoardsPerRound();
            if (txtFileName.Text == suggestedFileName)
                UpdateSuggestedFileName();
            UpdateSummaryLabel();
        }

        private void chkOpenEditor_CheckedChanged(object sender, EventArgs e)
        {
            if (!_uiLoading)
                ApplyModeSelection();
        }

        private void chkOddPairs_CheckedChanged(object sender, EventArgs e)
        {
            if (_uiLoading) return;
            UpdateSummaryLabel();
        }

        private void toRuleLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Closes with Cancel but sets Saved, so the caller can tell this link apart from the
            // Cancel button, which leaves Saved false.
            Saved = true;
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}
