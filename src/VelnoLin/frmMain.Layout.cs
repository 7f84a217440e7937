/*
 * Builds the main window in code, holds the window's button handlers and keeps session state that
 * the rest of the program reads through public static fields. BuildLayout creates and styles every
 * grid, button, box and label at fixed positions and attaches their Click handlers.
 * InitializeOverlay must run after it, because the status panel is placed from the final positions
 * of serverButton and deleteRowButton. InitializeTimers then starts periodic validation and a
 * five-minute background backup. Most handlers hand off to validation, FileBackup, the results,
 * licence and registry windows, or to Bridge.BoardScorer, whose board outputs are written beside
 * each chosen file and copied to the web folder. The static session fields drive the countdown
 * that UpdateOverlay redraws each second.
 */
using App;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace VelnoLin
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Null until a session is started; while it has no value UpdateOverlay shows the
        /// not-started text, otherwise it counts whole seconds elapsed since this moment.
        /// </summary>
        public static DateTime? SessionStart = null;
        /// <summary>
        /// Length of the playing countdown in seconds, read by UpdateOverlay while IsStopped is
        /// false; 900 is 15 minutes, so 300 seconds after SessionStart the overlay shows 10:00.
        /// </summary>
        public static int SessionSeconds = 900;
        public static int MinutesPerBoard = 7;
        public static int BoardOffset = 30;
        public static bool AutoRun = true;
        public static string ClubCode = StringTables.StringTable.R();
        public static bool AutoStartEnabled = true;
        /// <summary>
        /// When true, UpdateOverlay counts down ExtensionCount minutes instead of SessionSeconds
        /// and uses the break format; it takes precedence over IsOvertime.
        /// </summary>
        public static bool IsStopped = false;
        /// <summary>
        /// Only picks the overtime text format, and only while IsStopped is false; the
        /// remaining-time arithmetic is the same as for normal play.
        /// </summary>
        public static bool IsOvertime = false;
        /// <summary>
        /// UpdateOverlay reads this as minutes: the default 5 gives a 300-second countdown while
        /// stopped.
        /// </summary>
        public static int ExtensionCount = 5;
        /// <summary>
        /// Paths of result files added through OnAddResultFilesClick; duplicates are skipped by
        /// exact string equality of the full path, and nothing in this part of the class removes
        /// entries.
        /// </summary>
        public static List<string> SelectedFiles = new List<string>();
        public static bool IsLoaded = true;
        /// <summary>
        /// Static, so one cache of result sets, keyed by string, is shared by every instance of the
        /// form.
        /// </summary>
        private static readonly Dictionary<string, App.ResultSet> fileCache = new Dictionary<string, App.ResultSet>();

        /// <summary>
        /// Handler attached to validateButton in BuildLayout.
        /// </summary>
        private void OnValidateClick(object sender, EventArgs e)
        {
            // The button wiring is done elsewhere; this handler only hands off to StartValidation.
            StartValidation();
        }

        /// <summary>
        /// Attached to copyButton; runs the backup on the UI thread and, unlike the timed backup in
        /// InitializeTimers, does not consult isBusy, so the window waits until BackupFile returns.
        /// </summary>
        private void OnBackupClick(object sender, EventArgs e)
        {
            // The path is read straight from filePathBox, so whatever text is in the box at that
            // moment is what gets copied into the archive folder from the settings; the final true
            // is the same flag the timed backup passes.
            global::App.FileBackup.BackupFile(filePathBox.Text, settings.ArchiveFolder, StringTables.StringTable.iT(), true);
        }

        /// <summary>
        /// Attached to mergedResultsButton; takes the same route as the end of
        /// OnAddResultFilesClick.
        /// </summary>
        private void OnMergedResultsClick(object sender, EventArgs e)
        {
            RefreshResults();
        }

        /// <summary>
        /// Drops the cached result files so they are read afresh, then opens the merged results
        /// window, or refreshes it when it is already open.
        /// </summary>
        private void RefreshResults()
        {
            // Clearing first makes the results window read the files again, so changes made to a
            // result file since the last view are picked up.
            ClearCache();
            // When GetCurrent returns a window, its rows are refreshed instead of a second window
            // being opened; a new window gets this form as its owner.
            if (MainForm2.GetCurrent() == null)
                new MainForm2().Show(this);
            else
                MainForm2.GetCurrent().RefreshRows();
        }

        /// <summary>
        /// Adds the chosen session files to SelectedFiles (each once) and shows the merged results.
        /// </summary>
        private void OnAddResultFilesClick(object sender, EventArgs e)
        {
            // The using block disposes the dialog when done; Multiselect lets several result files
            // be added in one pass.
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = StringTables.StringTable.DatabaseFileFilter(), Multiselect = true, Title = StringTables.StringTable.ResultFilesTitle() })
            {
                // Called before ShowDialog so the folder it sets on the dialog applies when the
                // dialog opens.
                ApplyDialogFolder(dialog);
                // Cancelling returns before logging and before RefreshResults, leaving
                // SelectedFiles as it was.
                if (dialog.ShowDialog() != DialogResult.OK)
                    return;
                // Example: with SelectedFiles holding A and B, choosing B and C adds only C, so
                // the list ends as A, B, C.
                foreach (string file in dialog.FileNames)
                    if (!SelectedFiles.Contains(file))
                        SelectedFiles.Add(file);
                // The first number is how many files were chosen, duplicates included, and the
                // second the new list size; for the example above that is 2 and 3.
                AppendLog(string.Format(StringTables.StringTable.ResultFilesAddedFormat(), dialog.FileNames.Length, SelectedFiles.Count));
            }
            // Runs after the dialog has been disposed, so the results window never opens on top of
            // the file dialog.
            RefreshResults();
        }

        /// <summary>
        /// Attached to exitButton.
        /// </summary>
        private void OnExitClick(object sender, EventArgs e)
        {
            // Closing the main window ends Application.Run, which ends the program.
            Close();
        }

        /// <summary>
        /// Attached to settingsButton.
        /// </summary>
        private void OnSettingsDialogClick(object sender, EventArgs e)
        {
            ShowSettingsDialog();
        }

        /// <summary>
        /// Attached to reportButton.
        /// </summary>
        private void OnReportClick(object sender, EventArgs e)
        {
            ShowValidationViewer();
        }

        /// <summary>
        /// Opens the server and licence window, or brings the open one to the front.
        /// </summary>
        private void OnLicenseFormClick(object sender, EventArgs e)
        {
            // Show(this) makes the main window the owner, so the licence window stays above it and
            // is closed along with it.
            if (LicenseForm.GetCurrent() == null)
                new LicenseForm().Show(this);
            else
                LicenseForm.GetCurrent().Activate();
        }

        /// <summary>
        /// Opens the player registry over the shared store; session files for its import are
        /// looked for in the data folder and read through ReportBuilder.
        /// </summary>
        private void OnPlayerRegistryClick(object sender, EventArgs e)
        {
            // A null store is handled by the check below rather than by the registry window.
            TournamentStore store = StoreHolder.GetStore();
            // A store that could not be created has already been logged by StoreHolder.
            if (store == null)
            {
                // Only a log line is written; no window opens and no message box appears.
                AppendLog(StringTables.StringTable.RegistryUnavailable());
                return;
            }
            // The folder function reads settings.DataFolder each time it is called, so it sees the
            // value current at that moment; the report function builds a report for a path with
            // mappings loaded from that path and the data folder. ShowDialog blocks until the
            // registry closes, after which using disposes it.
            using (MainForm form = new MainForm(store, null, () => new[] { settings.DataFolder }, path => ReportBuilder.BuildReport(path, null, ReportBuilder.LoadMappings(path, settings.DataFolder))))
                form.ShowDialog(this);
        }

        /// <summary>
        /// Attached to boardFilesButton. For each chosen file it parses the boards, writes a log, a
        /// report and a JSON export beside the file, copies the JSON into the web folder and adds
        /// lines to one summary; a failure in one file is caught and reported, and the loop goes on
        /// with the next.
        /// </summary>
        private void OnOpenFilesClick(object sender, EventArgs e)
        {
            // The dialog is created before the using statement but openDialog is the same object,
            // so it is still disposed when the block ends.
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = StringTables.StringTable.IL();
            dialog.Multiselect = true;
            dialog.Title = StringTables.StringTable.Il();
            using (OpenFileDialog openDialog = dialog)
            {
                // Cancelling, or OK with no file selected, returns without any message box.
                if (openDialog.ShowDialog() != DialogResult.OK || openDialog.FileNames.Length == 0)
                    return;
                StringBuilder report = new StringBuilder();
                // Counts only files that produced sections and got through every write and the web
                // copy.
                int processed = 0;
                // Assigned only after the loop, just before the message box.
                int total;
                foreach (string file in openDialog.FileNames)
                {
                    try
                    {
                        // The extension test is ordinal and ignores case, so the same extension in
                        // upper or lower case takes the same parsing route.
                        bool isEventFile = System.IO.Path.GetExtension(file).Equals(StringTables.StringTable.IM(), StringComparison.OrdinalIgnoreCase);
                        string eventTitle = null;
                        // Only ParseBoardFile can set eventTitle; on the LoadBoards route it stays
                        // null and the title falls back to the file's base name.
                        List<Bridge.ReportSection> sections = isEventFile ? Bridge.BoardScorer.ParseBoardFile(file, out eventTitle) : Bridge.BoardScorer.LoadBoards(file);
                        // A file with no sections gets one summary line, writes nothing and counts
                        // neither as processed nor as a failure.
                        if (sections.Count == 0)
                        {
                            report.AppendLine(System.IO.Path.GetFileName(file) + StringTables.StringTable.Im());
                        }
                        else
                        {
                            // All outputs go into the source file's own folder and reuse its base
                            // name with different suffixes, so two chosen files that share a base
                            // name in one folder write to the same output paths.
                            string folder = System.IO.Path.GetDirectoryName(file);
                            string baseName = System.IO.Path.GetFileNameWithoutExtension(file);
                            // The event title from the file wins when it is non-empty; otherwise
                            // the base name is used as the JSON title.
                            string title = string.IsNullOrEmpty(eventTitle) ? baseName : eventTitle;
                            string logPath = System.IO.Path.Combine(folder, baseName + StringTables.StringTable.IN());
                            string reportPath = System.IO.Path.Combine(folder, baseName + StringTables.StringTable.In());
                            string jsonPath = System.IO.Path.Combine(folder, baseName + StringTables.StringTable.IO());
                            Bridge.BoardScorer.WriteBoardLog(sections, logPath, baseName);
                            Bridge.BoardScorer.WriteBoardReport(sections, reportPath);
                            // The count returned by the export is reported on its own line,
                            // separately from sections.Count.
                            int exportedCount = Bridge.BoardScorer.ExportBoardsJson(sections, jsonPath, title);
                            // CreateDirectory does nothing when the folder already exists, so it
                            // can run for every file.
                            Directory.CreateDirectory(settings.GetWebFolder());
                            string webCopyPath = System.IO.Path.Combine(settings.GetWebFolder(), baseName + StringTables.StringTable.IO());
                            // Overwrite is true, so an earlier web copy of the same name is
                            // replaced; if this copy throws, the local log, report and JSON
                            // already exist but the file is reported as failed and not counted.
                            File.Copy(jsonPath, webCopyPath, true);
                            // Incremented only after the web copy succeeded, so processed counts
                            // files that went through every step.
                            processed++;
                            report.AppendLine(System.IO.Path.GetFileName(file) + StringTables.StringTable.Io() + sections.Count.ToString() + StringTables.StringTable.IP());
                            report.AppendLine(StringTables.StringTable.Ip() + logPath);
                            report.AppendLine(StringTables.StringTable.IQ() + reportPath);
                            report.AppendLine(StringTables.StringTable.Iq() + jsonPath);
                            report.AppendLine(StringTables.StringTable.IR() + exportedCount.ToString() + StringTables.StringTable.Ir());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from parsing, writing or copying becomes one summary line
                        // with its message; the loop then continues with the next file.
                        report.AppendLine(System.IO.Path.GetFileName(file) + StringTables.StringTable.IS() + ex.Message);
                    }
                }
                string message = report.ToString();
                string processedText = processed.ToString();
                string separator = StringTables.StringTable.aa();
                {
                    // total is the number of files chosen, empty and failed ones included.
                    total = openDialog.FileNames.Length;
                    // Example: three files with one failing give 2 and 3 in the caption and the
                    // information icon; all three failing give 0 and 3 with the warning icon.
                    MessageBox.Show(message, processedText + separator + total.ToString() + StringTables.StringTable.Is(), MessageBoxButtons.OK, processed > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// disposing is true when called through Dispose rather than from a finalizer; only then
        /// are the managed components released before Form cleans up its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// Builds the whole window in code with fixed pixel positions for a 1318 by 700 client
        /// area. The grid fills the middle, action buttons sit in a top row and a bottom row, and a
        /// right-hand column at x 1159 holds the other buttons. InitializeOverlay depends on the
        /// positions set here.
        /// </summary>
        private void BuildLayout()
        {
            // The four grid styles are created first because the grid's style properties are
            // assigned from them further down.
            DataGridViewCellStyle alternatingRowStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle rowHeaderStyle = new DataGridViewCellStyle();
            // Every control is created before any is configured, so every control field is already
            // set when the handlers are attached below.
            logBox = new TextBox();
            openButton = new Button();
            runButton = new Button();
            filePathBox = new TextBox();
            dataGrid = new DataGridView();
            editScoreButton = new Button();
            scoresViewButton = new Button();
            reloadScoresButton = new Button();
            refreshScoresButton = new Button();
            fillMissingButton = new Button();
            filterBox = new ComboBox();
            statusLabel = new Label();
            saveChangesButton = new Button();
            deleteRowButton = new Button();
            startRoundButton = new Button();
            aboutButton = new Button();
            extraTimeButton = new Button();
            editButton = new Button();
            fileNameLabel = new Label();
            mergedResultsButton = new Button();
            boardFilesButton = new Button();
            browseButton2 = new Button();
            copyButton = new Button();
            serverButton = new Button();
            exitButton = new Button();
            importButton = new Button();
            validateButton = new Button();
            settingsButton = new Button();
            reportButton = new Button();
            ((ISupportInitialize)dataGrid).BeginInit();
            SuspendLayout();
            // One dark palette recurs: (15,23,42) page background, (30,41,59) inputs and headers,
            // (51,65,85) buttons, (248,250,252) main text, (148,163,184) muted text and
            // (56,189,248) accent.
            logBox.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            logBox.BorderStyle = BorderStyle.FixedSingle;
            logBox.Font = new Font(StringTables.StringTable.DL(), 9f);
            logBox.ForeColor = System.Drawing.Color.FromArgb(148, 163, 184);
            // Bottom strip under the bottom button row; its 1282-pixel width ends at x 1294, level
            // with the right edge of the right-hand column.
            logBox.Location = new Point(12, 612);
            logBox.Multiline = true;
            logBox.Name = StringTables.StringTable.IT();
            logBox.ReadOnly = true;
            logBox.Size = new Size(1282, 40);
            logBox.TabIndex = 1;
            openButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            openButton.FlatAppearance.BorderSize = 0;
            openButton.FlatStyle = FlatStyle.Flat;
            openButton.Font = new Font(StringTables.StringTable.DL(), 9.5f, FontStyle.Bold);
            openButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            openButton.Location = new Point(12, 12);
            openButton.Name = StringTables.StringTable.It();
            openButton.Size = new Size(155, 26);
            openButton.TabIndex = 2;
            openButton.Text = StringTables.StringTable.IU();
            openButton.UseVisualStyleBackColor = false;
            // The top row starts with openButton at the left, followed by filePathBox.
            openButton.Click += new EventHandler(OnOpenClick);
            runButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            runButton.FlatAppearance.BorderSize = 0;
            runButton.FlatStyle = FlatStyle.Flat;
            runButton.Font = new Font(StringTables.StringTable.DL(), 9.5f, FontStyle.Bold);
            runButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            // 80 pixels tall, so with startRoundButton it spans both top rows between the path box
            // and the orange buttons.
            runButton.Location = new Point(743, 4);
            runButton.Name = StringTables.StringTable.Iu();
            runButton.Size = new Size(155, 80);
            runButton.TabIndex = 3;
            runButton.Text = StringTables.StringTable.IV();
            runButton.UseVisualStyleBackColor = false;
            runButton.Click += new EventHandler(this.OnNewSessionClick);
            // Editable text; the manual and timed backups copy whatever path is in this box.
            filePathBox.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            filePathBox.BorderStyle = BorderStyle.FixedSingle;
            filePathBox.Font = new Font(StringTables.StringTable.DL(), 9f);
            filePathBox.ForeColor = System.Drawing.Color.FromArgb(148, 163, 184);
            filePathBox.Location = new Point(173, 14);
            filePathBox.Name = StringTables.StringTable.dn();
            filePathBox.Size = new Size(564, 23);
            filePathBox.TabIndex = 3;
            // Alternate rows are one shade darker than normal cells, giving the striped look.
            alternatingRowStyle.BackColor = System.Drawing.Color.FromArgb(24, 33, 48);
            dataGrid.AlternatingRowsDefaultCellStyle = alternatingRowStyle;
            dataGrid.BackgroundColor = System.Drawing.Color.FromArgb(15, 23, 42);
            headerStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            headerStyle.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            headerStyle.Font = new Font(StringTables.StringTable.DL(), 9f);
            // Header text uses the accent colour, and the selection colours match the normal ones
            // so a selected header looks unchanged.
            headerStyle.ForeColor = System.Drawing.Color.FromArgb(56, 189, 248);
            headerStyle.SelectionBackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            headerStyle.SelectionForeColor = System.Drawing.Color.FromArgb(56, 189, 248);
            headerStyle.WrapMode = DataGridViewTriState.True;
            dataGrid.ColumnHeadersDefaultCellStyle = headerStyle;
            dataGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            cellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            cellStyle.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            cellStyle.Font = new Font(StringTables.StringTable.DL(), 9f);
            cellStyle.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            // Selected cells invert the palette, showing dark text on the accent colour.
            cellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(56, 189, 248);
            cellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(15, 23, 42);
            cellStyle.WrapMode = DataGridViewTriState.False;
            dataGrid.DefaultCellStyle = cellStyle;
            // Must be false for the custom header colours above to show; with visual styles on,
            // the system theme draws the headers and ignores those colours.
            dataGrid.EnableHeadersVisualStyles = false;
            dataGrid.GridColor = System.Drawing.Color.FromArgb(51, 65, 85);
            // At x -1 the grid's left border sits just outside the client area; its 1154-pixel
            // width ends before the right-hand column at x 1159.
            dataGrid.Location = new Point(-1, 102);
            dataGrid.Name = StringTables.StringTable.Iv();
            rowHeaderStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            rowHeaderStyle.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            rowHeaderStyle.Font = new Font(StringTables.StringTable.DL(), 9f);
            rowHeaderStyle.ForeColor = System.Drawing.Color.FromArgb(148, 163, 184);
            rowHeaderStyle.SelectionBackColor = SystemColors.Highlight;
            rowHeaderStyle.SelectionForeColor = SystemColors.HighlightText;
            rowHeaderStyle.WrapMode = DataGridViewTriState.True;
            dataGrid.RowHeadersDefaultCellStyle = rowHeaderStyle;
            dataGrid.Size = new Size(1154, 472);
            dataGrid.TabIndex = 5;
            // Two grid handlers are attached: one for clicks on cell content and one for double
            // clicks on a cell.
            dataGrid.CellContentClick += new DataGridViewCellEventHandler(this.OnCellContentClick);
            dataGrid.CellDoubleClick += new DataGridViewCellEventHandler(OnCellDoubleClick);
            editScoreButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            editScoreButton.FlatAppearance.BorderSize = 0;
            editScoreButton.FlatStyle = FlatStyle.Flat;
            editScoreButton.Font = new Font(StringTables.StringTable.DL(), 9.5f, FontStyle.Bold);
            editScoreButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            editScoreButton.Location = new Point(479, 48);
            editScoreButton.Name = StringTables.StringTable.IW();
            editScoreButton.Size = new Size(130, 36);
            editScoreButton.TabIndex = 6;
            editScoreButton.Text = StringTables.StringTable.Iw();
            editScoreButton.UseVisualStyleBackColor = false;
            // Second top row: edit, settings and the orange button share y 48, under the path box.
            editScoreButton.Click += new EventHandler(OpenRecordEditor);
            scoresViewButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            scoresViewButton.FlatAppearance.BorderSize = 0;
            scoresViewButton.FlatStyle = FlatStyle.Flat;
            scoresViewButton.Font = new Font(StringTables.StringTable.DL(), 9f);
            scoresViewButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            // Bottom button row, between the grid's bottom edge and the log box.
            scoresViewButton.Location = new Point(610, 580);
            scoresViewButton.Name = StringTables.StringTable.IX();
            scoresViewButton.Size = new Size(127, 26);
            scoresViewButton.TabIndex = 8;
            scoresViewButton.Text = StringTables.StringTable.Ix();
            scoresViewButton.UseVisualStyleBackColor = false;
            scoresViewButton.Click += new EventHandler(this.RefreshRecords);
            reloadScoresButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            reloadScoresButton.FlatAppearance.BorderSize = 0;
            reloadScoresButton.FlatStyle = FlatStyle.Flat;
            reloadScoresButton.Font = new Font(StringTables.StringTable.DL(), 9f);
            reloadScoresButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            reloadScoresButton.Location = new Point(743, 579);
            reloadScoresButton.Name = StringTables.StringTable.IY();
            reloadScoresButton.Size = new Size(100, 26);
            reloadScoresButton.TabIndex = 9;
            reloadScoresButton.Text = StringTables.StringTable.Iy();
            reloadScoresButton.UseVisualStyleBackColor = false;
            reloadScoresButton.Click += new EventHandler(ReloadFilter);
            refreshScoresButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            refreshScoresButton.FlatAppearance.BorderSize = 0;
            refreshScoresButton.FlatStyle = FlatStyle.Flat;
            refreshScoresButton.Font = new Font(StringTables.StringTable.DL(), 9f);
            refreshScoresButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            refreshScoresButton.Location = new Point(859, 580);
            refreshScoresButton.Name = StringTables.StringTable.IZ();
            refreshScoresButton.Size = new Size(109, 26);
            refreshScoresButton.TabIndex = 10;
            refreshScoresButton.Text = StringTables.StringTable.Iz();
            refreshScoresButton.UseVisualStyleBackColor = false;
            refreshScoresButton.Click += new EventHandler(ReloadRecords);
            fillMissingButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            fillMissingButton.FlatAppearance.BorderSize = 0;
            fillMissingButton.FlatStyle = FlatStyle.Flat;
            fillMissingButton.Font = new Font(StringTables.StringTable.DL(), 9f);
            fillMissingButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            // Right-hand column button, placed below the report button.
            fillMissingButton.Location = new Point(1159, 316);
            fillMissingButton.Name = StringTables.StringTable.iA();
            fillMissingButton.Size = new Size(135, 44);
            fillMissingButton.TabIndex = 11;
            fillMissingButton.Text = StringTables.StringTable.ia();
            fillMissingButton.UseVisualStyleBackColor = false;
            fillMissingButton.Click += new EventHandler(FillMissingScores);
            // No handler is attached to filterBox in this method.
            filterBox.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
            filterBox.FlatStyle = FlatStyle.Flat;
            filterBox.Font = new Font(StringTables.StringTable.DL(), 9f);
            filterBox.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            filterBox.FormattingEnabled = true;
            filterBox.Location = new Point(221, 582);
            filterBox.Name = StringTables.StringTable.iB();
            filterBox.Size = new Size(243, 23);
            filterBox.TabIndex = 12;
            statusLabel.AutoSize = true;
            statusLabel.Font = new Font(StringTables.StringTable.DL(), 9f);
            statusLabel.ForeColor = System.Drawing.Color.FromArgb(148, 163, 184);
            statusLabel.Location = new Point(141, 585);
            statusLabel.Name = StringTables.StringTable.ib();
            statusLabel.Size = new Size(74, 15);
            statusLabel.TabIndex = 13;
            statusLabel.Text = StringTables.StringTable.iC();
            // The label has its own Click handler in addition to its text.
            statusLabel.Click += new EventHandler(OnStatusLabelClick);
            // The save button alone uses the accent colour as its background, with dark text on
            // it.
            saveChangesButton.BackColor = System.Drawing.Color.FromArgb(56, 189, 248);
            saveChangesButton.FlatAppearance.BorderSize = 0;
            saveChangesButton.FlatStyle = FlatStyle.Flat;
            saveChangesButton.Font = new Font(StringTables.StringTable.DL(), 9.5f, FontStyle.Bold);
            saveChangesButton.ForeColor = System.Drawing.Color.FromArgb(15, 23, 42);
            saveChangesButton.Location = new Point(974, 579);
            saveChangesButton.Name = StringTables.StringTable.ic();
            saveChangesButton.Size = new Size(179, 26);
            saveChangesButton.TabIndex = 14;
            saveChangesButton.Text = StringTables.StringTable.iD();
            saveChangesButton.UseVisualStyleBackColor = false;
            saveChangesButton.Click += new EventHandler(SaveChanges);
            // Red background; the Top of this button also sets the lower limit of the overlay
            // panel in InitializeOverlay.
            deleteRowButton.BackColor = System.Drawing.Color.FromArgb(185, 28, 28);
            deleteRowButton.FlatAppearance.BorderSize = 0;
            deleteRowButton.FlatStyle = FlatStyle.Flat;
            deleteRowButton.Font = new Font(StringTables.StringTable.DL(), 9.5f, FontStyle.Bold);
            deleteRowButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            deleteRowButton.Location = new Point(1159, 578);
            deleteRowButton.Name = StringTables.StringTable.id();
            deleteRowButton.Size = new Size(135, 26);
            deleteRowButton.TabIndex = 15;
            deleteRowButton.Text = StringTables.StringTable.iE();
            deleteRowButton.UseVisualStyleBackColor = false;
            deleteRowButton.Click += new EventHandler(DeleteSelectedRow);
            startRoundButton.BackColor = System.Drawing.Color.FromArgb(22, 163, 74);
            startRoundButton.FlatAppearance.BorderSize = 0;
            startRoundButton.FlatStyle = FlatStyle.Flat;
            startRoundButton.Font = new Font(StringTables.StringTable.DL(), 15.75f, FontStyle.Bold, GraphicsUnit.Point, (byte)162);
            startRoundButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            startRoundButton.Location = new Point(901, 4);
            startRoundButton.Name = StringTables.StringTable.ie();
            startRoundButton.Size = new Size(124, 80);
            startRoundButton.TabIndex = 16;
            startRoundButton.Text = StringTables.StringTable.iF();
            startRoundButton.UseVisualStyleBackColor = false;
            // startRoundButton starts the session through BeginSession.
            startRoundButton.Click += new EventHandler(BeginSession);
            aboutButton.BackColor = System.Drawing.Color.FromArgb(217, 119, 6);
            aboutButton.FlatAppearance.BorderSize = 0;
            aboutButton.FlatStyle = FlatStyle.Flat;
            aboutButton.Font = new Font(StringTables.StringTable.DL(), 9.75f, FontStyle.Bold, GraphicsUnit.Point, (byte)162);
            aboutButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            aboutButton.Location = new Point(1031, 48);
            aboutButton.Name = StringTables.StringTable.@if();
            aboutButton.Size = new Size(122, 36);
            aboutButton.TabIndex = 17;
            aboutButton.Text = StringTables.StringTable.iG();
            aboutButton.UseVisualStyleBackColor = false;
            extraTimeButton.BackColor = System.Drawing.Color.FromArgb(217, 119, 6);
            extraTimeButton.FlatAppearance.BorderSize = 0;
            extraTimeButton.FlatStyle = FlatStyle.Flat;
            extraTimeButton.Font = new Font(StringTables.StringTable.DL(), 12f, FontStyle.Bold, GraphicsUnit.Point, (byte)162);
            extraTimeButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            extraTimeButton.Location = new Point(1031, 6);
            extraTimeButton.Name = StringTables.StringTable.ig();
            extraTimeButton.Size = new Size(122, 36);
            extraTimeButton.TabIndex = 18;
            extraTimeButton.Text = StringTables.StringTable.iH();
            extraTimeButton.UseVisualStyleBackColor = false;
            // extraTimeButton runs TogglePause.
            extraTimeButton.Click += new EventHandler(TogglePause);
            editButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            editButton.Cursor = Cursors.SizeNS;
            editButton.FlatAppearance.BorderSize = 0;
            editButton.FlatStyle = FlatStyle.Flat;
            editButton.Font = new Font(StringTables.StringTable.DL(), 9.5f, FontStyle.Bold, GraphicsUnit.Point, (byte)162);
            editButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            editButton.Location = new Point(1159, 90);
            editButton.Name = StringTables.StringTable.ih();
            editButton.Size = new Size(135, 35);
            editButton.TabIndex = 19;
            editButton.Text = StringTables.StringTable.iI();
            editButton.UseVisualStyleBackColor = false;
            // editButton runs ImportFromFile.
            editButton.Click += new EventHandler(ImportFromFile);
            fileNameLabel.AutoSize = true;
            fileNameLabel.Font = new Font(StringTables.StringTable.DL(), 15.75f, FontStyle.Bold, GraphicsUnit.Point, (byte)162);
            fileNameLabel.ForeColor = System.Drawing.Color.FromArgb(56, 189, 248);
            fileNameLabel.Location = new Point(12, 46);
            fileNameLabel.Name = StringTables.StringTable.ii();
            fileNameLabel.Size = new Size(73, 30);
            fileNameLabel.TabIndex = 0;
            fileNameLabel.Text = StringTables.StringTable.iJ();
            mergedResultsButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            mergedResultsButton.Cursor = Cursors.SizeNS;
            mergedResultsButton.FlatAppearance.BorderSize = 0;
            mergedResultsButton.FlatStyle = FlatStyle.Flat;
            mergedResultsButton.Font = new Font(StringTables.StringTable.DL(), 12f, FontStyle.Bold, GraphicsUnit.Point, (byte)162);
            mergedResultsButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            mergedResultsButton.Location = new Point(1159, 244);
            mergedResultsButton.Name = StringTables.StringTable.ij();
            mergedResultsButton.Size = new Size(135, 30);
            mergedResultsButton.TabIndex = 20;
            mergedResultsButton.Text = StringTables.StringTable.iK();
            mergedResultsButton.UseVisualStyleBackColor = false;
            // The right-hand column continues downward from exitButton at y 6 through import,
            // edit, board files, add results, backup, merged results and report to fill missing.
            mergedResultsButton.Click += new EventHandler(OnMergedResultsClick);
            boardFilesButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            boardFilesButton.FlatAppearance.BorderSize = 0;
            boardFilesButton.FlatStyle = FlatStyle.Flat;
            boardFilesButton.Font = new Font(StringTables.StringTable.DL(), 10f, FontStyle.Bold, GraphicsUnit.Point, (byte)162);
            boardFilesButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            boardFilesButton.Location = new Point(1159, 131);
            boardFilesButton.Name = StringTables.StringTable.ik();
            boardFilesButton.Size = new Size(135, 35);
            boardFilesButton.TabIndex = 21;
            boardFilesButton.Text = StringTables.StringTable.iL();
            boardFilesButton.UseVisualStyleBackColor = false;
            boardFilesButton.Click += new EventHandler(OnOpenFilesClick);
            browseButton2.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            browseButton2.FlatAppearance.BorderSize = 0;
            browseButton2.FlatStyle = FlatStyle.Flat;
            browseButton2.Font = new Font(StringTables.StringTable.DL(), 9f);
            browseButton2.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            browseButton2.Location = new Point(1159, 172);
            browseButton2.Name = StringTables.StringTable.il();
            browseButton2.Size = new Size(135, 30);
            browseButton2.TabIndex = 22;
            browseButton2.Text = StringTables.StringTable.iM();
            browseButton2.UseVisualStyleBackColor = false;
            // browseButton2 leads to OnAddResultFilesClick.
            browseButton2.Click += new EventHandler(OnAddResultFilesClick);
            copyButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            copyButton.FlatAppearance.BorderSize = 0;
            copyButton.FlatStyle = FlatStyle.Flat;
            copyButton.Font = new Font(StringTables.StringTable.DL(), 9f);
            copyButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            copyButton.Location = new Point(1159, 208);
            copyButton.Name = StringTables.StringTable.im();
            copyButton.Size = new Size(135, 30);
            copyButton.TabIndex = 28;
            copyButton.Text = StringTables.StringTable.iN();
            copyButton.UseVisualStyleBackColor = false;
            // copyButton leads to OnBackupClick.
            copyButton.Click += new EventHandler(OnBackupClick);
            serverButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            serverButton.FlatAppearance.BorderSize = 0;
            serverButton.FlatStyle = FlatStyle.Flat;
            serverButton.Font = new Font(StringTables.StringTable.DL(), 9f);
            serverButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            // The lowest button in the right-hand column; InitializeOverlay places the overlay
            // panel 10 pixels below its bottom edge.
            serverButton.Location = new Point(1159, 390);
            serverButton.Name = StringTables.StringTable.@in();
            serverButton.Size = new Size(135, 30);
            serverButton.TabIndex = 29;
            serverButton.Text = StringTables.StringTable.iO();
            serverButton.UseVisualStyleBackColor = false;
            serverButton.Click += new EventHandler(OnLicenseFormClick);
            exitButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            exitButton.FlatAppearance.BorderSize = 0;
            exitButton.FlatStyle = FlatStyle.Flat;
            exitButton.Font = new Font(StringTables.StringTable.DL(), 9f);
            exitButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            exitButton.Location = new Point(1159, 6);
            exitButton.Name = StringTables.StringTable.io();
            exitButton.Size = new Size(135, 35);
            exitButton.TabIndex = 23;
            exitButton.Text = StringTables.StringTable.IK();
            exitButton.UseVisualStyleBackColor = false;
            exitButton.Click += new EventHandler(OnExitClick);
            importButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            importButton.FlatAppearance.BorderSize = 0;
            importButton.FlatStyle = FlatStyle.Flat;
            importButton.Font = new Font(StringTables.StringTable.DL(), 9f);
            importButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            importButton.Location = new Point(1159, 47);
            importButton.Name = StringTables.StringTable.iP();
            importButton.Size = new Size(135, 37);
            importButton.TabIndex = 24;
            importButton.Text = StringTables.StringTable.ip();
            importButton.UseVisualStyleBackColor = false;
            // importButton opens the player registry.
            importButton.Click += new EventHandler(OnPlayerRegistryClick);
            validateButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            validateButton.FlatAppearance.BorderSize = 0;
            validateButton.FlatStyle = FlatStyle.Flat;
            validateButton.Font = new Font(StringTables.StringTable.DL(), 9f);
            validateButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            validateButton.Location = new Point(12, 579);
            validateButton.Name = StringTables.StringTable.iQ();
            validateButton.Size = new Size(123, 26);
            validateButton.TabIndex = 25;
            validateButton.Text = StringTables.StringTable.IF();
            validateButton.UseVisualStyleBackColor = false;
            validateButton.Click += new EventHandler(OnValidateClick);
            // Purple background marks the settings button apart from the slate-coloured ones.
            settingsButton.BackColor = System.Drawing.Color.FromArgb(124, 58, 237);
            settingsButton.FlatAppearance.BorderSize = 0;
            settingsButton.FlatStyle = FlatStyle.Flat;
            settingsButton.Font = new Font(StringTables.StringTable.DL(), 9f);
            settingsButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            settingsButton.Location = new Point(615, 48);
            settingsButton.Name = StringTables.StringTable.iq();
            settingsButton.Size = new Size(122, 36);
            settingsButton.TabIndex = 26;
            settingsButton.Text = StringTables.StringTable.iR();
            settingsButton.UseVisualStyleBackColor = false;
            settingsButton.Click += new EventHandler(OnSettingsDialogClick);
            reportButton.BackColor = System.Drawing.Color.FromArgb(51, 65, 85);
            reportButton.FlatAppearance.BorderSize = 0;
            reportButton.FlatStyle = FlatStyle.Flat;
            reportButton.Font = new Font(StringTables.StringTable.DL(), 9.5f, FontStyle.Bold);
            reportButton.ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            reportButton.Location = new Point(1159, 280);
            reportButton.Name = StringTables.StringTable.ir();
            reportButton.Size = new Size(135, 30);
            reportButton.TabIndex = 27;
            reportButton.Text = StringTables.StringTable.iS();
            reportButton.UseVisualStyleBackColor = false;
            reportButton.Click += new EventHandler(OnReportClick);
            // These dimensions are the font cell the coordinates above were laid out for; with
            // AutoScaleMode.Font, controls are rescaled by the ratio of the actual font size to 7
            // by 15, so all positions grow together on larger fonts.
            AutoScaleDimensions = new SizeF(7f, 15f);
            AutoScaleMode = AutoScaleMode.Font;
            // Scrollbars appear when the window is smaller than the area its controls cover.
            AutoScroll = true;
            BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
            ClientSize = new Size(1318, 700);
            // Controls added earlier sit in front in the z-order, so where controls overlap, those
            // near the top of this list cover those near the bottom.
            Controls.Add((Control)reportButton);
            Controls.Add((Control)settingsButton);
            Controls.Add((Control)validateButton);
            Controls.Add((Control)importButton);
            Controls.Add((Control)exitButton);
            Controls.Add((Control)browseButton2);
            Controls.Add((Control)serverButton);
            Controls.Add((Control)copyButton);
            Controls.Add((Control)boardFilesButton);
            Controls.Add((Control)mergedResultsButton);
            Controls.Add((Control)editButton);
            Controls.Add((Control)extraTimeButton);
            Controls.Add((Control)aboutButton);
            Controls.Add((Control)startRoundButton);
            Controls.Add((Control)deleteRowButton);
            Controls.Add((Control)saveChangesButton);
            Controls.Add((Control)statusLabel);
            Controls.Add((Control)filterBox);
            Controls.Add((Control)fillMissingButton);
            Controls.Add((Control)refreshScoresButton);
            Controls.Add((Control)reloadScoresButton);
            Controls.Add((Control)scoresViewButton);
            Controls.Add((Control)editScoreButton);
            Controls.Add((Control)dataGrid);
            Controls.Add((Control)filePathBox);
            Controls.Add((Control)openButton);
            Controls.Add((Control)runButton);
            Controls.Add((Control)logBox);
            Controls.Add((Control)fileNameLabel);
            // The form font is set after the controls are added; controls given their own Font
            // above keep it.
            Font = new Font(StringTables.StringTable.DL(), 9f);
            ForeColor = System.Drawing.Color.FromArgb(248, 250, 252);
            Name = StringTables.StringTable.EQ();
            Text = StringTables.StringTable.@is();
            // The Load handler runs once, when the form is first shown.
            Load += new EventHandler(OnLoad);
            ((ISupportInitialize)dataGrid).EndInit();
            // ResumeLayout(false) skips the pending layout pass; PerformLayout then runs exactly
            // one pass with all properties in place.
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Closing handler: once the viewer it tracked has closed, the main window's validation
        /// status is rebuilt from the latest report DataValidator holds.
        /// </summary>
        private void HandleFormClosed(object sender, FormClosedEventArgs e)
        {
            // The viewer reference is cleared before ShowValidationStatus runs, so nothing done in that call
            // reaches the closed viewer through this field.
            activeViewer = null;
            ShowValidationStatus(DataValidator.CurrentReport);
        }

        /// <summary>
        /// Builds the status box in the free space of the right-hand column: round and countdown
        /// (refreshed every second), the last validation result (set by ShowValidationStatus) and a button to the
        /// tables' QR codes.
        /// </summary>
        private void InitializeOverlay()
        {
            // Placed from the (already scaled) right-hand column, between its last button and the
            // bottom row.
            int width = serverButton.Width - 12;
            // Worked at base size: serverButton spans y 390 to 420 and deleteRowButton starts at
            // 578, so the panel sits at (1159, 430) and is 578 - 420 - 20 = 138 high and 135 wide,
            // leaving 10 pixels above the delete button.
            overlayPanel = new Panel { Location = new Point(serverButton.Left, serverButton.Bottom + 10), Size = new Size(serverButton.Width, deleteRowButton.Top - serverButton.Bottom - 20), BackColor = System.Drawing.Color.FromArgb(30, 41, 59) };
            // Inner controls are 123 wide with a 6-pixel left margin; title, round and status
            // lines stack at y 6, 28 and 54.
            overlayTitleLabel = new Label { Location = new Point(6, 6), Size = new Size(width, 20), Font = new Font(StringTables.StringTable.DL(), 9.5f, FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(56, 189, 248) };
            boardLabel = new Label { Location = new Point(6, 28), Size = new Size(width, 24), Font = new Font(StringTables.StringTable.DL(), 12f, FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(248, 250, 252) };
            // Takes the height left between the round line and the button: 138 - 96 = 42 pixels at
            // base size.
            overlayStatusLabel = new Label { Location = new Point(6, 54), Size = new Size(width, overlayPanel.Height - 96), ForeColor = System.Drawing.Color.FromArgb(148, 163, 184) };
            // Placed 36 pixels above the panel's bottom, so the 30-pixel button keeps a 6-pixel
            // margin below it.
            connectButton = new Button { Text = StringTables.StringTable.OverlayQrButton(), Location = new Point(6, overlayPanel.Height - 36), Size = new Size(width, 30), FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(51, 65, 85), ForeColor = System.Drawing.Color.FromArgb(248, 250, 252), UseVisualStyleBackColor = false };
            connectButton.FlatAppearance.BorderSize = 0;
            connectButton.Click += delegate
            {
                // Modal, and disposed as soon as it closes, so a new QR window is built on every
                // click.
                using (QrCatalogForm form = new QrCatalogForm())
                    form.ShowDialog(this);
            };
            overlayPanel.Controls.AddRange(new Control[] { overlayTitleLabel, boardLabel, overlayStatusLabel, connectButton });
            Controls.Add(overlayPanel);
            // Added last, the panel would sit at the back of the z-order, under anything it
            // overlaps; BringToFront puts it on top.
            overlayPanel.BringToFront();
            // This is the Windows Forms timer, so Tick runs on the UI thread and may set label
            // text directly.
            overlayRefreshTimer = new Timer { Interval = 1000 };
            overlayRefreshTimer.Tick += delegate { UpdateOverlay(); };
            overlayRefreshTimer.Start();
            // Called once straight away so the labels are filled before the first one-second tick.
            UpdateOverlay();
        }

        /// <summary>
        /// Shows the dashboard's round and the time left as the dashboard counts it: the round's
        /// SessionSeconds while playing, ExtensionCount minutes while stopped.
        /// </summary>
        private void UpdateOverlay()
        {
            // The round number is shown even before a session starts.
            overlayTitleLabel.Text = string.Format(StringTables.StringTable.OverlayRoundFormat(), DashboardForm.displayedRound);
            // Without a start time there is nothing to count, so the time line shows the
            // not-started text and the status label is left as it is.
            if (!SessionStart.HasValue)
            {
                boardLabel.Text = StringTables.StringTable.OverlayNotStarted();
                return;
            }
            // Example: playing with SessionSeconds 900, started 125.9 seconds ago, gives 900 - 125
            // = 775 after the cast drops the fraction, shown as 12:55; stopped with ExtensionCount
            // 5 and 320 seconds elapsed gives 300 - 320, which Math.Max turns into 0, shown as
            // 0:00.
            int remaining = Math.Max(0, (IsStopped ? ExtensionCount * 60 : SessionSeconds) - (int)(DateTime.Now - SessionStart.Value).TotalSeconds);
            // The format gets whole minutes and leftover seconds; IsStopped picks the break text
            // first, then IsOvertime picks the overtime text, otherwise the playing text is used.
            boardLabel.Text = string.Format(IsStopped ? StringTables.StringTable.OverlayBreakFormat() : (IsOvertime ? StringTables.StringTable.OverlayOvertimeFormat() : StringTables.StringTable.OverlayPlayingFormat()), remaining / 60, remaining % 60);
        }

        /// <summary>
        /// Validation of the open file every PollIntervalMs, and a rolling backup copy of it every
        /// few minutes; the backup skips an unchanged file and runs off the UI thread, one at a
        /// time (isBusy).
        /// </summary>
        private void InitializeTimers()
        {
            // Each tick calls StartValidation on the UI thread; PollIntervalMs sets how often.
            autoRefreshTimer = new Timer { Interval = PollIntervalMs };
            autoRefreshTimer.Tick += delegate { StartValidation(); };
            autoRefreshTimer.Start();
            // 5 * 60 * 1000 is 300000 ms, one backup attempt every five minutes.
            autoSaveTimer = new Timer { Interval = 5 * 60 * 1000 };
            autoSaveTimer.Tick += async delegate
            {
                // When the previous backup is still running, this tick is dropped rather than
                // queued, so at most one backup runs at a time.
                if (isBusy)
                    return;
                // The flag is set before the await and cleared in finally, so an exception from
                // BackupFile still frees the next tick.
                isBusy = true;
                try
                {
                    // The path is read on the UI thread into a local, so the worker thread never
                    // touches the TextBox.
                    string path = filePathBox.Text;
                    await System.Threading.Tasks.Task.Run(() => FileBackup.BackupFile(path, settings.ArchiveFolder, StringTables.StringTable.AutoBackupLabel(), true));
                }
                finally
                {
                    isBusy = false;
                }
            };
            autoSaveTimer.Start();
        }

        /// <summary>
        /// Opens the session database named in the settings, when that file exists.
        /// </summary>
        private void RunAutoStart()
        {
            // A missing file does nothing and logs nothing; an existing one is handed to
            // SetFilePath as if the user had chosen it.
            if (File.Exists(settings.ScoreDatabaseFile))
                SetFilePath(settings.ScoreDatabaseFile);
        }
    }
}
