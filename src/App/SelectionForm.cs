/*
 * Two dialogs work on a TournamentStore. SelectionForm reads report files from the given folders
 * once the window is first shown and lists each one in a grid with a check box. It then imports
 * the checked files through ReportImporter and rebuilds the grid. SearchForm lists the store's
 * participations and offers candidate players for the selected row. It can link that row to a
 * chosen player or register a new one, and it reloads the list after each change. Both forms
 * change their grids only on the UI thread, and their flags and list fields keep event handlers
 * from acting on half-built state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using StringTables;

namespace App
{
    /// <summary>
    /// The grid rows are rebuilt from the files list whenever the term count changes and after an
    /// import. The loading and populating flags stop event handlers from re-entering while that
    /// happens.
    /// </summary>
    public class SelectionForm : Form
    {
        readonly TournamentStore store;
        readonly IEnumerable<string> reportFolders;
        /// <summary>
        /// Not called here; it is handed to TermExtractor.LoadFiles, which turns a path into a
        /// Tournament.
        /// </summary>
        readonly Func<string, Tournament> reportLoader;
        readonly DataGridView grid = new DataGridView();
        readonly Label infoLabel = new Label();
        /// <summary>
        /// A field because UpdateImportButton rewrites its text and enabled state every time the
        /// checked count changes.
        /// </summary>
        readonly Button importButton = Ui.CreateButton(StringTable.lw(), 150, true);
        /// <summary>
        /// Replaced by each load. Every grid row's Tag points at one of these objects, so the rows
        /// and this list stay in step until the next PopulateGrid.
        /// </summary>
        List<ReportFile> files = new List<ReportFile>();
        readonly NumericUpDown termCountInput = new NumericUpDown();
        /// <summary>
        /// True while LoadReports runs. During that time closing is vetoed and term-count changes
        /// are ignored, because DoEvents can deliver those events in the middle of the load.
        /// </summary>
        bool loading;
        /// <summary>
        /// True while PopulateGrid rebuilds rows, so Grid_CellValueChanged skips its recount;
        /// PopulateGrid updates the button once at the end instead.
        /// </summary>
        bool populating;
        /// <summary>
        /// Terms from the latest PopulateGrid; ShowTermsButton_Click only displays them.
        /// </summary>
        List<string> terms = new List<string>();

        public SelectionForm(TournamentStore store, IEnumerable<string> reportFolders, Func<string, Tournament> reportLoader)
        {
            this.store = store;
            this.reportFolders = reportFolders;
            this.reportLoader = reportLoader;
            Ui.ApplyFormStyle(this, StringTable.lX(), 960, 560);

            infoLabel.Dock = DockStyle.Top;
            infoLabel.Height = 58;
            infoLabel.Padding = new Padding(12, 8, 12, 0);
            infoLabel.ForeColor = Ui.MutedTextColor;
            infoLabel.Text = StringTable.lx();

            Ui.ApplyGridStyle(grid);
            grid.Dock = DockStyle.Fill;
            // The grid is editable as a whole so the check column can be toggled; every other
            // column is made read-only just below.
            grid.ReadOnly = false;

            // The check column's name is the key that SetAllChecked, GetCheckedFiles and
            // PopulateGrid use to read or set a row's check state.
            DataGridViewCheckBoxColumn checkColumn = new DataGridViewCheckBoxColumn { Name = StringTable.lY(), HeaderText = StringTable.ly(), Width = 55 };
            grid.Columns.Add(checkColumn);
            grid.Columns.Add(StringTable.lZ(), StringTable.lz());
            grid.Columns.Add(StringTable.MA(), StringTable.Ma());
            grid.Columns.Add(StringTable.MB(), StringTable.Mb());
            grid.Columns.Add(StringTable.MC(), StringTable.Mc());
            grid.Columns.Add(StringTable.MD(), StringTable.Md());
            grid.Columns.Add(StringTable.ME(), StringTable.Me());
            grid.Columns.Add(StringTable.kK(), StringTable.kk());
            foreach (string columnName in new[] { StringTable.lZ(), StringTable.MA(), StringTable.MB(), StringTable.MC(), StringTable.MD(), StringTable.ME(), StringTable.kK() })
            {
                grid.Columns[columnName].ReadOnly = true;
            }
            grid.Columns[StringTable.lZ()].Width = 110;
            grid.Columns[StringTable.MA()].Width = 190;
            grid.Columns[StringTable.MB()].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns[StringTable.MC()].Width = 40;
            grid.Columns[StringTable.MD()].Width = 75;
            grid.Columns[StringTable.ME()].Width = 70;
            grid.Columns[StringTable.kK()].Width = 160;
            // Check-box edits stay pending until committed, so the dirty-state handler commits
            // them at once and CellValueChanged fires on the click itself.
            grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
            grid.CellValueChanged += Grid_CellValueChanged;

            Panel buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Ui.PanelBackColor };
            Button selectAllButton = Ui.CreateButton(StringTable.MF(), 100, false);
            selectAllButton.Left = 12;
            selectAllButton.Top = 9;
            Button selectNoneButton = Ui.CreateButton(StringTable.Mf(), 80, false);
            selectNoneButton.Left = 120;
            selectNoneButton.Top = 9;
            importButton.Left = 680;
            importButton.Top = 9;
            Button closeButton = Ui.CreateButton(StringTable.km(), 100, false);
            closeButton.Left = 848;
            closeButton.Top = 9;
            closeButton.DialogResult = DialogResult.Cancel;
            Label termCountLabel = new Label { Text = StringTable.MG(), Left = 215, Top = 15, AutoSize = true, ForeColor = Ui.TextColor };
            termCountInput.Left = 345;
            termCountInput.Top = 11;
            termCountInput.Width = 55;
            // The term count is limited to 4 through 100 and starts at 15; PopulateGrid passes it
            // as the term count to ExtractTerms.
            termCountInput.Minimum = 4;
            termCountInput.Maximum = 100;
            termCountInput.Value = 15;
            termCountInput.BackColor = Ui.PanelBackColor;
            termCountInput.ForeColor = Ui.TextColor;
            Button showTermsButton = Ui.CreateButton(StringTable.Mg(), 120, false);
            showTermsButton.Left = 410;
            showTermsButton.Top = 9;
            buttonPanel.Controls.AddRange(new Control[] { selectAllButton, selectNoneButton, termCountLabel, termCountInput, showTermsButton, importButton, closeButton });
            // Escape and the close button both cancel the dialog, but Form_FormClosing still
            // vetoes the close while a load is running.
            CancelButton = closeButton;

            termCountInput.ValueChanged += TermCountInput_ValueChanged;
            showTermsButton.Click += ShowTermsButton_Click;

            // The fill-docked grid is added first, so it is docked last and takes only the space
            // left by the bottom panel and the top label.
            Controls.Add(grid);
            Controls.Add(buttonPanel);
            Controls.Add(infoLabel);

            selectAllButton.Click += SelectAllButton_Click;
            selectNoneButton.Click += SelectNoneButton_Click;
            importButton.Click += ImportButton_Click;
            // Loading waits for Shown so that the window is visible before the slow, synchronous
            // file read begins.
            Shown += Form_Shown;
            FormClosing += Form_FormClosing;
        }

        /// <summary>
        /// The import button is disabled and the flag set before any work. On an exception, the
        /// error is logged and put in the label, and files keeps whatever it held before, which is
        /// an empty list on the first load.
        /// </summary>
        void LoadReports()
        {
            Cursor = Cursors.WaitCursor;
            importButton.Enabled = false;
            loading = true;
            try
            {
                // Lets the form paint and show the wait cursor before the blocking call starts.
                Application.DoEvents();
                // The folders passed in are searched for files of the last 365 days; the progress
                // callback updates the label as each file is read.
                files = TermExtractor.LoadFiles(reportFolders, 365, store, reportLoader, ReportProgress);
                PopulateGrid();
            }
            catch (Exception ex)
            {
                Logger.LogException(StringTable.MH(), ex);
                infoLabel.Text = StringTable.Mh() + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
                loading = false;
            }
            // Called outside the finally block, so the button is enabled again only if some rows
            // ended up checked.
            UpdateImportButton();
        }

        /// <summary>
        /// Runs term extraction over every file with the current count and then rebuilds every row.
        /// Each check box starts from the file's IsLikelyMatch, so check marks the user set by hand
        /// are not kept through a rebuild.
        /// </summary>
        void PopulateGrid()
        {
            populating = true;
            try
            {
                terms = TermExtractor.ExtractTerms(files, (int)termCountInput.Value);
                grid.Rows.Clear();
                int likelyCount;
                foreach (ReportFile file in files)
                {
                    // Values follow the column order. The sixth cell joins NamedItems, a
                    // string-table separator and twice SheetCount; for example, 5 named items and
                    // 3 sheets give 5, the separator, then 6.
                    int rowIndex = grid.Rows.Add(file.IsLikelyMatch, file.LastWritten.ToString(StringTable.lA()), file.FileName, file.Preview, file.SheetCount, file.NamedItems.ToString() + StringTable.aa() + (file.SheetCount * 2), file.Summary, file.Status);
                    // The Tag is how GetCheckedFiles and SetAllChecked find the file behind a row.
                    grid.Rows[rowIndex].Tag = file;
                    // Unparsed files can't be toggled and are greyed out. GetCheckedFiles also
                    // skips them, even if IsLikelyMatch left the box showing as checked.
                    if (!file.Parsed)
                    {
                        grid.Rows[rowIndex].Cells[StringTable.lY()].ReadOnly = true;
                        grid.Rows[rowIndex].DefaultCellStyle.ForeColor = Ui.MutedTextColor;
                    }
                }
                likelyCount = files.Count(f => f.IsLikelyMatch);
                infoLabel.Text = files.Count + StringTable.MI() + termCountInput.Value + StringTable.Mi() + likelyCount + StringTable.MJ();
            }
            finally
            {
                populating = false;
            }
            // One button update after the whole rebuild, in place of one for each row.
            UpdateImportButton();
        }

        /// <summary>
        /// Only parsed rows are changed. Each assignment raises CellValueChanged, and because
        /// populating is false, the import button count follows along.
        /// </summary>
        void SetAllChecked(bool value)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.Tag is ReportFile file && file.Parsed)
                {
                    row.Cells[StringTable.lY()].Value = value;
                }
            }
        }

        /// <summary>
        /// Rows are returned in grid order. The `is bool` test treats a null or non-bool cell value
        /// as unchecked.
        /// </summary>
        List<ReportFile> GetCheckedFiles()
        {
            List<ReportFile> result = new List<ReportFile>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.Tag is ReportFile file && file.Parsed && row.Cells[StringTable.lY()].Value is bool && (bool)row.Cells[StringTable.lY()].Value)
                {
                    result.Add(file);
                }
            }
            return result;
        }

        /// <summary>
        /// The label is a prefix, the count and a suffix; with 3 checked rows the button shows 3
        /// and is enabled, and with 0 it is disabled.
        /// </summary>
        void UpdateImportButton()
        {
            int count = GetCheckedFiles().Count;
            importButton.Text = StringTable.Mj() + count + StringTable.bM();
            importButton.Enabled = count > 0;
        }

        /// <summary>
        /// Each file is imported in its own try block, so one failing file doesn't stop the rest.
        /// Counts are summed across files, and one message box reports the totals. Afterwards the
        /// grid is rebuilt, which resets the check marks.
        /// </summary>
        void ImportChecked()
        {
            List<ReportFile> selected = GetCheckedFiles();
            if (selected.Count == 0)
            {
                return;
            }
            int exactCount = 0;
            int suggestedCount = 0;
            int failedCount = 0;
            int totalCount = 0;
            int failedFiles = 0;
            List<string> messages = new List<string>();
            Cursor = Cursors.WaitCursor;
            string summary;
            try
            {
                // Oldest files are imported first, ordered by LastWritten.
                foreach (ReportFile file in selected.OrderBy(f => f.LastWritten))
                {
                    try
                    {
                        ImportSummary result = ReportImporter.ImportFile(store, file.FilePath, file.Report);
                        exactCount += result.ExactCount;
                        suggestedCount += result.SuggestedCount;
                        failedCount += result.FailedCount;
                        totalCount += result.TotalCount;
                        // At most three messages are kept from each file, each prefixed with the
                        // file name.
                        messages.AddRange(result.Messages.Take(3).Select(message => file.FileName + StringTable.v() + message));
                        // Set only after ImportFile returns without an exception, so a failed file
                        // keeps its old status.
                        file.AlreadyImported = true;
                        file.Status = StringTable.MK();
                    }
                    catch (Exception ex)
                    {
                        failedFiles++;
                        Logger.LogException(StringTable.Mk() + file.FilePath, ex);
                        messages.Add(file.FileName + StringTable.ML() + ex.Message);
                    }
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // The imported-file count excludes files that threw; for example, 5 selected with 1
            // exception gives 4. The suggested and failed entry counts are added only when they
            // are nonzero.
            summary = (selected.Count - failedFiles) + StringTable.Ml() + totalCount + StringTable.MM() + exactCount + StringTable.Kc();
            if (suggestedCount > 0)
            {
                summary += StringTable.o() + suggestedCount + StringTable.KD();
            }
            summary += StringTable.gm();
            if (failedCount > 0)
            {
                summary += StringTable.HZ() + failedCount + StringTable.Mm();
            }
            if (failedFiles > 0)
            {
                summary += StringTable.HU() + failedFiles + StringTable.MN();
            }
            if (messages.Count > 0)
            {
                // No more than eight message lines are shown in total, whatever the number of
                // files.
                summary += StringTable.HU() + string.Join(StringTable.El(), messages.Take(8).Select(line => StringTable.Se() + line));
            }
            // A warning icon appears if any entry failed or any file threw; otherwise an
            // information icon.
            MessageBox.Show(summary, StringTable.Mn(), MessageBoxButtons.OK, failedCount > 0 || failedFiles > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // The rebuild shows each imported file's new Status, but check boxes go back to
            // IsLikelyMatch.
            PopulateGrid();
        }

        void Grid_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (grid.IsCurrentCellDirty)
            {
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Ignores the changes made while rows are rebuilt; user toggles and SetAllChecked still
        /// update the button.
        /// </summary>
        void Grid_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (!populating)
            {
                UpdateImportButton();
            }
        }

        /// <summary>
        /// Rebuilding needs loaded files. During a load, LoadReports calls PopulateGrid itself, so
        /// changes are skipped then.
        /// </summary>
        void TermCountInput_ValueChanged(object sender, EventArgs e)
        {
            if (files.Count > 0 && !loading)
            {
                PopulateGrid();
            }
        }

        void ShowTermsButton_Click(object sender, EventArgs e)
        {
            // Shows the terms from the last rebuild, which may be fewer than the requested count,
            // joined with a string-table separator.
            MessageBox.Show(StringTable.MO() + terms.Count + StringTable.Mo() + string.Join(StringTable.o(), terms), StringTable.MP(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void SelectAllButton_Click(object sender, EventArgs e)
        {
            SetAllChecked(true);
        }

        void SelectNoneButton_Click(object sender, EventArgs e)
        {
            SetAllChecked(false);
        }

        void ImportButton_Click(object sender, EventArgs e)
        {
            ImportChecked();
        }

        void Form_Shown(object sender, EventArgs e)
        {
            LoadReports();
        }

        /// <summary>
        /// A close request can arrive through DoEvents while files are being read; it is refused
        /// until loading is false.
        /// </summary>
        void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (loading)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Called by LoadFiles for each file with the current index and the total. DoEvents
        /// repaints the label and also handles pending input, which is why the loading flag guards
        /// closing and term changes.
        /// </summary>
        void ReportProgress(int current, int total, string fileName)
        {
            infoLabel.Text = StringTable.Mp() + current + StringTable.EW() + total + StringTable.MQ() + fileName + StringTable.Mq();
            Application.DoEvents();
        }
    }

    /// <summary>
    /// Links the store's participations to players. Selecting a row fills the candidate list, and
    /// linking or creating writes to the store and then reloads everything.
    /// </summary>
    public class SearchForm : Form
    {
        readonly TournamentStore store;
        readonly DataGridView grid = new DataGridView();
        readonly Label messageLabel = new Label();
        readonly ListBox candidateList = new ListBox { BackColor = Ui.PanelBackColor, ForeColor = Ui.TextColor, BorderStyle = BorderStyle.FixedSingle };
        readonly TextBox searchBox = Ui.CreateTextBox(200);
        /// <summary>
        /// Parallel to candidateList.Items: index i in the list box is player i here. SetCandidates
        /// and ShowCandidates always reset both together.
        /// </summary>
        List<TournamentStore.Player> candidates = new List<TournamentStore.Player>();
        /// <summary>
        /// Used only for bounds-checking the current row; the row's Tag supplies the actual
        /// participation.
        /// </summary>
        List<TournamentStore.Participation> participations = new List<TournamentStore.Participation>();

        public SearchForm(TournamentStore store)
        {
            this.store = store;
            Ui.ApplyFormStyle(this, StringTable.MR(), 960, 620);

            Ui.ApplyGridStyle(grid);
            grid.Dock = DockStyle.Top;
            grid.Height = 240;
            grid.Columns.Add(StringTable.lZ(), StringTable.lz());
            grid.Columns.Add(StringTable.Jx(), StringTable.Lq());
            grid.Columns.Add(StringTable.MC(), StringTable.Mc());
            grid.Columns.Add(StringTable.LN(), StringTable.Mr());
            grid.Columns.Add(StringTable.LO(), StringTable.MS());
            grid.Columns.Add(StringTable.kK(), StringTable.kk());
            grid.Columns[StringTable.lZ()].Width = 90;
            grid.Columns[StringTable.Jx()].Width = 200;
            grid.Columns[StringTable.MC()].Width = 60;
            grid.Columns[StringTable.LN()].Width = 220;
            grid.Columns[StringTable.LO()].Width = 110;
            grid.Columns[StringTable.kK()].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            Panel detailPanel = new Panel { Dock = DockStyle.Fill, BackColor = Ui.WindowBackColor, Padding = new Padding(12) };
            messageLabel.Left = 12;
            messageLabel.Top = 8;
            messageLabel.Width = 920;
            messageLabel.Height = 38;
            messageLabel.ForeColor = Color.FromArgb(250, 204, 21);
            Label candidatesLabel = new Label { Text = StringTable.Ms(), Left = 12, Top = 50, Width = 200, ForeColor = Ui.MutedTextColor };
            candidateList.Left = 12; candidateList.Top = 72; candidateList.Width = 460; candidateList.Height = 220;
            Label searchLabel = new Label { Text = StringTable.MT(), Left = 490, Top = 50, Width = 200, ForeColor = Ui.MutedTextColor };
            searchBox.Left = 490; searchBox.Top = 72;
            Button searchButton = Ui.CreateButton(StringTable.Mt(), 70, false); searchButton.Left = 700; searchButton.Top = 70;
            Button linkButton = Ui.CreateButton(StringTable.MU(), 190, true); linkButton.Left = 490; linkButton.Top = 130;
            Button createButton = Ui.CreateButton(StringTable.Mu(), 150, false); createButton.Left = 490; createButton.Top = 170;
            Label hintLabel = new Label { Text = StringTable.MV(), Left = 490, Top = 214, Width = 440, Height = 70, ForeColor = Ui.MutedTextColor };
            Button closeButton = Ui.CreateButton(StringTable.km(), 100, false); closeButton.Left = 830; closeButton.Top = 250; closeButton.DialogResult = DialogResult.Cancel;
            detailPanel.Controls.AddRange(new Control[] { messageLabel, candidatesLabel, candidateList, searchLabel, searchBox, searchButton, linkButton, createButton, hintLabel, closeButton });
            CancelButton = closeButton;

            // The fill-docked panel is added before the top-docked grid so the panel gets the
            // space below the grid.
            Controls.Add(detailPanel);
            Controls.Add(grid);

            // Each change of current row rebuilds the candidate list for that row.
            grid.SelectionChanged += Grid_SelectionChanged;
            searchButton.Click += SearchButton_Click;
            searchBox.KeyDown += SearchBox_KeyDown;
            linkButton.Click += LinkButton_Click;
            createButton.Click += CreateButton_Click;
            Shown += Form_Shown;
        }

        /// <summary>
        /// Returns null when there is no current row or its index falls outside the loaded list,
        /// for example while rows are being cleared and re-added.
        /// </summary>
        TournamentStore.Participation GetSelectedParticipation()
        {
            if (grid.CurrentRow == null || grid.CurrentRow.Index < 0 || grid.CurrentRow.Index >= participations.Count)
            {
                return null;
            }
            // Each row carries its participation, so a grid sorted by a column header still gives
            // the row's own entry.
            return (TournamentStore.Participation)grid.CurrentRow.Tag;
        }

        /// <summary>
        /// The list is replaced before the rows are rebuilt, so selection-change calls during the
        /// rebuild check against the new list. With no participations, the label gets the empty
        /// message and the candidates are cleared; otherwise candidates are shown for the current
        /// row.
        /// </summary>
        void LoadParticipations()
        {
            participations = store.ListParticipations(null);
            grid.Rows.Clear();
            foreach (TournamentStore.Participation participation in participations)
            {
                // The third cell is the pair number alone when Side is null or empty; otherwise it
                // is the pair number, a separator and the side.
                grid.Rows[grid.Rows.Add(participation.TournamentDate, participation.TournamentName, participation.PairNumber + (string.IsNullOrEmpty(participation.Side) ? StringTable.R() : StringTable.r() + participation.Side), participation.RawName, participation.RawCode, FormatStatus(participation.MatchStatus))].Tag = participation;
            }
            if (participations.Count == 0)
            {
                messageLabel.Text = StringTable.Mv();
                candidateList.Items.Clear();
                return;
            }
            ShowCandidates();
        }

        /// <summary>
        /// Maps three known status values to display text. Any other value, including null, is
        /// returned unchanged.
        /// </summary>
        static string FormatStatus(string status)
        {
            if (status == StringTable.MW())
            {
                return StringTable.Mx();
            }
            if (status == StringTable.Mw())
            {
                return StringTable.MY();
            }
            if (status == StringTable.MX())
            {
                return StringTable.My();
            }
            return status;
        }

        /// <summary>
        /// The list and candidates are cleared first, so with no selection both stay empty. Players
        /// from the match come first, followed by name-search results not already present.
        /// </summary>
        void ShowCandidates()
        {
            TournamentStore.Participation participation = GetSelectedParticipation();
            candidateList.Items.Clear();
            candidates = new List<TournamentStore.Player>();
            if (participation == null)
            {
                return;
            }
            TournamentStore.MatchResult match = store.MatchPlayer(participation.RawName, participation.RawCode, false);
            // Falls back to a message built from the raw name when the match gives none.
            messageLabel.Text = string.IsNullOrEmpty(match.Message) ? StringTable.ai() + participation.RawName + StringTable.MZ() : match.Message;
            List<TournamentStore.Player> merged = new List<TournamentStore.Player>(match.Candidates);
            foreach (TournamentStore.Player player in store.SearchPlayers(participation.RawName))
            {
                // Duplicates are detected by Id, so a player found by both the match and the
                // search appears once, in its match position.
                if (!merged.Any(existing => existing.Id == player.Id))
                {
                    merged.Add(player);
                }
            }
            SetCandidates(merged);
        }

        /// <summary>
        /// A blank box restores the automatic candidates for the current row. Otherwise the trimmed
        /// text is passed to FindPlayers along with the value 60.
        /// </summary>
        void Search()
        {
            if (string.IsNullOrWhiteSpace(searchBox.Text))
            {
                ShowCandidates();
                return;
            }
            SetCandidates(store.FindPlayers(searchBox.Text.Trim(), 60));
        }

        /// <summary>
        /// Keeps the given list as candidates so the list-box indexes line up with it. The first
        /// entry is selected so Link works without a click.
        /// </summary>
        void SetCandidates(List<TournamentStore.Player> players)
        {
            candidates = players;
            candidateList.Items.Clear();
            foreach (TournamentStore.Player player in players)
            {
                // The club is appended after a separator only when Club is non-null.
                candidateList.Items.Add(player.ToString() + (player.Club != null ? StringTable.Mz() + player.Club : StringTable.R()));
            }
            if (players.Count > 0)
            {
                candidateList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Needs both a current participation and a selected candidate. On a store exception it
        /// shows a warning and returns without reloading, so the grid stays as it was.
        /// </summary>
        void LinkSelected()
        {
            TournamentStore.Participation participation = GetSelectedParticipation();
            if (participation == null || candidateList.SelectedIndex < 0)
            {
                MessageBox.Show(StringTable.mA(), StringTable.ma(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The index is valid because SetCandidates builds candidates and the list items from
            // the same list.
            TournamentStore.Player player = candidates[candidateList.SelectedIndex];
            string linkedText;
            try
            {
                string codeNote = StringTable.R();
                string assignError;
                // A raw code is stored as the player's code only when it normalizes to a valid code
                // and the player has no aliases yet; a failed assignment does not stop the link,
                // it just leaves the note empty.
                if (!string.IsNullOrWhiteSpace(participation.RawCode) && TournamentStore.NormalizeCode(participation.RawCode) != null && player.Aliases.Count == 0 && store.TryAssignCode(player.Id, participation.RawCode, StringTable.mB(), out assignError))
                {
                    codeNote = StringTable.mb() + participation.RawCode.Trim() + StringTable.mC();
                }
                // Links the participation to the chosen player's Id, passing a string-table entry
                // as the third argument.
                store.UpdateParticipantName(participation.Id, player.Id, StringTable.mc());
                linkedText = StringTable.mD() + participation.RawName + StringTable.jw() + player.FullName + codeNote;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, StringTable.ma(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            LoadParticipations();
            // Shown after the reload, which puts the next row's match message in the label.
            messageLabel.Text = linkedText;
        }

        /// <summary>
        /// Asks for confirmation with No as the default button. It registers a player from the
        /// row's raw name and code, then links the row to the new Id. On any exception a warning is
        /// shown and the grid is not reloaded.
        /// </summary>
        void CreatePlayer()
        {
            TournamentStore.Participation participation = GetSelectedParticipation();
            if (participation == null)
            {
                return;
            }
            if (MessageBox.Show(StringTable.ai() + participation.RawName + StringTable.md(), StringTable.li(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                long playerId = store.RegisterParticipant(participation.RawName, participation.RawCode, StringTable.mB());
                store.UpdateParticipantName(participation.Id, playerId, StringTable.mE());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, StringTable.li(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            LoadParticipations();
        }

        void Grid_SelectionChanged(object sender, EventArgs e)
        {
            ShowCandidates();
        }

        void SearchButton_Click(object sender, EventArgs e)
        {
            Search();
        }

        /// <summary>
        /// Enter runs the search. SuppressKeyPress stops the key from also reaching the text box.
        /// </summary>
        void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                Search();
                e.SuppressKeyPress = true;
            }
        }

        void LinkButton_Click(object sender, EventArgs e)
        {
            LinkSelected();
        }

        void CreateButton_Click(object sender, EventArgs e)
        {
            CreatePlayer();
        }

        /// <summary>
        /// Participations are loaded once the window is visible; later reloads come only after a
        /// link or a create.
        /// </summary>
        void Form_Shown(object sender, EventArgs e)
        {
            LoadParticipations();
        }
    }
}
