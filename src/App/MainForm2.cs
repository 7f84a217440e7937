/*
 * Shows a read-only standings grid that merges participants across the result tables loaded by
 * frmMain, with a boards and percentage column pair per table plus an overall count and total. A
 * five-second timer calls RefreshRows, which reloads the tables, rewrites the header label,
 * rebuilds the columns only when the table count changes and recreates all rows. Top-panel
 * controls toggle frmMain.IsLoaded, force an immediate reload, copy the grid as text, or clear
 * frmMain.SelectedFiles and close the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VelnoLin;
using StringTables;

namespace App
{
    public class MainForm2 : Form
    {
        private static MainForm2 instance;
        public static MainForm2 GetCurrent() { return instance; } private static void SetCurrent(MainForm2 value) { instance = value; }

        private readonly DataGridView grid = new DataGridView();
        private readonly Label lblInfo = new Label();
        private readonly CheckBox chkLoaded = new CheckBox();
        private readonly Timer timer = new Timer();
        /// <summary>
        /// Holds the table count the columns were last built for. Since a count is never negative,
        /// -1 makes the first successful RefreshRows build them.
        /// </summary>
        private int lastTableCount = -1;

        private static readonly Color BgDark = Color.FromArgb(15, 23, 42);
        private static readonly Color PanelBg = Color.FromArgb(30, 41, 59);
        private static readonly Color TextMain = Color.FromArgb(226, 232, 240);
        private static readonly Color Caption = Color.FromArgb(56, 189, 248);

        public MainForm2()
        {
            SetCurrent(this);
            Text = StringTable.pr();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1100, 640);
            BackColor = BgDark;
            ForeColor = TextMain;
            Font = new Font(StringTable.DL(), 9f);

            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = PanelBg, Padding = new Padding(12, 8, 12, 8) };
            lblInfo.AutoSize = false;
            lblInfo.Dock = DockStyle.Top;
            lblInfo.Height = 34;
            lblInfo.ForeColor = TextMain;
            lblInfo.Text = StringTable.pS();
            chkLoaded.Text = StringTable.ps();
            chkLoaded.AutoSize = true;
            chkLoaded.Location = new Point(0, 44);
            chkLoaded.ForeColor = TextMain;
            // The checkbox starts from the static frmMain.IsLoaded and writes back and logs on
            // each change. It is not resynced if IsLoaded changes elsewhere.
            chkLoaded.Checked = frmMain.IsLoaded;
            chkLoaded.CheckedChanged += (s, e) =>
            {
                frmMain.IsLoaded = chkLoaded.Checked;
                frmMain.GetInstance()?.AppendLog(chkLoaded.Checked ? StringTable.QE() : StringTable.Qd());
            };
            var btnRefresh = CreateButton(StringTable.pT(), 420, 44);
            // Unlike the timer path, this calls frmMain.ClearCache before RefreshRows.
            btnRefresh.Click += (s, e) => { frmMain.ClearCache(); RefreshRows(); };
            var btnClear = CreateButton(StringTable.pt(), 540, 44);
            btnClear.Width = 190;
            btnClear.Click += (s, e) => ClearSelection();
            var btnCopy = CreateButton(StringTable.pU(), 740, 44);
            btnCopy.Width = 150;
            btnCopy.Click += (s, e) => CopyTable();
            pnlTop.Controls.Add(chkLoaded);
            pnlTop.Controls.Add(btnRefresh);
            pnlTop.Controls.Add(btnClear);
            pnlTop.Controls.Add(btnCopy);
            pnlTop.Controls.Add(lblInfo);

            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BackgroundColor = BgDark;
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = PanelBg;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Caption;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(StringTable.DL(), 9f, FontStyle.Bold);
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 30;
            grid.DefaultCellStyle.BackColor = BgDark;
            grid.DefaultCellStyle.ForeColor = TextMain;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(51, 65, 85);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.GridColor = Color.FromArgb(51, 65, 85);

            Controls.Add(grid);
            Controls.Add(pnlTop);

            timer.Interval = 5000;
            timer.Tick += (s, e) => RefreshRows();
            timer.Start();
            FormClosed += (s, e) => { timer.Stop(); SetCurrent(null); };

            RefreshRows();
        }

        /// <summary>
        /// Gives every top-panel button the same style, placed absolutely at (x, y) with a 110 by
        /// 26 size that callers widen where needed.
        /// </summary>
        private Button CreateButton(string text, int x, int y)
        {
            return new Button { Text = text, Location = new Point(x, y), Size = new Size(110, 26), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(51, 65, 85), ForeColor = TextMain, UseVisualStyleBackColor = false };
        }

        /// <summary>
        /// With no tables it returns before touching the label or grid, which keep their previous
        /// content. An exception puts pv() plus the message in the label and leaves the grid as far
        /// as it got.
        /// </summary>
        public void RefreshRows()
        {
            try
            {
                var tables = frmMain.LoadEntries();
                if (tables.Count == 0) return;
                // Numbers each table from 1 and shows its Venue, or l() when Venue is empty. The
                // last table gets the same pZ() marker that BuildColumns adds to its header.
                lblInfo.Text = StringTable.pu() + string.Join(StringTable.pV(), tables.Select((t, i) =>
                    string.Format(StringTable.se(), i + 1, string.IsNullOrEmpty(t.Venue) ? StringTable.l() : t.Venue)
                    + (i == tables.Count - 1 ? StringTable.pZ() : StringTable.R())));
                var groups = Importer.MergeParticipants(tables);
                // Headers depend only on table positions, so an unchanged count keeps the existing
                // columns and their widths.
                if (lastTableCount != tables.Count)
                {
                    BuildColumns(tables);
                    lastTableCount = tables.Count;
                }
                // Saved before Rows.Clear and restored only if that row index still exists after
                // the rebuild.
                var ilkGorunenSatir = grid.FirstDisplayedScrollingRowIndex;
                grid.Rows.Clear();
                foreach (var group in groups)
                {
                    // Cell order must match BuildColumns: three fixed columns, then a boards and
                    // percentage pair per table, then count and total. A null entry (participant
                    // absent from that table) fills both cells with a placeholder.
                    var values = new List<object> { group.Rank, group.DisplayName(), group.Label };
                    foreach (var entry in group.Entries)
                    {
                        values.Add(entry == null ? StringTable.Dj() : entry.BoardsPlayed.ToString());
                        values.Add(entry == null ? StringTable.Dj() : entry.Percentage().ToString(StringTable.FD()));
                    }
                    values.Add(group.BoardsPlayed.ToString());
                    values.Add(group.Percentage().ToString(StringTable.FD()));
                    grid.Rows.Add(values.ToArray());
                }
                if (ilkGorunenSatir >= 0 && ilkGorunenSatir < grid.Rows.Count)
                    grid.FirstDisplayedScrollingRowIndex = ilkGorunenSatir;
            }
            catch (Exception ex)
            {
                lblInfo.Text = StringTable.pv() + ex.Message;
            }
        }

        /// <summary>
        /// Builds three fixed columns, then a boards and a percentage column per table, then two
        /// totals; for example, 3 tables give 3 + 2×3 + 2 = 11 columns. Appending the index i to
        /// each prefix keeps every pair's names unique.
        /// </summary>
        private void BuildColumns(List<ResultSet> tables)
        {
            grid.Columns.Clear();
            grid.Columns.Add(StringTable.pW(), StringTable.pw());
            grid.Columns.Add(StringTable.MC(), StringTable.pX());
            grid.Columns.Add(StringTable.px(), StringTable.pY());
            for (int i = 0; i < tables.Count; i++)
            {
                var header = string.Format(StringTable.py(), i + 1);
                if (i == tables.Count - 1)
                    header += StringTable.pZ();
                // Each header holds two lines joined by Environment.NewLine; CopyTable replaces
                // that newline when exporting.
                grid.Columns.Add(StringTable.kf() + i.ToString(), header + Environment.NewLine + StringTable.kG());
                grid.Columns.Add(StringTable.pz() + i.ToString(), header + Environment.NewLine + StringTable.ep());
            }
            grid.Columns.Add(StringTable.QA(), StringTable.Qa());
            grid.Columns.Add(StringTable.QB(), StringTable.Qb());
            grid.Columns[StringTable.pW()].Width = 50;
            grid.Columns[StringTable.MC()].Width = 90;
            grid.Columns[StringTable.px()].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns[StringTable.QB()].DefaultCellStyle.Font = new Font(StringTable.DL(), 10f, FontStyle.Bold);
            grid.Columns[StringTable.QB()].DefaultCellStyle.ForeColor = Color.FromArgb(250, 204, 21);
            // Centres every column except px and caps it at 90 pixels, with QA exempt from the
            // cap. A column left at the default width of 100 becomes 90, while MC, already 90, is
            // unchanged.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (column.Name == StringTable.px()) continue;
                column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                if (column.Width > 90 && column.Name != StringTable.QA())
                    column.Width = 90;
            }
        }

        /// <summary>
        /// Writes one header line and then one line per row, with cells joined by QC(). Header
        /// newlines become r() so each header stays on one line, and null cell values become R().
        /// </summary>
        private void CopyTable()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(string.Join(StringTable.QC(), grid.Columns.Cast<DataGridViewColumn>()
                    .Select(c => c.HeaderText.Replace(Environment.NewLine, StringTable.r()))));
                foreach (DataGridViewRow row in grid.Rows)
                {
                    sb.AppendLine(string.Join(StringTable.QC(), row.Cells.Cast<DataGridViewCell>()
                        .Select(c => c.Value?.ToString() ?? StringTable.R())));
                }
                Clipboard.SetText(sb.ToString());
                frmMain.GetInstance()?.AppendLog(StringTable.Qc());
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.QD() + ex.Message);
            }
        }

        /// <summary>
        /// Any answer but Yes changes nothing. On Yes, Close also stops the timer and clears the
        /// instance through the FormClosed handler.
        /// </summary>
        private void ClearSelection()
        {
            if (MessageBox.Show(StringTable.Qe(), StringTable.QF(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            frmMain.SelectedFiles.Clear();
            frmMain.ClearCache();
            frmMain.GetInstance()?.AppendLog(StringTable.Qf());
            Close();
        }
    }
}
