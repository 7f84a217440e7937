/*
 * Runs the main window that opens a scoring database through OLE DB, shows its tables in an
 * editable grid, and writes entered bridge scores back to it. OnLoad reads the line-based settings
 * file, or runs the setup dialog first when the file is missing, then starts the score server held
 * in settings and builds the overlay and timers. Choosing a file calls SetFilePath, which fills
 * the table list. Selecting an entry in that list loads the table through LoadTable into the grid
 * bound to dataAdapter and dataTable. ExportScore first passes the diagnostics gates and a
 * board-range check, and both it and ExportBoardScore build SQL text that runs over a late-bound
 * COM connection. A static Instance, set in the constructor, lets static helpers and other forms
 * reach this form's settings, log and file path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using System.Drawing;
using App;
using StringTables;

namespace VelnoLin
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// The main form instance.
        /// </summary>
        private static frmMain Instance;

        /// <summary>
        /// Created by LoadTable together with dataTable and tableName, so all three are null until
        /// the first table loads and then describe the table currently shown in the grid.
        /// </summary>
        private OleDbDataAdapter? dataAdapter;
        private DataTable? dataTable;
        private string? tableName;

        /// <summary>The port the score server listens on.</summary>
        public const int DefaultPort = 5050;

        private LinkLabel? statusLink;
        private bool isBusy;

        // ── Overlay panel ──
        private Panel? overlayPanel;
        private Label? overlayTitleLabel;
        private Label? overlayStatusLabel;
        private Label? boardLabel;
        private System.Windows.Forms.Timer? overlayRefreshTimer;
        private Button? connectButton;

        private System.Windows.Forms.Timer? autoRefreshTimer;
        private bool isRunning;
        private ResultsForm? activeViewer;
        private const int PollIntervalMs = 15000;
        private const int MaxRetries = 5;
        private System.Windows.Forms.Timer? autoSaveTimer;

        private System.ComponentModel.IContainer components;
        private TextBox logBox;
        private Button openButton;
        private Button runButton;
        private DataGridView dataGrid;
        private Button editScoreButton;
        public TextBox filePathBox;
        private Button scoresViewButton;
        private Button reloadScoresButton;
        private Button refreshScoresButton;
        private Button fillMissingButton;
        private ComboBox filterBox;
        private Label statusLabel;
        private Button saveChangesButton;
        private Button deleteRowButton;
        private Button startRoundButton;
        private Button aboutButton;
        private Button extraTimeButton;
        private Button editButton;
        private Label fileNameLabel;
        private Button mergedResultsButton;
        private Button boardFilesButton;
        private Button browseButton2;
        private Button copyButton;
        private Button serverButton;
        private Button exitButton;
        private Button importButton;
        private Button validateButton;
        private Button settingsButton;
        private Button reportButton;

        /// <summary>
        /// Holds both the server and the configuration values that LoadSettingsFile and
        /// SaveSettings read and write, so a change to the configuration reaches the server object
        /// directly.
        /// </summary>
        private ScoreHttpServer settings = new ScoreHttpServer();
        /// <summary>
        /// Read with ReadLinesWithRetry and written with WriteLinesWithRetry as a plain file of one
        /// value per line.
        /// </summary>
        private string settingsPath = AppPaths.SettingsFolder;
        private string lastValidatedPath = StringTable.DefaultValue();
        private string lastLoggedSummary = StringTable.DefaultValue();

        /// <summary>
        /// Gets the main form instance.
        /// </summary>
        public static frmMain GetInstance()
        {
            // Returns null until the first frmMain has been constructed; after that it returns the
            // most recently constructed form.
            return Instance;
        }

        private static void SetInstance(frmMain form)
        {
            Instance = form;
        }

        /// <summary>
        /// Gets whether the score server is enabled.
        /// </summary>
        /// <returns>true if the server is enabled; otherwise, false.</returns>
        public bool CanExport()
        {
            // Returns the server-enabled flag loaded from line five of the settings file or saved
            // by SaveSettings.
            return settings.IsServerEnabled;
        }

        /// <summary>
        /// Gets the settings instance.
        /// </summary>
        /// <remarks>Provides access to the application's settings for reading and updating
        /// configuration values.</remarks>
        /// <returns>The <see cref="ScoreHttpServer"/> instance used by the application. Never <see langword="null"/>.</returns>
        public ScoreHttpServer GetSettings()
        {
            return settings;
        }

        public static bool HasFiles()
        {
            // Both conditions must hold: an empty selection returns false even when data is
            // loaded.
            return SelectedFiles.Count > 0 && IsLoaded;
        }

        public static void ClearCache()
        {
            // Drops every cached ResultSet, so the next LoadEntries call reads each selected file
            // again through Importer.LoadFile.
            fileCache.Clear();
        }

        /// <summary>
        /// Never returns null. The dashboard's lookup is used when it has at least one entry;
        /// otherwise the map from settings is used; an empty dictionary is the last fallback.
        /// </summary>
        private static Dictionary<string, string> LoadDisplayNames()
        {
            Dictionary<string, string> names = DashboardForm.Current?.GetNameLookup();
            if (names != null && names.Count > 0)
            {
                return names;
            }
            try
            {
                // Any exception from loading the saved map is swallowed, so a broken map file
                // gives names == null and the code falls through to the empty dictionary below.
                names = GetInstance()?.GetSettings()?.LoadNameMap();
            }
            catch
            {
            }
            return names ?? new Dictionary<string, string>();
        }

        public static List<ResultSet> LoadEntries()
        {
            List<ResultSet> entries = new List<ResultSet>();
            Dictionary<string, string> names = LoadDisplayNames();
            // Each selected file is imported only once and then served from fileCache by its path
            // until ClearCache or SetFilePath clears it.
            foreach (string file in SelectedFiles)
            {
                ResultSet entry;
                if (!fileCache.TryGetValue(file, out entry))
                {
                    entry = Importer.LoadFile(file, names);
                    fileCache[file] = entry;
                }
                entries.Add(entry);
            }
            // The file in the path box is read fresh on every call and never cached, so edits made
            // to it show up on the next call.
            string currentPath = GetInstance()?.filePathBox?.Text;
            if (!string.IsNullOrWhiteSpace(currentPath) && File.Exists(currentPath))
            {
                entries.Add(Importer.LoadFile(currentPath, names));
            }
            return entries;
        }

        /// <summary>
        /// Mutates the score in place. Only a pass contract is changed: after Trim and ToUpper the
        /// text is compared with both pass spellings, and on a match the contract is replaced and
        /// result, lead card and declarer are blanked. Any other contract leaves the score
        /// untouched, including its original spelling and case.
        /// </summary>
        public static void FillDefaults(BridgeScore score)
        {
            string contract = score.Contract?.Trim().ToUpper() ?? StringTable.DefaultValue();
            if (contract == StringTable.PassContract() || contract == StringTable.PassContractAlt())
            {
                score.Contract = StringTable.PassedContract();
                score.Result = StringTable.DefaultValue();
                score.LeadCard = StringTable.DefaultValue();
                score.Declarer = StringTable.DefaultValue();
            }
        }

        public frmMain()
        {
            // The layout is built before Instance is set, so GetInstance never returns a form
            // whose controls do not exist yet.
            BuildLayout();
            SetInstance(this);
        }

        /// <summary>
        /// Turns a server start failure into the message shown by OnLoad. An HttpListenerException
        /// with error code 5 gets the access-denied text, and codes 32 or 183 get the port-in-use
        /// text. Any other exception, including a failure while loading settings, gets the generic
        /// start-error text. Each format receives the port and the exception message.
        /// </summary>
        private static string BuildErrorMessage(Exception ex, int port)
        {
            HttpListenerException listenerError = ex as HttpListenerException;
            if (listenerError != null && listenerError.ErrorCode == 5)
            {
                return string.Format(StringTable.AccessDeniedMessage(), port, ex.Message);
            }
            if (listenerError != null && (listenerError.ErrorCode == 32 || listenerError.ErrorCode == 183))
            {
                return string.Format(StringTable.PortInUseMessage(), port, ex.Message);
            }
            return string.Format(StringTable.ServerStartErrorMessage(), port, ex.Message);
        }

        /// <summary>
        /// Split into two guarded blocks so that a failure to load settings or start the server is
        /// shown in a message box but does not stop the overlay, timers and main window from being
        /// set up. A failure there is only logged.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            try
            {
                // Settings must load before the legacy import and StartListening, because both
                // read folders and flags from settings. If loading throws, the server is not
                // started and the error reaches the message box.
                LoadSettingsFile();
                AppPaths.ImportLegacyData(settings.DataFolder);

                settings.StartListening(DefaultPort);

                AppendLog(string.Format(StringTable.ServerPortMessage(), DefaultPort));
                AppendLog(StringTable.LicenseLabel() + LicenseStore.GetDescription());
                AppendLog(StringTable.StatusPrefix() + BuildStatusText());
            }
            catch (Exception ex)
            {
                MessageBox.Show(BuildErrorMessage(ex, DefaultPort), StringTable.ServerErrorCaption(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            try
            {
                // The handler is attached here rather than in BuildLayout, so a table list filled
                // before this point does not trigger a table load.
                filterBox.SelectedIndexChanged += OnTableSelected;
                InitializeOverlay();
                InitializeTimers();
                ShowMainWindow();
            }
            catch (Exception ex)
            {
                AppendLog(StringTable.InitErrorPrefix() + ex.Message);
            }

            // These run after both guarded blocks and outside their handlers, so an exception from
            // either one is not caught here.
            if (settings.IsAutoUpdateEnabled) CheckForUpdate();
            if (AutoRun)
            {
                RunAutoStart();
            }
        }

        /// <summary>
        /// Makes attempts - 1 guarded reads, sleeping delayMs after each IOException, then one last
        /// unguarded read whose exception reaches the caller. With the defaults that is two tries
        /// with a 300 ms pause after each failure, then a third try that throws. Exceptions other
        /// than IOException are never retried.
        /// </summary>
        private static string[] ReadLinesWithRetry(string path, int attempts = 3, int delayMs = 300)
        {
            for (int attempt = 0; attempt < attempts - 1; attempt++)
            {
                try
                {
                    return File.ReadAllLines(path);
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(delayMs);
                }
            }
            return File.ReadAllLines(path);
        }

        /// <summary>
        /// Retries in the same way as ReadLinesWithRetry: with the defaults it makes two writes
        /// that tolerate an IOException, each followed by a 300 ms pause, then a final write that
        /// throws.
        /// </summary>
        private static void WriteLinesWithRetry(string path, string[] lines, int attempts = 3, int delayMs = 300)
        {
            for (int attempt = 0; attempt < attempts - 1; attempt++)
            {
                try
                {
                    File.WriteAllLines(path, lines);
                    return;
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(delayMs);
                }
            }
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// A cancelled dialog writes nothing, so LoadSettingsFile finds no file on its second check
        /// and keeps the defaults. The template folder, the three flags, auto start, minutes and
        /// offset are carried over from the current values. The risk checkbox becomes the
        /// diagnostics flag, auto run is set to true, and the club code is cleared. Errors are
        /// logged and not rethrown.
        /// </summary>
        private void ShowSetupDialog()
        {
            try
            {
                using (PathSetupForm dialog = new PathSetupForm())
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        Logger.LogMessage(StringTable.SetupCancelledMessage());
                        return;
                    }
                    SaveSettings(dialog.DataFolder, dialog.SettingsFile, dialog.LogFolder, settings.TemplateFolder, settings.IsServerEnabled, settings.IsAutoUpdateEnabled, settings.IsLoggingEnabled, AutoStartEnabled, MinutesPerBoard, BoardOffset, dialog.AcknowledgeRisk, true, StringTable.DefaultValue());
                    Logger.LogInfo(StringTable.SetupSavedPrefix() + dialog.DataFolder);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(StringTable.SetupErrorMessage(), ex);
            }
        }

        /// <summary>
        /// Loads the settings file, asking for the paths first when it is missing.
        /// </summary>
        private void LoadSettingsFile()
        {
            // Checked twice because ShowSetupDialog may create the file; the second check covers
            // both the created and the cancelled case.
            if (!File.Exists(settingsPath))
            {
                ShowSetupDialog();
            }
            if (File.Exists(settingsPath))
            {
                string[] lines = ReadLinesWithRetry(settingsPath, 3, 300);
                // Lines are positional in the order SaveSettings writes them. Each group is
                // applied only when the file is long enough, so shorter files leave the later
                // values unchanged. For example, a five-line file sets the four folders but not
                // the three flags, which need at least seven lines.
                if (lines.Length >= 2)
                {
                    settings.DataFolder = lines[0];
                    settings.ScoreDatabaseFile = lines[1];
                }
                if (lines.Length >= 3)
                {
                    settings.ArchiveFolder = lines[2];
                }
                if (lines.Length >= 4)
                {
                    settings.TemplateFolder = lines[3];
                }
                if (lines.Length >= 7)
                {
                    // Any text other than the false flag counts as true here, so an empty or
                    // misspelled line enables the feature.
                    settings.IsServerEnabled = lines[4] != StringTable.FalseFlag();
                    settings.IsAutoUpdateEnabled = lines[5] != StringTable.FalseFlag();
                    settings.IsLoggingEnabled = lines[6] != StringTable.FalseFlag();
                }
                if (lines.Length >= 8)
                {
                    AutoStartEnabled = lines[7] != StringTable.FalseFlag();
                }
                int minutes;
                // Non-numeric text and zero or negative minutes are ignored, keeping the previous
                // value; the board offset below accepts zero.
                if (lines.Length >= 9 && int.TryParse(lines[8], out minutes) && minutes > 0)
                {
                    MinutesPerBoard = minutes;
                }
                int offset;
                if (lines.Length >= 10 && int.TryParse(lines[9], out offset) && offset >= 0)
                {
                    BoardOffset = offset;
                }
                if (lines.Length >= 11)
                {
                    // Unlike the other flags, diagnostics is on only when the line exactly equals
                    // the true flag, so unknown text leaves it off.
                    OleDbProvider.DiagnosticsEnabled = lines[10] == StringTable.TrueFlag();
                }
                if (lines.Length >= 12)
                {
                    AutoRun = lines[11] != StringTable.FalseFlag();
                }
                if (lines.Length >= 13)
                {
                    ClubCode = UpdateChecker.NormalizeCode(lines[12]);
                }
                Logger.LogInfo(StringTable.SettingsLoadedPrefix() + OleDbProvider.BuildDiagnosticsReport());
            }
        }

        /// <summary>
        /// Diagnostics, auto run and the normalized club code are assigned before the write, and
        /// the written last line is that normalized code. The remaining values are applied only
        /// after WriteLinesWithRetry returns, so a failed write leaves them at their previous
        /// values.
        /// </summary>
        private void SaveSettings(string dataFolder, string databaseFile, string archiveFolder, string templateFolder, bool serverEnabled, bool autoUpdate, bool logging, bool autoStart, int minutesPerBoard, int boardOffset, bool diagnostics = false, bool autoRun = true, string clubCode = "")
        {
            OleDbProvider.DiagnosticsEnabled = diagnostics;
            AutoRun = autoRun;
            ClubCode = UpdateChecker.NormalizeCode(clubCode);
            Logger.LogInfo(StringTable.DiagnosticsPrefix() + (diagnostics ? StringTable.EnabledText() : StringTable.DisabledText()));
            // The thirteen lines must stay in the order LoadSettingsFile reads them by index: data
            // folder, database file, archive, template, server, auto update, logging, auto start,
            // minutes, offset, diagnostics, auto run, club code.
            WriteLinesWithRetry(settingsPath, new string[]
            {
                dataFolder,
                databaseFile,
                archiveFolder,
                templateFolder,
                serverEnabled ? StringTable.TrueFlag() : StringTable.FalseFlag(),
                autoUpdate ? StringTable.TrueFlag() : StringTable.FalseFlag(),
                logging ? StringTable.TrueFlag() : StringTable.FalseFlag(),
                autoStart ? StringTable.TrueFlag() : StringTable.FalseFlag(),
                minutesPerBoard.ToString(),
                boardOffset.ToString(),
                diagnostics ? StringTable.TrueFlag() : StringTable.FalseFlag(),
                autoRun ? StringTable.TrueFlag() : StringTable.FalseFlag(),
                ClubCode
            }, 3, 300);
            AutoStartEnabled = autoStart;
            MinutesPerBoard = minutesPerBoard;
            BoardOffset = boardOffset;
            settings.DataFolder = dataFolder;
            settings.ScoreDatabaseFile = databaseFile;
            settings.ArchiveFolder = archiveFolder;
            settings.TemplateFolder = templateFolder;
            settings.IsServerEnabled = serverEnabled;
            settings.IsAutoUpdateEnabled = autoUpdate;
            settings.IsLoggingEnabled = logging;
        }

        /// <summary>
        /// Writes to the logger and appends a timestamped line to the log box; because it touches a
        /// TextBox, it must be called on the UI thread.
        /// </summary>
        public void AppendLog(string message)
        {
            Logger.LogInfo(message);
            logBox.AppendText(string.Format(StringTable.LogLineFormat(), DateTime.Now, message, Environment.NewLine));
        }

        private void LoadTableList()
        {
            if (string.IsNullOrEmpty(filePathBox.Text))
            {
                return;
            }
            try
            {
                // The no-table entry always comes first, so index 0 below selects it. Because
                // clearing the items resets the selection, setting index 0 raises
                // SelectedIndexChanged and OnTableSelected loads the default view.
                filterBox.Items.Clear();
                filterBox.Items.Add(StringTable.NoTableItem());
                using (OleDbConnection connection = new OleDbConnection(StringTable.ProviderPrefix() + OleDbProvider.DiagnosticProviderName + StringTable.DataSourcePrefix() + filePathBox.Text + StringTable.ConnectionSuffix()))
                {
                    connection.Open();
                    // The restriction array filters on the fourth schema column, the table type,
                    // so only entries of that type are listed.
                    DataTable schema = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, StringTable.TableTypeFilter() });
                    foreach (DataRow row in schema.Rows)
                    {
                        string name = row[StringTable.TableNameColumn()].ToString();
                        filterBox.Items.Add(name);
                    }
                }
                if (filterBox.Items.Count > 0)
                {
                    filterBox.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                AppendLog(StringTable.TableListErrorPrefix() + ex.Message);
            }
        }

        /// <summary>
        /// Builds an adapter whose command builder generates the insert, update and delete commands
        /// used when changes are saved. It then picks a primary key for the DataTable, trying in
        /// turn the id column, the code column, section+table+round, and section+table+board. Each
        /// failed or skipped candidate falls through to the next.
        /// </summary>
        private void LoadTable(string name)
        {
            if (string.IsNullOrEmpty(filePathBox.Text))
            {
                return;
            }
            try
            {
                tableName = name;
                string connectionString = StringTable.ProviderPrefix() + OleDbProvider.DiagnosticProviderName + StringTable.DataSourcePrefix() + filePathBox.Text + StringTable.ConnectionSuffix();
                // Doubling ']' keeps a table name that contains that character from ending a
                // bracket-quoted Access identifier early.
                dataAdapter = new OleDbDataAdapter(StringTable.SelectAllPrefix() + name.Replace("]", "]]") + StringTable.SelectAllSuffix(), connectionString);
                OleDbCommandBuilder builder = new OleDbCommandBuilder(dataAdapter);
                dataTable = new DataTable();
                dataAdapter.Fill(dataTable);

                bool keySet = false;
                if (!keySet && dataTable.Columns.Contains(StringTable.IdColumn()))
                {
                    try
                    {
                        // Setting PrimaryKey throws when the column holds duplicate or null
                        // values; the empty catch then leaves keySet false so the next candidate
                        // is tried.
                        dataTable.PrimaryKey = new DataColumn[] { dataTable.Columns[StringTable.IdColumn()] };
                        keySet = true;
                        AppendLog(StringTable.TableLogPrefix() + name + StringTable.IdKeyMessage());
                    }
                    catch
                    {
                    }
                }
                if (!keySet && dataTable.Columns.Contains(StringTable.CodeColumn()))
                {
                    try
                    {
                        dataTable.PrimaryKey = new DataColumn[] { dataTable.Columns[StringTable.CodeColumn()] };
                        keySet = true;
                        AppendLog(StringTable.TableLogPrefix() + name + StringTable.CodeKeyMessage());
                    }
                    catch
                    {
                    }
                }
                if (!keySet && dataTable.Columns.Contains(StringTable.SectionColumn()) && dataTable.Columns.Contains(StringTable.TableColumn()) && dataTable.Columns.Contains(StringTable.RoundColumn()))
                {
                    try
                    {
                        dataTable.PrimaryKey = new DataColumn[] { dataTable.Columns[StringTable.SectionColumn()], dataTable.Columns[StringTable.TableColumn()], dataTable.Columns[StringTable.RoundColumn()] };
                        keySet = true;
                        AppendLog(StringTable.TableLogPrefix() + name + StringTable.RoundKeyMessage());
                    }
                    catch
                    {
                    }
                }
                if (!keySet && dataTable.Columns.Contains(StringTable.SectionColumn()) && dataTable.Columns.Contains(StringTable.TableColumn()) && dataTable.Columns.Contains(StringTable.BoardColumn()))
                {
                    try
                    {
                        dataTable.PrimaryKey = new DataColumn[] { dataTable.Columns[StringTable.SectionColumn()], dataTable.Columns[StringTable.TableColumn()], dataTable.Columns[StringTable.BoardColumn()] };
                        keySet = true;
                        AppendLog(StringTable.TableLogPrefix() + name + StringTable.BoardKeyMessage());
                    }
                    catch
                    {
                    }
                }
                if (!keySet)
                {
                    // With no usable key, the builder is told to overwrite rows when it updates
                    // them.
                    builder.ConflictOption = ConflictOption.OverwriteChanges;
                    AppendLog(StringTable.TableLogPrefix() + name + StringTable.NoKeyMessage());
                }

                // Clearing DataSource and the columns first drops the columns generated for the
                // previous table before the new table is bound.
                dataGrid.DataSource = null;
                dataGrid.Columns.Clear();
                dataGrid.AutoGenerateColumns = true;
                dataGrid.DataSource = dataTable;
                dataGrid.ReadOnly = false;
                // Column widths are measured once from all cells, each is reduced by 15 pixels,
                // and auto-sizing is then switched off so the widths stay fixed and can be resized
                // by the user. For example, a column measured at 120 ends at 105.
                dataGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
                foreach (DataGridViewColumn column in dataGrid.Columns)
                {
                    column.Width -= 15;
                }
                dataGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                AppendLog(string.Format(StringTable.TableLoadedFormat(), name, dataTable.Rows.Count));
            }
            catch (Exception ex)
            {
                AppendLog(StringTable.TableLoadErrorPrefix() + name + StringTable.ErrorSeparator() + ex.Message);
            }
        }

        /// <summary>
        /// Raised both by the user and by LoadTableList. The no-table entry shows the default view
        /// read-only for adding and deleting rows; any real table name allows both.
        /// </summary>
        private void OnTableSelected(object sender, EventArgs e)
        {
            if (filterBox.SelectedItem == null)
            {
                return;
            }
            string selected = filterBox.SelectedItem.ToString();
            if (selected == StringTable.NoTableItem())
            {
                dataGrid.AllowUserToAddRows = false;
                dataGrid.AllowUserToDeleteRows = false;
                LoadTable(StringTable.DefaultTableName(), "ASC", "ASC", "ASC");
                AppendLog(StringTable.NoTableMessage());
                return;
            }
            dataGrid.AllowUserToAddRows = true;
            dataGrid.AllowUserToDeleteRows = true;
            LoadTable(selected);
        }

        /// <summary>
        /// Calls a method on a late-bound COM object by name. A TargetInvocationException is
        /// unwrapped and its inner exception rethrown with its original stack, so callers log the
        /// COM error message rather than the reflection wrapper's.
        /// </summary>
        private static void InvokeCom(object target, string method, params object[] args)
        {
            try
            {
                target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        private static string EscapeSql(string value)
        {
            // Doubles single quotes so the value can sit inside a quoted SQL literal; null stays
            // null.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// The gate before a write, next to OleDbProvider.ShowDiagnosticMessage: in diagnostics
        /// mode the write named by the key is skipped and logged, without a second message.
        /// </summary>
        public static bool IsActionBlocked(string key)
        {
            // Returns false without logging whenever diagnostics are off, so writes are blocked
            // only in diagnostics mode.
            if (!OleDbProvider.DiagnosticsEnabled)
            {
                return false;
            }
            Logger.LogMessage(StringTable.WriteBlockedPrefix() + key);
            return true;
        }

        /// <summary>
        /// Forwards to IsActionBlocked so instance code can test the same gate.
        /// </summary>
        private bool ShouldSkip(string key)
        {
            return IsActionBlocked(key);
        }

        private bool IsFeatureDisabled(string key)
        {
            return IsActionBlocked(key);
        }

        /// <summary>Writes one entered score; false when it was refused or could not be written.</summary>
        public bool ExportScore(string databasePath, BridgeScore score)
        {
            // Two gates run in order, and either one ends the export with false before the
            // database is opened.
            if (OleDbProvider.ShowDiagnosticMessage(StringTable.ExportFeatureKey()))
            {
                return false;
            }
            if (ShouldSkip(StringTable.ExportFeatureKey()))
            {
                return false;
            }
            try
            {
                bool inRange = false;
                string contract;
                object connection;
                string connectionString, date, time;
                int pair;
                string sql;
                // First checks, with a parameterized query on section, table and round, that the
                // board belongs to that round. If no row is found or the board lies outside the
                // low-to-high range, the score is refused. For example, a range of 1 to 3 rejects
                // board 4.
                using (OleDbConnection check = new OleDbConnection(StringTable.ProviderPrefix() + OleDbProvider.DiagnosticProviderName + StringTable.DataSourcePrefix() + databasePath + StringTable.ExportConnectionSuffix()))
                {
                    check.Open();
                    using (OleDbCommand command = new OleDbCommand(StringTable.RoundBoardsQuery(), check))
                    {
                        command.Parameters.AddWithValue(StringTable.SectionParameter(), score.Section);
                        command.Parameters.AddWithValue(StringTable.TableParameter(), score.Table);
                        command.Parameters.AddWithValue(StringTable.RoundParameter(), score.Round);
                        using (OleDbDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                int lowBoard = Convert.ToInt32(reader[StringTable.LowBoardColumn()]);
                                int highBoard = Convert.ToInt32(reader[StringTable.HighBoardColumn()]);
                                if (score.Board >= lowBoard && score.Board <= highBoard)
                                {
                                    inRange = true;
                                }
                            }
                        }
                    }
                }
                if (!inRange)
                {
                    AppendLog(string.Format(StringTable.BoardOutOfRangeFormat(), score.Table, score.Round, score.Board));
                    return false;
                }

                // Pass contracts are normalized before the contract text is taken, so a pass is
                // written as the passed contract with blank result, lead and declarer.
                FillDefaults(score);
                contract = score.Contract?.Trim().ToUpper() ?? StringTable.DefaultValue();
                // Inserts the separator after the level digit when it is missing, so "3NT" becomes
                // "3", the separator, then "NT". Text already containing the separator, or not
                // starting with a digit, is left unchanged.
                if (contract.Length >= 2 && char.IsDigit(contract[0]) && !contract.Contains(StringTable.ContractSeparator()))
                {
                    contract = contract.Insert(1, StringTable.ContractSeparator());
                }

                // The ADO connection type is looked up first by type name and then by ProgID, and
                // is driven through InvokeCom.
                connection = Activator.CreateInstance(Type.GetType(StringTable.AdoConnectionProgId()) ?? Type.GetTypeFromProgID(StringTable.AdoConnectionProgId()));
                connectionString = StringTable.ProviderPrefix() + OleDbProvider.DiagnosticProviderName + StringTable.DataSourcePrefix() + databasePath + StringTable.ExportConnectionSuffix();
                InvokeCom(connection, StringTable.OpenMethodName(), connectionString);

                date = DateTime.Now.ToString(StringTable.DateFormat());
                time = DateTime.Now.ToString(StringTable.TimeFormat());
                // The scoring pair follows the declarer's side: North or South picks the NS pair,
                // and any other value, including a blank declarer after a pass, picks the EW pair.
                pair = score.Declarer == StringTable.NorthSeat() || score.Declarer == StringTable.SouthSeat() ? score.PairNS : score.PairEW;
                // The numeric values go into the format as they are, while the text fields are
                // quote-escaped with EscapeSql before being placed in the SQL text.
                sql = string.Format(StringTable.ScoreCommandFormat(), new object[] { score.Section, score.Table, score.Round, score.Board, score.PairNS, score.PairEW, pair, EscapeSql(score.Declarer), EscapeSql(contract), EscapeSql(score.Result), EscapeSql(score.LeadCard), date, time });
                // Close runs in the finally block, so the connection is closed even when Execute
                // throws; the outer catch then logs the error and returns false.
                try { InvokeCom(connection, StringTable.ExecuteMethodName(), sql); }
                finally { InvokeCom(connection, StringTable.CloseMethodName()); }

                AppendLog(string.Format(StringTable.ScoreExportedFormat(), score.Table, score.Board, contract));
                return true;
            }
            catch (Exception ex)
            {
                AppendLog(StringTable.ScoreExportErrorPrefix() + ex.Message);
                return false;
            }
        }

        /// <summary>Replaces the stored score of one board; false when it could not be written.</summary>
        public bool ExportBoardScore(int boardNumber, BridgeScore score)
        {
            // Works on the database named in the path box. Unlike ExportScore, it passes no
            // diagnostics gate and no board-range check.
            if (string.IsNullOrEmpty(filePathBox.Text))
            {
                return false;
            }
            try
            {
                FillDefaults(score);
                // Whether a row already exists is read before the board command runs, and that
                // answer decides the pair swap and the marker and note below.
                bool exists = AccessRepository.HasRow(filePathBox.Text, boardNumber);
                object connection = Activator.CreateInstance(Type.GetType(StringTable.AdoConnectionProgId()) ?? Type.GetTypeFromProgID(StringTable.AdoConnectionProgId()));
                InvokeCom(connection, StringTable.OpenMethodName(), StringTable.ProviderPrefix() + OleDbProvider.DiagnosticProviderName + StringTable.DataSourcePrefix() + filePathBox.Text + StringTable.ExportConnectionSuffix());
                try
                {
                    string boardSql = string.Format(StringTable.BoardCommandFormat(), boardNumber);
                    InvokeCom(connection, StringTable.ExecuteMethodName(), boardSql);

                    string time = DateTime.Now.ToString(StringTable.TimeFormat());
                    bool northSouth = score.Declarer == StringTable.NorthSeat() || score.Declarer == StringTable.SouthSeat();
                    // When a row already exists, the opposite pair is used and the swapped marker
                    // and note are written. For example, with NS pair 3, EW pair 7 and declarer
                    // South, the pair is 3 for a new row and 7 when a row exists.
                    int pair = northSouth ? score.PairNS : score.PairEW;
                    if (exists)
                    {
                        pair = northSouth ? score.PairEW : score.PairNS;
                    }
                    string marker = exists ? StringTable.SwappedMarker() : StringTable.DefaultValue();
                    string note = exists ? StringTable.SwappedNote() : StringTable.DefaultValue();
                    // The contract is taken as it stands after FillDefaults, with no trim or
                    // upper-casing, so the digit check applies to the raw text.
                    string contract = score.Contract ?? StringTable.DefaultValue();
                    if (contract.Length >= 2 && char.IsDigit(contract[0]) && !contract.Contains(StringTable.ContractSeparator()))
                    {
                        contract = contract.Insert(1, StringTable.ContractSeparator());
                    }
                    // The same time value fills both time placeholders of the command format.
                    string sql = string.Format(StringTable.BoardScoreCommandFormat(), new object[] { marker, score.Section, score.Table, score.Round, score.Board, score.PairNS, score.PairEW, pair, EscapeSql(score.Declarer), EscapeSql(contract), EscapeSql(score.Result), EscapeSql(score.LeadCard), time, time, note });
                    InvokeCom(connection, StringTable.ExecuteMethodName(), sql);
                }
                finally
                {
                    InvokeCom(connection, StringTable.CloseMethodName());
                }

                AppendLog(string.Format(StringTable.BoardExportedFormat(), boardNumber));
                // Reloads the default view so the grid shows the row just written.
                LoadTable(StringTable.DefaultTableName(), "ASC", "ASC", "ASC");
                return true;
            }
            catch (Exception ex)
            {
                AppendLog(StringTable.BoardExportErrorPrefix() + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the manual-edit mark on the stored score of one board, or clears it when it is
        /// already set; the score dialog reloads the scores view afterwards.
        /// </summary>
        public void EditBoardScore(Form owner, int section, int table, int round, int board)
        {
            if (string.IsNullOrEmpty(filePathBox.Text))
            {
                return;
            }
            try
            {
                using (OleDbConnection connection = new OleDbConnection(StringTable.ProviderPrefix() + OleDbProvider.DiagnosticProviderName + StringTable.DataSourcePrefix() + filePathBox.Text + StringTable.ConnectionSuffix()))
                {
                    connection.Open();
                    // OLE DB parameters are bound by position, not by name. The order of the
                    // AddWithValue calls must therefore match the order of the placeholders in the
                    // edit SQL, which is why the mark parameter is added twice.
                    using (OleDbCommand command = new OleDbCommand(StringTable.BoardEditSql(), connection))
                    {
                        command.Parameters.AddWithValue(StringTable.MarkParameter(), StringTable.dj());
                        command.Parameters.AddWithValue(StringTable.MarkParameter(), StringTable.dj());
                        command.Parameters.AddWithValue(StringTable.SectionParameter(), section);
                        command.Parameters.AddWithValue(StringTable.TableParameter(), table);
                        command.Parameters.AddWithValue(StringTable.RoundParameter(), round);
                        command.Parameters.AddWithValue(StringTable.BoardParameter(), board);
                        command.ExecuteNonQuery();
                    }
                }
                AppendLog(string.Format(StringTable.BoardEditedFormat(), table, round, board));
            }
            catch (Exception ex)
            {
                // Errors are shown in a message box owned by the calling form and are not written
                // to the log.
                MessageBox.Show(owner, StringTable.BoardEditErrorPrefix() + ex.Message, StringTable.dl(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reloads the in-memory scores view and returns its table, or null when it did not load.
        /// </summary>
        public DataTable GetScoresTable()
        {
            LoadMemoryData(StringTable.RefreshScoreRanking());
            // The as-cast yields null when the grid is bound to anything other than a DataTable.
            return dataGrid.DataSource as DataTable;
        }

        private void OnOpenClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                // The dialog opens in the data folder when one is configured; cancelling leaves
                // the current file unchanged.
                dialog.Filter = StringTable.DatabaseFileFilter();
                ApplyDialogFolder(dialog);
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    SetFilePath(dialog.FileName);
                }
            }
        }

        private void ApplyDialogFolder(FileDialog dialog)
        {
            // The folder is applied only when it is set and exists. RestoreDirectory puts the
            // process's current directory back after the dialog closes.
            string folder = settings != null ? settings.DataFolder : null;
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                dialog.InitialDirectory = folder;
                dialog.RestoreDirectory = true;
            }
        }

        private void OnNewSessionClick(object sender, EventArgs e)
        {
            bool saved;
            // Saved is read before the form is disposed. The database dialog opens only when the
            // session form reports that it saved.
            using (NewSessionForm sessionForm = new NewSessionForm())
            {
                sessionForm.ShowDialog(this);
                saved = sessionForm.Saved;
            }
            if (saved)
            {
                using (CreateDatabaseForm databaseForm = new CreateDatabaseForm())
                {
                    databaseForm.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// Sets the active database and reloads the table list, even when the same path is chosen
        /// again. A backup of the file is made on every call.
        /// </summary>
        public void SetFilePath(string path)
        {
            // Compared case-insensitively before the box is overwritten, so "C:\A.mdb" and
            // "c:\a.MDB" count as the same file and the current selection and cache are kept.
            bool changed = !string.Equals(filePathBox.Text, path, StringComparison.OrdinalIgnoreCase);
            filePathBox.Text = path;
            fileNameLabel.Text = StringTable.FileNamePrefix() + Path.GetFileName(path);
            fileNameLabel.ForeColor = Color.Green;
            fileNameLabel.Font = new Font(fileNameLabel.Font, FontStyle.Bold);
            LoadTableList();
            if (changed)
            {
                // Only a different file resets the dashboard state, the selected files and the
                // import cache, so results from the previous database are not mixed into the new
                // one.
                DashboardForm.ResetState();
                SelectedFiles.Clear();
                ClearCache();
                AppendLog(StringTable.FileChangedMessage());
            }
            FileBackup.BackupFile(path, settings.ArchiveFolder, StringTable.BackupSuffix(), false);
            AppendLog(StringTable.FileLoadedMessage());
        }
    }
}
