/*
 * Two Windows Forms windows over a TournamentStore. MainForm shows players in a searchable grid
 * and opens dialogs for editing, deleting, importing, selection, updating, participations,
 * summaries and the log. EntryEditForm edits a single player. The grid keeps each player's Id in
 * the row Tag, and Fill rebuilds the rows from the store after most actions that open a dialog or
 * write to the store, restoring the selection by that Id. EntryEditForm treats playerId 0 as an
 * unsaved new player; Save replaces it with the id from AddPlayer, which enables the code, alias,
 * merge and delete buttons. Both forms delete through ConfirmDelete, so confirmation and error
 * reporting are shared.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    /// <summary>Oyuncu listesi ve yönetimi.</summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Every read and write from the grid and from the dialogs it opens goes through this
        /// store.
        /// </summary>
        private readonly TournamentStore db;
        /// <summary>
        /// RunUpdate calls this; when it is null the update button does nothing, and a non-null
        /// string it returns is shown to the user.
        /// </summary>
        private readonly Func<string> runUpdate;
        private readonly Button btnParticipations;
        /// <summary>
        /// These two are passed together to SelectionForm and are only used when both were
        /// supplied.
        /// </summary>
        private readonly Func<IEnumerable<string>> reportFolders;
        private readonly Func<string, Tournament> reportLoader;
        private readonly TextBox tbSearch = Ui.CreateTextBox(220);
        private readonly DataGridView grid = new DataGridView();
        private readonly Label lblInfo = new Label();
        /// <summary>
        /// Player Id to play count, reloaded on every Fill; players missing from the map show 0.
        /// </summary>
        private Dictionary<long, int> playCounts = new Dictionary<long, int>();

        /// <summary>
        /// Only builds the layout and wires events; no data is loaded until the Shown event calls
        /// Fill.
        /// </summary>
        public MainForm(TournamentStore db, Func<string> runUpdate, Func<IEnumerable<string>> reportFolders = null, Func<string, Tournament> reportLoader = null) : base()
        {
            this.db = db;
            this.runUpdate = runUpdate;
            this.reportFolders = reportFolders;
            this.reportLoader = reportLoader;
            Ui.ApplyFormStyle(this, Localizer.S("prl_title"), 1000, 600);
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 124, BackColor = Ui.PanelBackColor, Padding = new Padding(12, 8, 12, 4), WrapContents = true };
            top.Controls.Add(Ui.CreateLabel(Localizer.S("prl_search"), false));
            top.Controls.Add(tbSearch);
            var btnNew = Ui.CreateButton(Localizer.S("prl_new"), 120, true);
            var btnDelete = Ui.CreateButton(Localizer.S("btn_delete"), 110, false);
            var btnImport = Ui.CreateButton(Localizer.S("prl_import"), 150, false);
            var btnSelect = Ui.CreateButton(Localizer.S("prl_select"), 210, false);
            var btnUpdate = Ui.CreateButton(Localizer.S("prl_update"), 160, false);
            btnParticipations = Ui.CreateButton(Localizer.S("prl_participations"), 180, false);
            var btnSummary = Ui.CreateButton(Localizer.S("prl_summary"), 100, false);
            var btnLog = Ui.CreateButton(Localizer.S("prl_log"), 90, false);
            // The array order is the order the buttons appear in the flow panel.
            foreach (var b in new[] { btnNew, btnDelete, btnImport, btnSelect, btnUpdate, btnParticipations, btnSummary, btnLog }) top.Controls.Add(b);
            // Selection needs both the folder list and the loader; either one can be null when the
            // optional parameters are left out.
            btnSelect.Enabled = this.reportFolders != null && this.reportLoader != null;
            // The break after the search box puts the buttons on the next line of the panel.
            top.SetFlowBreak(tbSearch, true);

            lblInfo.Dock = DockStyle.Bottom;
            lblInfo.Height = 26;
            lblInfo.ForeColor = Ui.MutedTextColor;
            lblInfo.Padding = new Padding(12, 5, 0, 0);

            Ui.ApplyGridStyle(grid);
            grid.Dock = DockStyle.Fill;
            grid.Columns.Add("name", Localizer.S("prl_col_name")); grid.Columns.Add("match", Localizer.S("prl_col_match"));
            grid.Columns.Add("room", Localizer.S("prl_col_room")); grid.Columns.Add("hits", Localizer.S("prl_col_uses"));
            grid.Columns.Add("state", Localizer.S("prl_col_status"));
            grid.Columns["name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["match"].Width = 150; grid.Columns["room"].Width = 170; grid.Columns["hits"].Width = 70; grid.Columns["state"].Width = 130;

            // The Fill-docked grid is added first so that the top panel and bottom label, added
            // after it, are docked first and the grid takes only the space left between them.
            Controls.Add(grid); Controls.Add(lblInfo); Controls.Add(top);
            // Each change to the search text reloads from the store and rebuilds the whole grid.
            tbSearch.TextChanged += (s, e) => Fill();
            // RowIndex is -1 for the header row, which is ignored.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Edit(RowId(e.RowIndex)); };
            // Handled stops the grid's own Enter handling, which would move to the next row, so
            // Enter only opens the editor.
            grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && grid.CurrentRow != null) { Edit(RowId(grid.CurrentRow.Index)); e.Handled = true; } };
            // Id 0 opens the editor in new-player mode.
            btnNew.Click += (s, e) => Edit(0);
            btnDelete.Click += (s, e) => Del();
            // A second KeyDown handler; both run, each reacting only to its own key.
            grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) { Del(); e.Handled = true; } };
            btnImport.Click += (s, e) => Import();
            btnSelect.Click += (s, e) => OpenSelection();
            btnUpdate.Click += (s, e) => RunUpdate();
            btnParticipations.Click += (s, e) =>
            {
                // Participations can change in the search dialog, so Fill refreshes the count on
                // this button afterwards.
                using (var frm = new SearchForm(this.db)) frm.ShowDialog(this);
                Fill();
            };
            btnSummary.Click += (s, e) => ShowSummaries();
            // Shows the 300 entries returned by GetRecentLogs, one per line.
            btnLog.Click += (s, e) => Ui.ShowTextDialog(this, Localizer.S("prl_log_title"), string.Join(Environment.NewLine, this.db.GetRecentLogs(300)));
            Shown += (s, e) => Fill();
        }

        /// <summary>
        /// The Tag holds the player Id set in Fill; Convert.ToInt64 turns a null Tag into 0.
        /// </summary>
        private long RowId(int i) => Convert.ToInt64(grid.Rows[i].Tag);

        /// <summary>Oyuncuyu onay alarak siler. true = silindi.</summary>
        internal static bool ConfirmDelete(IWin32Window owner, TournamentStore db, long playerId)
        {
            TournamentStore.Player player = db.GetPlayer(playerId);
            if (player == null) return false;
            int linked = db.GetParticipations(playerId).Count;
            string question = Localizer.S("prl_delete") + player.FullName + Localizer.S("prl_delete_end");
            if (linked > 0) question = question + Localizer.S("prl_delete_linked") + linked + Localizer.S("prl_delete_linked_end");
            // Button2 is the default, so pressing Enter answers No.
            if (MessageBox.Show(owner, question, Localizer.S("prl_delete_title"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return false;
            try
            {
                db.DeletePlayer(playerId);
                return true;
            }
            catch (Exception ex)
            {
                // The failure is logged and shown, and false keeps the caller from acting as if
                // the player were gone.
                Logger.LogException(Localizer.S("prl_delete_log") + playerId + Localizer.S("prl_tmp_btn_end"), ex);
                MessageBox.Show(owner, Localizer.S("op_failed") + ex.Message, Localizer.S("prl_delete_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void Del()
        {
            // Rows without a Tag are skipped because there is no player Id to delete.
            if (grid.CurrentRow == null || grid.CurrentRow.Tag == null) return;
            if (ConfirmDelete(this, db, RowId(grid.CurrentRow.Index))) Fill();
        }

        /// <summary>
        /// Remembers the selected player's Id, loads either all players or a search result, reloads
        /// play counts, rebuilds every row, reselects the remembered player, then updates the
        /// participation button text and the info label. Any exception is logged and its message
        /// shown in the info label instead of the counts.
        /// </summary>
        private void Fill()
        {
            try
            {
                // 0 when nothing is selected.
                long keepId = grid.CurrentRow != null && grid.CurrentRow.Tag != null ? Convert.ToInt64(grid.CurrentRow.Tag) : 0;
                // Blank or whitespace-only search text lists all players; otherwise FindPlayers
                // gets the trimmed text and 200.
                List<TournamentStore.Player> players = string.IsNullOrWhiteSpace(tbSearch.Text) ? db.GetAllPlayers() : db.FindPlayers(tbSearch.Text.Trim(), 200);
                playCounts = db.GetPlayCounts();
                grid.Rows.Clear();
                foreach (var p in players)
                {
                    // Players with no count get 0, because TryGetValue leaves the out value at
                    // its default.
                    int playCount; playCounts.TryGetValue(p.Id, out playCount);
                    // The checks run in order, so an inactive player shows the inactive text even
                    // if also reserve, a reserve player shows the reserve text even with no
                    // LastAlias, and only an active, non-reserve player without LastAlias shows
                    // pending; everyone else gets an empty state.
                    string state = !p.IsActive ? Localizer.S("prl_pas") : (p.IsReserve ? Localizer.S("prl_lokal_kapali") : (p.LastAlias == null ? Localizer.S("prl_pending") : ""));
                    // Aliases are joined with a localized separator; a null club shows as empty
                    // text.
                    int ri = grid.Rows.Add(p.FullName, string.Join(Localizer.S("prl_or"), p.Aliases), p.Club ?? "", playCount, state);
                    grid.Rows[ri].Tag = p.Id;
                    // Same conditions as the pending state, so only pending rows get the yellow
                    // status text.
                    if (p.LastAlias == null && p.IsActive && !p.IsReserve) grid.Rows[ri].Cells["state"].Style.ForeColor = Color.FromArgb(250, 204, 21);
                    // Setting CurrentCell reselects the player that was selected before the
                    // rebuild.
                    if (p.Id == keepId) grid.CurrentCell = grid.Rows[ri].Cells[0];
                }
                // ListParticipations(null) is counted only for the button label.
                int count = db.ListParticipations(null).Count;
                btnParticipations.Text = Localizer.S("prl_tmp_btn") + count + Localizer.S("prl_tmp_btn_end");
                // Shows the number of listed players against CountPlayers, for example 3 found out
                // of 120 when searching.
                lblInfo.Text = players.Count.ToString() + Localizer.S("prl_total") + db.CountPlayers().ToString() + Localizer.S("prl_total_end");
            }
            catch (Exception ex) { Logger.LogException(Localizer.S("prl_fill_log"), ex); lblInfo.Text = Localizer.S("prl_fill_error") + ex.Message; }
        }

        private void Edit(long id)
        {
            // The grid is refreshed after the editor closes, whether or not anything was saved.
            using (var frm = new EntryEditForm(db, id)) frm.ShowDialog(this);
            Fill();
        }

        private void Import()
        {
            // FindLatestFile is called with an empty array; a null result means no file was found
            // and the user is pointed to the documents archive folder.
            FileInfo file = AppPaths.FindLatestFile(Array.Empty<string>());
            if (file == null)
            {
                MessageBox.Show(Localizer.S("prl_import_none") + AppPaths.DocumentsArchiveFolder, Localizer.S("prl_import_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The user confirms after seeing the file's full path and last write time.
            if (MessageBox.Show(Localizer.S("prl_import_q") + file.FullName + Localizer.S("prl_import_q_date") + file.LastWriteTime.ToString(Localizer.S("prl_date_format")) + Localizer.S("prl_import_q_end"), Localizer.S("prl_import_title"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                TournamentStore.ImportReport report = db.ImportCsv(file.FullName);
                string text = report.ToString();
                // At most 15 messages are listed; with 20 messages the first 15 are shown followed
                // by a note that 5 more exist.
                if (report.Messages.Count > 0)
                    text = text + Localizer.S("prl_import_messages") + string.Join(Localizer.S("prl_import_sep"), report.Messages.Take(15)) + (report.Messages.Count > 15 ? Localizer.S("prl_import_more") + (report.Messages.Count - 15) + Localizer.S("prl_import_more_end") : "");
                MessageBox.Show(text, Localizer.S("prl_import_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.LogException(Localizer.S("prl_import_log"), ex);
                MessageBox.Show(Localizer.S("prl_import_failed") + ex.Message, Localizer.S("prl_import_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { Cursor = Cursors.Default; }
            Fill();
        }

        private void OpenSelection()
        {
            // The folder list is asked for anew each time; the button is disabled unless both
            // functions were supplied.
            using (var frm = new SelectionForm(db, reportFolders(), reportLoader)) frm.ShowDialog(this);
            Fill();
        }

        private void RunUpdate()
        {
            // With no update function there is nothing to run and the grid is not refreshed.
            if (runUpdate == null) return;
            Cursor = Cursors.WaitCursor;
            string result;
            // The finally resets the cursor if runUpdate throws; the exception still leaves the
            // method, so no message or Fill follows.
            try { result = runUpdate(); }
            finally { Cursor = Cursors.Default; }
            if (result != null) MessageBox.Show(result, Localizer.S("prl_update_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            Fill();
        }

        private void ShowSummaries()
        {
            List<TournamentStore.PlayerSummary> list = db.GetPlayerSummaries();
            // Each line holds first name, last name padded to 36 characters, full name padded to
            // 8, then score; an empty list shows a single localized message.
            string text = list.Count == 0 ? Localizer.S("prl_tmp_empty") : string.Join(Environment.NewLine, list.Select(s => s.FirstName + "   " + s.LastName.PadRight(36) + "   " + s.FullName.PadRight(8) + "   " + s.Score + Localizer.S("prl_score_end")));
            Ui.ShowTextDialog(this, Localizer.S("prl_tmp_title"), text);
        }
    }

    /// <summary>Bir oyuncunun düzenlenme penceresi.</summary>
    public class EntryEditForm : Form
    {
        private readonly TournamentStore db;
        /// <summary>
        /// 0 while the player is new; Save sets it to the id returned by AddPlayer.
        /// </summary>
        private long playerId;
        private readonly TextBox tbFirstName = Ui.CreateTextBox(220), tbLastName = Ui.CreateTextBox(220), tbClub = Ui.CreateTextBox(220), tbNotes = Ui.CreateTextBox(220);
        private readonly CheckBox cbActive = new CheckBox { Text = Localizer.S("prl_match_in"), Checked = true, AutoSize = true },
            cbReserve = new CheckBox { Text = Localizer.S("prl_match_conf"), AutoSize = true };
        private readonly ListBox lstAliases = new ListBox { BackColor = Ui.PanelBackColor, ForeColor = Ui.TextColor, BorderStyle = BorderStyle.FixedSingle, Height = 62 };
        private readonly TextBox tbCode = Ui.CreateTextBox(130);
        private readonly TextBox tbAlias = Ui.CreateTextBox(180);
        private readonly ListBox lstParticipations = new ListBox { BackColor = Ui.PanelBackColor, ForeColor = Ui.TextColor, BorderStyle = BorderStyle.FixedSingle };
        private readonly Button btnDel = Ui.CreateButton(Localizer.S("prl_delete_btn"), 130, false), btnAssign = Ui.CreateButton(Localizer.S("prl_match_add"), 100, false), btnRemoveAlias = Ui.CreateButton(Localizer.S("prl_alias_remove"), 110, false), btnMerge = Ui.CreateButton(Localizer.S("prl_merge"), 170, false);

        public EntryEditForm(TournamentStore db, long playerId)
        {
            this.db = db;
            this.playerId = playerId;
            Ui.ApplyFormStyle(this, playerId == 0 ? Localizer.S("prl_new_entry") : Localizer.S("prl_edit_title"), 620, 640);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            int y = 14;
            // Places a label at x 14 and the control at x 110 on the current y, then moves y down
            // 30; the lambda captures y, so later layout code sees the advanced value.
            Action<string, Control> row = (t, c) => { var l = new Label { Text = t, Left = 14, Top = y + 3, Width = 90, ForeColor = Ui.MutedTextColor }; c.Left = 110; c.Top = y; Controls.Add(l); Controls.Add(c); y += 30; };
            row(Localizer.S("prl_first_name"), tbFirstName);
            row(Localizer.S("prl_last_name"), tbLastName);
            row(Localizer.S("prl_col_room"), tbClub);
            row(Localizer.S("prl_notes"), tbNotes);
            tbNotes.Width = 480;
            cbActive.Left = 110; cbActive.Top = y; cbReserve.Left = 200; cbReserve.Top = y; Controls.Add(cbActive); Controls.Add(cbReserve); y += 32;
            var lblAliases = new Label { Text = Localizer.S("prl_matches"), Left = 14, Top = y + 3, Width = 90, ForeColor = Ui.MutedTextColor };
            lstAliases.Left = 110; lstAliases.Top = y; lstAliases.Width = 200;
            tbCode.Left = 322; tbCode.Top = y;
            btnAssign.Left = 460; btnAssign.Top = y - 2;
            Controls.Add(lblAliases); Controls.Add(lstAliases); Controls.Add(tbCode); Controls.Add(btnAssign);
            // Leaves room for the 62-pixel alias list before the next row.
            y += 70;
            var lblAlias = new Label { Text = Localizer.S("prl_extra"), Left = 14, Top = y + 3, Width = 90, ForeColor = Ui.MutedTextColor };
            tbAlias.Left = 110; tbAlias.Top = y;
            btnRemoveAlias.Left = 300; btnRemoveAlias.Top = y - 2;
            Controls.Add(lblAlias); Controls.Add(tbAlias); Controls.Add(btnRemoveAlias);
            btnMerge.Left = 420; btnMerge.Top = y - 2;
            Controls.Add(btnMerge);
            y += 40;
            var lblP = new Label { Text = Localizer.S("prl_guests"), Left = 14, Top = y, Width = 200, ForeColor = Ui.MutedTextColor };
            // Fills the space down to 56 pixels above the 640 height; with y at 276 the list
            // starts at 298 and is 286 high, ending just above the buttons at 596.
            lstParticipations.Left = 14; lstParticipations.Top = y + 22; lstParticipations.Width = 590; lstParticipations.Height = 640 - (y + 22) - 56;
            Controls.Add(lblP); Controls.Add(lstParticipations);
            btnDel.Left = 14; btnDel.Top = 596; Controls.Add(btnDel);
            var btnSave = Ui.CreateButton(Localizer.S("btn_save"), 100, true); btnSave.Left = 400; btnSave.Top = 596;
            // The Cancel DialogResult closes the modal dialog, and CancelButton makes Esc do the
            // same.
            var btnCancel = Ui.CreateButton(Localizer.S("cancel"), 100, false); btnCancel.Left = 506; btnCancel.Top = 596; btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnSave); Controls.Add(btnCancel);
            CancelButton = btnCancel;
            btnSave.Click += (s, e) => Save();
            btnAssign.Click += (s, e) => AssignCode();
            btnRemoveAlias.Click += (s, e) => RemoveAlias();
            btnMerge.Click += (s, e) => Merge();
            // The form closes only when the player was actually deleted; MainForm then refreshes
            // after the dialog returns.
            btnDel.Click += (s, e) => { if (MainForm.ConfirmDelete(this, this.db, this.playerId)) Close(); };
            Fill();
        }

        /// <summary>
        /// Reloads the fields and both lists from the store. For a new player the store-bound
        /// buttons stay disabled and only a placeholder is shown; if the stored player is gone the
        /// form closes.
        /// </summary>
        private void Fill()
        {
            bool exists = playerId > 0;
            btnAssign.Enabled = btnRemoveAlias.Enabled = btnMerge.Enabled = btnDel.Enabled = exists;
            lstAliases.Items.Clear();
            lstParticipations.Items.Clear();
            if (!exists) { lstAliases.Items.Add(Localizer.S("prl_after_save")); return; }
            TournamentStore.Player p = db.GetPlayer(playerId);
            if (p == null) { Close(); return; }
            tbFirstName.Text = p.FirstName; tbLastName.Text = p.LastName; tbClub.Text = p.Club ?? ""; tbNotes.Text = p.Notes ?? ""; cbActive.Checked = p.IsActive; cbReserve.Checked = p.IsReserve;
            foreach (string alias in p.Aliases) lstAliases.Items.Add(alias);
            if (p.Aliases.Count == 0) lstAliases.Items.Add(Localizer.S("prl_no_match"));
            foreach (TournamentStore.Participation part in db.GetParticipations(playerId))
                lstParticipations.Items.Add(part.TournamentDate + "   " + part.TournamentName + Localizer.S("prl_pair") + part.PairNumber + (string.IsNullOrEmpty(part.Side) ? "" : Localizer.S("prl_side") + part.Side) + Localizer.S("prl_tmp_btn_end") + (part.RawName != p.FullName && part.RawName.Length > 0 ? Localizer.S("prl_raw_name") + part.RawName : ""));
            if (lstParticipations.Items.Count == 0) lstParticipations.Items.Add(Localizer.S("prl_no_guest"));
            // Replaces the constructor's title with the player's full name.
            Text = p.FullName;
        }

        /// <summary>
        /// At least a first or last name is required. A new player is created through AddPlayer,
        /// otherwise UpdatePlayer writes all fields; Fill then reloads and, for a new player,
        /// enables the buttons that need a stored id. Any exception is shown as a warning.
        /// </summary>
        private void Save()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tbFirstName.Text) && string.IsNullOrWhiteSpace(tbLastName.Text)) { MessageBox.Show(Localizer.S("prl_need"), Localizer.S("prl_entry_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (playerId == 0)
                {
                    // The club is trimmed or passed as null when blank.
                    playerId = db.AddPlayer(tbFirstName.Text, tbLastName.Text, null, Localizer.S("par_chk"), string.IsNullOrWhiteSpace(tbClub.Text) ? null : tbClub.Text.Trim(), cbReserve.Checked);
                    // AddPlayer takes no notes or active flag, so a second write is made only when
                    // notes were entered or the player was unchecked as active, the values that
                    // differ from a blank new form.
                    if (!string.IsNullOrWhiteSpace(tbNotes.Text) || !cbActive.Checked) db.UpdatePlayer(playerId, tbFirstName.Text, tbLastName.Text, tbClub.Text, cbActive.Checked, cbReserve.Checked, tbNotes.Text);
                }
                else db.UpdatePlayer(playerId, tbFirstName.Text, tbLastName.Text, tbClub.Text, cbActive.Checked, cbReserve.Checked, tbNotes.Text);
                Fill();
                MessageBox.Show(Localizer.S("saved"), Localizer.S("prl_entry_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, Localizer.S("prl_entry_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void AssignCode()
        {
            // The code is trimmed; on success the box is cleared and the lists reloaded, otherwise
            // the store's error text is shown.
            if (string.IsNullOrWhiteSpace(tbCode.Text)) return;
            string error;
            if (db.TryAssignCode(playerId, tbCode.Text.Trim(), Localizer.S("par_chk"), out error))
            {
                tbCode.Clear();
                Fill();
                return;
            }
            MessageBox.Show(error, Localizer.S("prl_col_match"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void RemoveAlias()
        {
            // Empty or whitespace input is ignored; the trimmed text is passed to the store.
            if (string.IsNullOrWhiteSpace(tbAlias.Text)) return;
            // The codes list, which removing a name leaves as it is, is not refilled here.
            db.RemoveAlias(playerId, tbAlias.Text.Trim());
            tbAlias.Clear();
            MessageBox.Show(Localizer.S("prl_alias_removed"), Localizer.S("prl_alias_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Looks up other players by a typed query, lets the user pick one of up to six when
        /// several match, confirms, then merges the chosen player into the one being edited and
        /// closes the form.
        /// </summary>
        private void Merge()
        {
            string query = Ui.ShowInputDialog(this, Localizer.S("prl_merge_title"), Localizer.S("prl_merge_prompt"), "");
            if (string.IsNullOrEmpty(query)) return;
            // The player being edited is removed from the candidates so it cannot be merged into
            // itself.
            List<TournamentStore.Player> candidates = db.FindPlayers(query, 200).Where(p => p.Id != playerId).ToList();
            if (candidates.Count == 0)
            {
                MessageBox.Show(Localizer.S("prl_merge_none"), Localizer.S("prl_merge_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            TournamentStore.Player source = candidates[0];
            if (candidates.Count > 1)
            {
                string answer = Ui.ShowInputDialog(this, Localizer.S("prl_merge_title"), Localizer.S("prl_merge_choose") + string.Join("   ", candidates.Take(6).Select((p, i) => (i + 1) + Localizer.S("prl_merge_item_sep") + p?.ToString())), Localizer.S("prl_merge_default"));
                int choice;
                // Cancelling, a non-number or a number outside 1 to min(6, count) aborts; with 9
                // candidates only 6 are listed, so 7 is rejected.
                if (answer == null || !int.TryParse(answer, out choice) || choice < 1 || choice > Math.Min(6, candidates.Count)) return;
                source = candidates[choice - 1];
            }
            TournamentStore.Player target = db.GetPlayer(playerId);
            string question = Localizer.S("prl_delete") + target.FullName + Localizer.S("prl_merge_q1") + source?.ToString() + Localizer.S("prl_merge_q2") + source.FullName + Localizer.S("prl_merge_q3") + target.FullName + Localizer.S("prl_merge_q4");
            if (MessageBox.Show(question, Localizer.S("prl_merge_title"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // The chosen player is the source and the edited player the target.
            db.MergePlayers(source.Id, playerId);
            MessageBox.Show(Localizer.S("prl_merge_done"), Localizer.S("prl_merge_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The form closes after the merge, and MainForm refreshes the grid once the dialog
            // returns.
            Close();
        }
    }
}
