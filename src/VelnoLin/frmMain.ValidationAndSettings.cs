/*
 * Handles three jobs for the main window: an update banner, validation of the chosen file, and the
 * settings dialog. CheckForUpdate asks UpdateChecker for a newer release and, when there is one,
 * shows or refreshes a clickable bar docked at the bottom of the form. StartValidation hands off
 * to ValidateFileAsync. That method validates the file named in filePathBox on a worker thread,
 * stores the report in DataValidator.CurrentReport, shows it through ShowValidationStatus and, in
 * the final round, opens ShowValidationViewer. The isRunning, lastValidatedPath and
 * lastLoggedSummary fields carry state between runs, and ShowSettingsDialog builds a modal
 * settings form in code and saves it through SaveSettings.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using App;
using StringTables;

namespace VelnoLin
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Async void, so the whole body sits in one try: any failure from the update check or from
        /// building the banner is written to the log as a message and never reaches the caller.
        /// </summary>
        private async void CheckForUpdate()
        {
            try
            {
                // A null result means no update is offered, and then the form is left untouched.
                UpdateChecker.UpdateInfo update = await UpdateChecker.CheckForUpdateAsync();
                // Called without await, so the banner code below does not wait for the startup
                // report.
                UpdateChecker.ReportStartupAsync(ClubCode);
                // The await above can resume after the main form has closed, so IsDisposed is
                // checked before any control is created on it or added to it.
                if (update != null && !IsDisposed)
                {
                    // The bar is built once and kept in statusLink. Later calls reuse it and only
                    // replace its text and link, so the click handler is attached only once.
                    if (statusLink == null)
                    {
                        statusLink = new LinkLabel
                        {
                            Dock = DockStyle.Bottom,
                            Height = 26,

                            TextAlign = ContentAlignment.MiddleCenter,
                            BackColor = Color.FromArgb(30, 41, 59),
                            LinkColor = Color.FromArgb(250, 204, 21),
                            ActiveLinkColor = Color.White,
                            Font = new Font(StringTable.DL(), 9f, FontStyle.Bold)
                        };
                        // The handler reads the URL from Tag when the link is clicked, not when it
                        // is attached. This lets a later update call change the target without
                        // attaching a second handler. If the process cannot start, the error is
                        // logged and nothing is shown to the user.
                        statusLink.LinkClicked += delegate (object s, LinkLabelLinkClickedEventArgs e1)
                        {
                            try { Process.Start((string)statusLink.Tag); }
                            catch (Exception ex2) { Logger.LogException(StringTable.Sg(), ex2); }
                        };
                        Controls.Add(statusLink);
                    }
                    // Tag is the only place the download URL is kept; the click handler above
                    // reads it back.
                    statusLink.Tag = update.DownloadUrl;
                    // The text is built from a prefix, the version and an optional notes part,
                    // then a suffix. When ReleaseNotes is null or whitespace, StringTable.R()
                    // takes the place of the separator and the notes.
                    statusLink.Text = StringTable.SL() + update.LatestVersion + (string.IsNullOrWhiteSpace(update.ReleaseNotes) ? StringTable.R() : StringTable.Sl() + update.ReleaseNotes) + StringTable.SM();
                    // Moves the bar to the front of the form's z-order, so it is placed over other
                    // controls that overlap the bottom edge.
                    statusLink.BringToFront();
                    AppendLog(StringTable.Sm() + update.LatestVersion);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, with no stack trace, unlike the click
                // handler, which logs the whole exception.
                Logger.LogMessage(StringTable.SN() + ex.Message);
            }
        }
        /// <summary>
        /// Plain holder for one board result, with a get/set property over each private field.
        /// Section starts as StringTable.aE(), the other strings start as null and the numbers
        /// start at 0 until they are set.
        /// </summary>
        public class BridgeScore
        {
            private string section = StringTable.aE();
            public string Section { get => section; set => section = value; }
            private int table;
            public int Table { get => table; set => table = value; }
            private int round;
            public int Round { get => round; set => round = value; }
            private int board;
            public int Board { get => board; set => board = value; }
            private int pairNS;
            public int PairNS { get => pairNS; set => pairNS = value; }
            private int pairEW;
            public int PairEW { get => pairEW; set => pairEW = value; }
            private string declarer;
            public string Declarer { get => declarer; set => declarer = value; }
            private string contract;
            public string Contract { get => contract; set => contract = value; }
            private string result;
            public string Result { get => result; set => result = value; }
            private string leadCard;
            public string LeadCard { get => leadCard; set => leadCard = value; }
        }
        /// <summary>
        /// Async void entry point for event-style callers. ValidateFileAsync catches its own validation errors, so
        /// nothing escapes here.
        /// </summary>
        private async void StartValidation()
        {
            await ValidateFileAsync();
        }
        /// <summary>
        /// Validates whatever path filePathBox holds now. A call made while another run is in
        /// progress returns at once and is not queued, so the path is only checked again on a later
        /// call.
        /// </summary>
        private async Task ValidateFileAsync()
        {
            if (isRunning)
            {
                return;
            }
            // A null box text is treated like StringTable.R(). Trimming makes leading and trailing
            // spaces not count as a path change.
            string path = filePathBox.Text?.Trim() ?? StringTable.R();
            // A new path drops the stored report and the last logged summary. A file then logs its
            // findings at least once even if its summary matches the previous file's.
            if (path != lastValidatedPath)
            {
                lastValidatedPath = path;
                lastLoggedSummary = StringTable.R();
                DataValidator.CurrentReport = null;
            }
            // A blank or missing path only clears the status box. isRunning is never set, and no
            // report is stored for it.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                ShowValidationStatus(null);
            }
            else
            {
                isRunning = true;
                try
                {
                    // Validate runs on the thread pool so the UI stays responsive. The await
                    // resumes on the UI thread, so the control updates that follow are made from
                    // the right thread.
                    ValidationReport report = await Task.Run(() => DataValidator.Validate(path));
                    // The user may have typed another path while the file was being checked. In
                    // that case the stale report is thrown away and not shown; finally still
                    // clears isRunning.
                    if ((filePathBox.Text?.Trim() ?? StringTable.R()) != path)
                    {
                        return;
                    }
                    DataValidator.CurrentReport = report;
                    ShowValidationStatus(report);
                    // Logs only runs that succeeded with at least one error and whose Summary
                    // differs from the last one logged. Example: validating the same file twice
                    // with the same summary logs once, while a changed summary logs again.
                    if (report.Succeeded && report.ErrorCount() > 0 && report.Summary != lastLoggedSummary)
                    {
                        lastLoggedSummary = report.Summary;
                        AppendLog(StringTable.Si() + report.ErrorCount().ToString() + StringTable.SJ());
                        // The detailed log line lists at most five messages, taken in report order
                        // from findings whose Severity equals App.Switch.Off and joined with
                        // StringTable.dU().
                        Logger.LogMessage(StringTable.Sj() + report.ErrorCount().ToString() + StringTable.SK() + string.Join(StringTable.dU(), report.Findings.Where((Finding f) => f.Severity == App.Switch.Off).Take(5).Select((Finding f) => f.Message)));
                        // In the final round, a run with errors also opens the viewer.
                        // ShowValidationViewer reuses a window that is already open rather than
                        // opening a second one.
                        if (DashboardForm.isFinalRound)
                        {
                            ShowValidationViewer();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures in Validate or in the display code are logged. The status box keeps
                    // whatever it showed before.
                    Logger.LogException(StringTable.Sk(), ex);
                }
                finally
                {
                    isRunning = false;
                }
            }
        }

        /// <summary>
        /// Shows a validation result in the main window's status box; null clears it.
        /// </summary>
        private void ShowValidationStatus(ValidationReport report)
        {
            if (overlayStatusLabel == null)
            {
                return;
            }
            if (report == null)
            {
                // Clearing changes only the text; ForeColor stays as the last report left it.
                overlayStatusLabel.Text = StringTable.R();
            }
            else if (!report.Succeeded)
            {
                // Amber marks a run that could not finish; ErrorMessage from the report is
                // appended to the short failure text.
                overlayStatusLabel.ForeColor = Color.FromArgb(251, 191, 36);
                overlayStatusLabel.Text = StringTable.ValidationFailedShort() + report.ErrorMessage;
            }
            else
            {
                // Colour follows the worst severity present: red when there are errors, yellow
                // when there are only warnings, green when there are neither.
                overlayStatusLabel.ForeColor = report.ErrorCount() > 0 ? Color.FromArgb(252, 165, 165) : (report.WarningCount > 0 ? Color.FromArgb(253, 224, 71) : Color.FromArgb(134, 239, 172));
                // The clean text depends on Findings.Count, not on the two counts. Findings of
                // other kinds still show the counts format, even when both numbers are zero.
                overlayStatusLabel.Text = report.Findings.Count == 0 ? StringTable.ValidationClean() : string.Format(StringTable.ValidationCountsFormat(), report.ErrorCount(), report.WarningCount);
            }
        }

        /// <summary>
        /// Opens the validation viewer once, kept in activeViewer until HandleFormClosed; in the
        /// final round it also offers to finish the session despite the errors.
        /// </summary>
        private void ShowValidationViewer()
        {
            // Only one viewer exists at a time; a repeat request brings the open one to the front.
            if (activeViewer != null)
            {
                activeViewer.Activate();
                return;
            }
            // The proceed text is passed only in the final round; otherwise the viewer gets null
            // for it.
            activeViewer = new ResultsForm(filePathBox.Text, DashboardForm.isFinalRound ? StringTable.ValidationProceedText() : null);
            // HandleFormClosed is attached before Show, so closing the viewer at any point runs
            // it.
            activeViewer.FormClosed += HandleFormClosed;
            // Show with this as owner opens the viewer without blocking, so the main window stays
            // usable while it is open.
            activeViewer.Show(this);
        }

        /// <summary>
        /// Builds the whole settings form in code and shows it modally. Save writes through
        /// SaveSettings and two static flags. Cancel closes the form without writing anything. The
        /// using block disposes the form when ShowDialog returns.
        /// </summary>
        private void ShowSettingsDialog()
        {
            using (Form dialog = new Form
            {
                Text = StringTable.Sp(),
                Size = new Size(460, 760),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(30, 41, 59)
            })
            {
                // The logo is looked for in the configured data folder, with StringTable.R() used
                // in place of a null DataFolder.
                string logoPath = Path.Combine(settings.DataFolder ?? StringTable.R(), StringTable.ClubLogoFile());
                if (File.Exists(logoPath))
                {
                    Image logo = Image.FromFile(logoPath);
                    PictureBox pictureBox = new PictureBox
                    {
                        Image = logo,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Size = new Size(60, 60),
                        Location = new Point(20, 15),
                        BackColor = Color.Transparent
                    };
                    dialog.Controls.Add(pictureBox);
                    // A PictureBox does not dispose its Image, so the loaded logo is freed when
                    // the using block disposes the dialog.
                    dialog.Disposed += delegate { logo.Dispose(); };
                }
                Label minutesLabel = new Label
                {
                    Text = StringTable.SettingsMinutesPerBoard(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 10f, FontStyle.Bold),
                    Location = new Point(90, 30),
                    Size = new Size(100, 22)
                };
                Color inputBackColor = Color.FromArgb(23, 37, 84);
                Color inputForeColor = Color.White;
                Font inputFont = new Font(StringTable.DL(), 11f, FontStyle.Regular);
                // First spinner: range 40 to 1000, starting at 40. It feeds MinutesPerBoard in the
                // preview and on save.
                NumericUpDown minutesSpinner = new NumericUpDown
                {
                    Minimum = 40,
                    Maximum = 1000,
                    Value = 40,
                    Location = new Point(20, 30),
                    Size = new Size(60, 28),
                    BackColor = inputBackColor,
                    ForeColor = inputForeColor,
                    Font = inputFont
                };
                // Second spinner, range 40 to 2000, starting at 320. It feeds BoardOffset in the
                // preview and on save.
                NumericUpDown offsetSpinner = new NumericUpDown
                {
                    Minimum = 40,
                    Maximum = 2000,
                    Value = 320,
                    Location = new Point(200, 30),
                    Size = new Size(60, 28),
                    BackColor = inputBackColor,
                    ForeColor = inputForeColor,
                    Font = inputFont
                };
                // Keeps SettingsPreviewInitial until a spinner changes. The spinners' starting
                // values are set before their ValueChanged handlers are attached, so building the
                // form runs no preview.
                Label previewLabel = new Label
                {
                    Text = StringTable.SettingsPreviewInitial(),
                    ForeColor = Color.FromArgb(96, 165, 250),
                    Font = new Font(StringTable.DL(), 16f, FontStyle.Bold),
                    Location = new Point(105, 75),
                    Size = new Size(230, 30),
                    TextAlign = ContentAlignment.MiddleCenter
                };
                Panel infoPanel = new Panel
                {
                    Location = new Point(20, 120),
                    Size = new Size(410, 110),
                    BackColor = Color.FromArgb(30, 41, 59)
                };
                Label infoLabel = new Label
                {
                    Text = StringTable.Sr(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Location = new Point(10, 8),
                    Size = new Size(300, 18)
                };
                // Three read-only boxes. On screen licenceBox is at the top, clubCodeBox in the middle and
                // templateFolderBox at the bottom, which is not the order they are added in.
                TextBox templateFolderBox = new TextBox();
                TextBox licenceBox = new TextBox();
                TextBox clubCodeBox = new TextBox();
                // The template folder is shown read-only but still goes to SaveSettings, trimmed,
                // on save.
                templateFolderBox.Text = settings.TemplateFolder;
                templateFolderBox.ReadOnly = true;
                templateFolderBox.Location = new Point(10, 78);
                templateFolderBox.Size = new Size(390, 24);
                templateFolderBox.BackColor = inputBackColor;
                templateFolderBox.ForeColor = Color.FromArgb(96, 165, 250);
                templateFolderBox.Font = inputFont;
                licenceBox.Text = LicenseStore.GetDescription();
                licenceBox.ReadOnly = true;
                licenceBox.Location = new Point(10, 18);
                licenceBox.Size = new Size(390, 24);
                licenceBox.BackColor = inputBackColor;
                licenceBox.ForeColor = Color.FromArgb(250, 204, 21);
                licenceBox.Font = inputFont;
                // The club code is also read-only here. Its trimmed text is passed back to
                // SaveSettings.
                clubCodeBox.Text = ClubCode;
                clubCodeBox.ReadOnly = true;
                clubCodeBox.Location = new Point(10, 48);
                clubCodeBox.Size = new Size(390, 24);
                clubCodeBox.BackColor = inputBackColor;
                clubCodeBox.ForeColor = Color.FromArgb(110, 231, 183);
                clubCodeBox.Font = inputFont;
                infoPanel.Controls.Add(infoLabel);
                infoPanel.Controls.Add(templateFolderBox);
                infoPanel.Controls.Add(licenceBox);
                infoPanel.Controls.Add(clubCodeBox);
                // Data folder and archive folder are editable text boxes, each with a Browse
                // button that overwrites the text only when the folder dialog returns OK.
                Label dataFolderLabel = new Label
                {
                    Text = StringTable.SettingsDataFolderLabel(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 10f, FontStyle.Bold),
                    Location = new Point(20, 250),
                    Size = new Size(200, 22)
                };
                TextBox dataFolderBox = new TextBox
                {
                    Text = settings.DataFolder,
                    Location = new Point(20, 275),
                    Size = new Size(310, 28),
                    BackColor = inputBackColor,
                    ForeColor = inputForeColor,
                    Font = inputFont
                };
                Button dataFolderBrowseButton = new Button
                {
                    Text = StringTable.SettingsBrowse(),
                    Location = new Point(335, 274),
                    Size = new Size(95, 28),
                    BackColor = Color.FromArgb(100, 116, 139),
                    ForeColor = inputForeColor,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                dataFolderBrowseButton.FlatAppearance.BorderSize = 0;
                Label archiveFolderLabel = new Label
                {
                    Text = StringTable.Su(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 10f, FontStyle.Bold),
                    Location = new Point(20, 325),
                    Size = new Size(200, 22)
                };
                TextBox archiveFolderBox = new TextBox
                {
                    Text = settings.ArchiveFolder,
                    Location = new Point(20, 350),
                    Size = new Size(310, 28),
                    BackColor = inputBackColor,
                    ForeColor = inputForeColor,
                    Font = inputFont
                };
                Button archiveFolderBrowseButton = new Button
                {
                    Text = StringTable.SettingsBrowse(),
                    Location = new Point(335, 349),
                    Size = new Size(95, 28),
                    BackColor = Color.FromArgb(100, 116, 139),
                    ForeColor = inputForeColor,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                archiveFolderBrowseButton.FlatAppearance.BorderSize = 0;
                // Switch panel: server, diagnostics and auto-run sit at x 15, and the other
                // switches are indented at x 40 below them. Each one starts from the value it is
                // saved to.
                Panel switchPanel = new Panel
                {
                    Location = new Point(20, 375),
                    Size = new Size(410, 240),
                    BackColor = Color.FromArgb(46, 60, 82)
                };
                CheckBox serverSwitch = new CheckBox
                {
                    Text = StringTable.SettingsServerSwitch(),
                    ForeColor = Color.FromArgb(203, 213, 225),
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Location = new Point(15, 12),
                    Size = new Size(380, 22),
                    Checked = settings.IsServerEnabled
                };
                CheckBox updateSwitch = new CheckBox
                {
                    Text = StringTable.SettingsUpdateSwitch(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Location = new Point(40, 35),
                    Size = new Size(350, 20),
                    Checked = settings.IsAutoUpdateEnabled
                };
                CheckBox loggingSwitch = new CheckBox
                {
                    Text = StringTable.SettingsLoggingSwitch(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Location = new Point(40, 57),
                    Size = new Size(350, 20),
                    Checked = settings.IsLoggingEnabled
                };
                CheckBox autoStartSwitch = new CheckBox
                {
                    Text = StringTable.SettingsAutoStartSwitch(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Location = new Point(40, 79),
                    Size = new Size(350, 20),
                    Checked = AutoStartEnabled
                };
                CheckBox diagnosticsSwitch = new CheckBox
                {
                    Text = StringTable.SettingsDiagnosticsSwitch(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Location = new Point(15, 140),
                    Size = new Size(380, 22),
                    Checked = OleDbProvider.DiagnosticsEnabled
                };
                // Starts from AutoRun and is saved as the autoRun argument of SaveSettings.
                CheckBox autoRunSwitch = new CheckBox
                {
                    Text = StringTable.SA(),
                    ForeColor = Color.FromArgb(203, 213, 225),
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Location = new Point(15, 168),
                    Size = new Size(380, 22),
                    Checked = AutoRun
                };
                // This switch and mergeFilesSwitch are not passed to SaveSettings. SaveAndClose
                // writes them straight to DashboardForm.useWideLayout and IsLoaded.
                CheckBox wideLayoutSwitch = new CheckBox
                {
                    Text = StringTable.SB(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Location = new Point(40, 190),
                    Size = new Size(350, 20),
                    Checked = DashboardForm.useWideLayout
                };
                CheckBox mergeFilesSwitch = new CheckBox
                {
                    Text = StringTable.SC(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Location = new Point(40, 210),
                    Size = new Size(350, 20),
                    Checked = IsLoaded
                };
                Panel databasePanel = new Panel
                {
                    Location = new Point(20, 625),
                    Size = new Size(410, 35),
                    BackColor = Color.FromArgb(30, 41, 59)
                };
                Label databaseLabel = new Label
                {
                    Text = StringTable.SD(),
                    ForeColor = Color.FromArgb(203, 213, 225),
                    Font = new Font(StringTable.DL(), 9f, FontStyle.Bold),
                    Location = new Point(10, 8),
                    AutoSize = true,
                    Tag = StringTable.SE()
                };
                // A null ScoreDatabaseFile shows as StringTable.R(). The box can be typed in or
                // filled by the choose-database button.
                TextBox databaseBox = new TextBox
                {
                    Text = settings.ScoreDatabaseFile ?? StringTable.R(),
                    Location = new Point(145, 5),
                    Size = new Size(255, 24),
                    BackColor = inputBackColor,
                    ForeColor = inputForeColor,
                    Font = new Font(StringTable.DL(), 10f, FontStyle.Regular)
                };
                databasePanel.Controls.Add(databaseLabel);
                databasePanel.Controls.Add(databaseBox);
                // Both spinner handlers call through this delegate, which is bound to the local
                // function declared below.
                Action refreshAction = UpdateTimeLabel;
                // GetSessionSeconds reads MinutesPerBoard and BoardOffset, so the spinner values
                // are written in temporarily and the saved values are restored afterwards. The
                // preview does not change the live settings before save.
                void UpdateTimeLabel()
                {
                    int savedMinutesPerBoard = MinutesPerBoard;
                    int savedBoardOffset = BoardOffset;
                    MinutesPerBoard = (int)minutesSpinner.Value;
                    BoardOffset = (int)offsetSpinner.Value;
                    // Example: if GetSessionSeconds(2) returns 750, the preview shows 12 minutes
                    // and 30 seconds for two boards, from 750 / 60 = 12 and 750 % 60 = 30.
                    int twoBoardSeconds = GetSessionSeconds(2);
                    int threeBoardSeconds = GetSessionSeconds(3);
                    int fourBoardSeconds = GetSessionSeconds(4);
                    // Restoring both fields right after the three calls keeps the live settings
                    // unchanged until the user saves.
                    MinutesPerBoard = savedMinutesPerBoard;
                    BoardOffset = savedBoardOffset;
                    previewLabel.Text = string.Format(StringTable.SH(), twoBoardSeconds / 60, twoBoardSeconds % 60, threeBoardSeconds / 60, threeBoardSeconds % 60, fourBoardSeconds / 60, fourBoardSeconds % 60);
                }
                // Runs for minutesSpinner changes; InvokeAlternate does the same for
                // offsetSpinner.
                void InvokeAction(object o, EventArgs e)
                {
                    refreshAction();
                }
                void InvokeAlternate(object o, EventArgs e)
                {
                    refreshAction();
                }
                // Puts the chosen folder into dataFolderBox, which starts out holding the data
                // folder from the settings.
                void BrowseInputFolder(object o, EventArgs e)
                {
                    using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
                    {
                        if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                        {
                            dataFolderBox.Text = folderBrowserDialog.SelectedPath;
                        }
                    }
                }
                void BrowseOutputFolder(object o, EventArgs e)
                {
                    using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
                    {
                        if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                        {
                            archiveFolderBox.Text = folderBrowserDialog.SelectedPath;
                        }
                    }
                }
                // Only a file picked and confirmed with OK replaces the database path; the
                // dialog's filter comes from StringTable.Sh().
                void BrowseFile(object o, EventArgs e)
                {
                    using (OpenFileDialog openFileDialog = new OpenFileDialog
                    {
                        Filter = StringTable.Sh()
                    })
                    {
                        if (openFileDialog.ShowDialog() == DialogResult.OK)
                        {
                            databaseBox.Text = openFileDialog.FileName;
                        }
                    }
                }
                // Argument order matters for SaveSettings: folders and database, then the four
                // switches, then the two spinner values, then diagnostics, auto-run and club code.
                // If SaveSettings throws, the flags, the message and the close below are skipped,
                // and the dialog stays open.
                void SaveAndClose(object o, EventArgs e)
                {
                    // Only the template folder and club code are trimmed; the data, database and
                    // archive paths are passed as typed.
                    SaveSettings(dataFolderBox.Text, databaseBox.Text, archiveFolderBox.Text, templateFolderBox.Text.Trim(), serverSwitch.Checked, updateSwitch.Checked, loggingSwitch.Checked, autoStartSwitch.Checked, (int)minutesSpinner.Value, (int)offsetSpinner.Value, diagnosticsSwitch.Checked, autoRunSwitch.Checked, clubCodeBox.Text.Trim());
                    DashboardForm.useWideLayout = wideLayoutSwitch.Checked;
                    IsLoaded = mergeFilesSwitch.Checked;
                    // The confirmation is modal, so the dialog closes only after the user
                    // dismisses it.
                    MessageBox.Show(StringTable.SI(), StringTable.GQ(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    dialog.Close();
                }
                // The handlers are attached only now, after both spinners were given their
                // starting values, so those values do not trigger a preview.
                minutesSpinner.ValueChanged += InvokeAction;
                offsetSpinner.ValueChanged += InvokeAlternate;
                dataFolderBrowseButton.Click += BrowseInputFolder;
                archiveFolderBrowseButton.Click += BrowseOutputFolder;
                dialog.Controls.Add(new Label
                {
                    Text = StringTable.SettingsHeading(),
                    ForeColor = Color.FromArgb(250, 204, 21),
                    Font = new Font(StringTable.DL(), 14f, FontStyle.Bold),
                    Location = new Point(85, 0),
                    Size = new Size(290, 28)
                });
                // Controls are added in this order; panels added here receive their own children
                // before or after they join the form.
                dialog.Controls.Add(minutesLabel);
                dialog.Controls.Add(minutesSpinner);
                dialog.Controls.Add(new Label
                {
                    Text = StringTable.SettingsOffsetLabel(),
                    ForeColor = Color.FromArgb(148, 163, 184),
                    Font = new Font(StringTable.DL(), 10f, FontStyle.Bold),
                    Location = new Point(180, 30),
                    Size = new Size(20, 25)
                });
                dialog.Controls.Add(offsetSpinner);
                dialog.Controls.Add(previewLabel);
                dialog.Controls.Add(infoPanel);
                dialog.Controls.Add(dataFolderLabel);
                dialog.Controls.Add(dataFolderBox);
                dialog.Controls.Add(dataFolderBrowseButton);
                dialog.Controls.Add(archiveFolderLabel);
                dialog.Controls.Add(archiveFolderBox);
                dialog.Controls.Add(archiveFolderBrowseButton);
                dialog.Controls.Add(switchPanel);
                switchPanel.Controls.Add(serverSwitch);
                switchPanel.Controls.Add(updateSwitch);
                switchPanel.Controls.Add(loggingSwitch);
                switchPanel.Controls.Add(autoStartSwitch);
                switchPanel.Controls.Add(diagnosticsSwitch);
                switchPanel.Controls.Add(autoRunSwitch);
                switchPanel.Controls.Add(wideLayoutSwitch);
                switchPanel.Controls.Add(mergeFilesSwitch);
                dialog.Controls.Add(databasePanel);
                Button chooseDatabaseButton = new Button
                {
                    Text = StringTable.SettingsChooseDatabase(),
                    Location = new Point(20, 672),
                    Size = new Size(150, 35),
                    BackColor = Color.FromArgb(79, 70, 229),
                    ForeColor = inputForeColor,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font(StringTable.DL(), 10f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                chooseDatabaseButton.FlatAppearance.BorderSize = 0;
                chooseDatabaseButton.Click += BrowseFile;
                dialog.Controls.Add(chooseDatabaseButton);
                Button saveButton = new Button
                {
                    Text = StringTable.SettingsSave(),
                    Location = new Point(180, 672),
                    Size = new Size(120, 35),
                    BackColor = Color.FromArgb(22, 163, 74),
                    ForeColor = inputForeColor,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font(StringTable.DL(), 10f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                saveButton.FlatAppearance.BorderSize = 0;
                saveButton.Click += SaveAndClose;
                Button cancelDialogButton = new Button
                {
                    Text = StringTable.SettingsCancel(),
                    Location = new Point(310, 672),
                    Size = new Size(120, 35),
                    BackColor = Color.FromArgb(71, 85, 105),
                    ForeColor = inputForeColor,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font(StringTable.DL(), 10f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                cancelDialogButton.FlatAppearance.BorderSize = 0;
                // Setting DialogResult makes a click end the modal ShowDialog without any handler,
                // so nothing is saved on cancel.
                cancelDialogButton.DialogResult = DialogResult.Cancel;
                dialog.Controls.Add(saveButton);
                dialog.Controls.Add(cancelDialogButton);
                // Blocks until Save calls Close, Cancel is clicked, or the window is closed. After
                // that the using block disposes the form and its logo.
                dialog.ShowDialog();
            }
        }
    }
}
