/*
 * Dialog that validates a database on a background task when first shown and on each reload, then
 * lists the report's findings in a read-only grid under a coloured status line. The constructor
 * builds the dark layout and wires the buttons. LoadReportAsync runs DataValidator.Validate off
 * the UI thread, stores the result as DataValidator.CurrentReport and passes it to ShowReport. The
 * close button ends the dialog with Cancel; the optional proceed button ends it with Yes, but only
 * after a second confirmation.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelnoLin;
using StringTables;

namespace App
{
    public class ResultsForm : Form
    {
        private static readonly Color DarkBack = Color.FromArgb(15, 23, 42);

        private static readonly Color PanelBack = Color.FromArgb(30, 41, 59);

        private static readonly Color TextColor = Color.FromArgb(226, 232, 240);

        /// <summary>
        /// Passed to DataValidator.Validate on every load and fixed for the form's lifetime.
        /// </summary>
        private readonly string databasePath;

        private readonly DataGridView grid = new DataGridView();

        private readonly Label statusLabel = new Label();

        private readonly Label hintLabel = new Label();

        private readonly Button reloadButton = new Button();

        private readonly Button closeButton = new Button();

        private readonly Button proceedButton = new Button();

        /// <summary>
        /// A null or empty proceedText hides the proceed button, so the only button that closes the
        /// dialog is the Cancel one.
        /// </summary>
        public ResultsForm(string databasePath, string proceedText = null)
        {
            this.databasePath = databasePath;
            Text = StringTable.hV();
            base.StartPosition = FormStartPosition.CenterParent;
            base.ClientSize = new Size(980, 560);
            base.MinimumSize = new Size(760, 380);
            base.BackColor = DarkBack;
            base.ForeColor = TextColor;
            base.Font = new Font(StringTable.DL(), 9f);
            statusLabel.Dock = DockStyle.Top;
            statusLabel.Height = 44;
            statusLabel.Padding = new Padding(16, 10, 16, 0);
            statusLabel.Font = new Font(StringTable.DL(), 13f, FontStyle.Bold);
            hintLabel.Dock = DockStyle.Top;
            hintLabel.Height = 36;
            hintLabel.Padding = new Padding(16, 0, 16, 0);
            hintLabel.ForeColor = Color.FromArgb(148, 163, 184);
            hintLabel.Text = StringTable.pF();
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BackgroundColor = DarkBack;
            grid.BorderStyle = BorderStyle.None;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = PanelBack;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(196, 181, 253);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(StringTable.DL(), 9f, FontStyle.Bold);
            grid.DefaultCellStyle.BackColor = DarkBack;
            grid.DefaultCellStyle.ForeColor = TextColor;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(124, 58, 237);
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.GridColor = Color.FromArgb(51, 65, 85);
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            grid.Columns.Add(StringTable.kK(), StringTable.kk());
            grid.Columns.Add(StringTable.kd(), StringTable.kE());
            grid.Columns.Add(StringTable.ke(), StringTable.kF());
            grid.Columns.Add(StringTable.kf(), StringTable.kG());
            grid.Columns.Add(StringTable.pf(), StringTable.pG());
            grid.Columns[StringTable.kK()].Width = 70;
            grid.Columns[StringTable.kd()].Width = 55;
            grid.Columns[StringTable.ke()].Width = 45;
            grid.Columns[StringTable.kf()].Width = 50;
            grid.Columns[StringTable.pf()].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // The panel docks to the bottom, so its initial width is overridden by the layout.
            Panel panel = new Panel
            {
                Dock = DockStyle.Bottom,
                Width = base.ClientSize.Width,
                Height = 52,
                BackColor = PanelBack
            };
            reloadButton.Text = StringTable.pg();
            closeButton.Text = StringTable.km();
            Button[] buttons = new Button[3] { reloadButton, closeButton, proceedButton };
            foreach (Button button in buttons)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.BackColor = Color.FromArgb(51, 65, 85);
                button.ForeColor = TextColor;
                button.Height = 32;
                button.Top = 10;
            }
            reloadButton.Left = 16;
            reloadButton.Width = 100;
            closeButton.Width = 100;
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The right-anchored buttons are placed from the initial 980-pixel client width: close
            // at 980 - 116 = 864 and proceed at 980 - 116 - 12 - 300 = 552, leaving a 12-pixel
            // gap. The anchors keep these distances from the right edge on resize.
            closeButton.Left = base.ClientSize.Width - 116;
            proceedButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            proceedButton.Width = 300;
            proceedButton.Left = base.ClientSize.Width - 116 - 12 - 300;
            proceedButton.BackColor = Color.FromArgb(153, 27, 27);
            proceedButton.Visible = !string.IsNullOrEmpty(proceedText);
            proceedButton.Text = proceedText ?? StringTable.R();
            panel.Controls.Add(reloadButton);
            panel.Controls.Add(proceedButton);
            panel.Controls.Add(closeButton);
            // Reload and the Shown handler both call LoadReportAsync; reload is disabled while a
            // load runs, so the button cannot start an overlapping one.
            reloadButton.Click += async delegate
            {
                await LoadReportAsync();
            };
            closeButton.Click += delegate
            {
                base.DialogResult = DialogResult.Cancel;
                Close();
            };
            proceedButton.Click += delegate
            {
                // The confirmation defaults to its second button (No), so pressing Enter does not
                // proceed; only Yes sets DialogResult.Yes.
                if (MessageBox.Show(StringTable.pj(), StringTable.pK(), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    base.DialogResult = DialogResult.Yes;
                    Close();
                }
            };
            // The fill control is added first: docking is laid out in reverse z-order, so the
            // status label ends up topmost, the hint sits below it, the panel sits at the bottom
            // and the grid fills the rest.
            base.Controls.Add(grid);
            base.Controls.Add(panel);
            base.Controls.Add(hintLabel);
            base.Controls.Add(statusLabel);
            Shown += async delegate
            {
                await LoadReportAsync();
            };
        }

        /// <summary>
        /// Validation runs on a thread-pool task, and the continuation resumes on the UI thread
        /// from which the handler started, so the control updates after the await run there. If the
        /// form was disposed during the run, the report is dropped and neither CurrentReport nor
        /// the grid is touched.
        /// </summary>
        private async Task LoadReportAsync()
        {
            reloadButton.Enabled = false;
            statusLabel.ForeColor = TextColor;
            statusLabel.Text = StringTable.sE();
            ValidationReport report = await Task.Run(() => DataValidator.Validate(databasePath));
            if (!base.IsDisposed)
            {
                DataValidator.CurrentReport = report;
                ShowReport(report);
                reloadButton.Enabled = true;
            }
        }

        /// <summary>
        /// A failed report shows its error message in amber over an emptied grid. Otherwise each
        /// finding becomes a row: severity 0 gets the first label and a red tint, any other
        /// severity the second label and yellow, and row, column or length show blank when zero or
        /// less.
        /// </summary>
        private void ShowReport(ValidationReport report)
        {
            grid.Rows.Clear();
            if (!report.Succeeded)
            {
                statusLabel.ForeColor = Color.FromArgb(251, 191, 36);
                statusLabel.Text = StringTable.kn() + report.ErrorMessage;
                return;
            }
            foreach (Finding item in report.Findings)
            {
                int rowIndex = grid.Rows.Add(((int)item.Severity == 0) ? StringTable.ph() : StringTable.pH(), (item.Row > 0) ? item.Row.ToString() : StringTable.R(), (item.Column > 0) ? item.Column.ToString() : StringTable.R(), (item.Length > 0) ? item.Length.ToString() : StringTable.R(), item.Message);
                grid.Rows[rowIndex].DefaultCellStyle.ForeColor = (((int)item.Severity == 0) ? Color.FromArgb(252, 165, 165) : Color.FromArgb(253, 224, 71));
            }
            string countsText = report.RecordCount.ToString() + StringTable.EW() + report.ValidRowCount.ToString() + StringTable.pI();
            // The status is green with the counts when there are no findings. Otherwise it is red
            // if any errors exist and yellow if there are only warnings; for example 2 errors and
            // 1 warning give a red line built from the error prefix, 2, 1 and the record and
            // valid-row counts.
            if (report.Findings.Count == 0)
            {
                statusLabel.ForeColor = Color.FromArgb(134, 239, 172);
                statusLabel.Text = StringTable.pi() + countsText;
                return;
            }
            statusLabel.ForeColor = ((report.ErrorCount() > 0) ? Color.FromArgb(252, 165, 165) : Color.FromArgb(253, 224, 71));
            statusLabel.Text = ((report.ErrorCount() > 0) ? StringTable.ht() : StringTable.q()) + report.ErrorCount() + StringTable.hU() + report.WarningCount + StringTable.pJ() + countsText;
        }
    }
}
