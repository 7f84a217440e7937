using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using StringTables;
using VelnoLin;
using Xunit;
using static Program.Tests.Reflect;

namespace Program.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Calls the protected OnTick so the handler runs at once, without waiting for the interval
        /// or a message loop.
        /// </summary>
        static void Tick(System.Windows.Forms.Timer timer) => typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(timer, new object[] { EventArgs.Empty });

        /// <summary>Runs posted continuations and pumps messages until the condition holds (at most 20 seconds).</summary>
        static bool PumpUntil(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            // Drains the QueueContext's posted continuations, if it is current, before pumping
            // messages. The 20 ms sleep keeps the loop from spinning.
            while (!condition() && DateTime.Now < end) { (SynchronizationContext.Current as QueueContext)?.RunPosted(); Application.DoEvents(); Thread.Sleep(20); }
            // Checked once more after the deadline, so the caller's Assert sees the final state.
            return condition();
        }

        /// <summary>Answers an open file dialog with the given files.</summary>
        static void ChooseFiles(Form form, params string[] files)
        {
            // Works through private members of the file dialog's form. Quoted names separated by
            // spaces select several files at once.
            object dialog = Field<object>(form, "owner");
            Field<ComboBox>(dialog, "fileNameComboBox").Text = string.Join(" ", files.Select(f => "\"" + f + "\""));
            typeof(FileDialog).GetMethod("OnClickOpenSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { dialog, EventArgs.Empty });
        }

        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "windowtests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static string NewDatabase(string folder, string name)
        {
            string path = Path.Combine(folder, name + ".bws");
            Assert.True(Scoring.CreateDatabase(path, name, 2, 3, false, out string error), error);
            return path;
        }

        // J11: the settings dialog previews the session length from its spinners, and Save writes
        // the settings file (folder, switches, board time) that the next start reads.
        [Fact]
        public void SettingsDialogSavesFileTheNextStartReads()
        {
            string folder = NewFolder(), settingsFile = Path.Combine(folder, "settings.txt");
            // These statics outlive any one window. They are saved here and restored in the
            // finally block so other tests see the usual values.
            int minutes = frmMain.MinutesPerBoard, offset = frmMain.BoardOffset;
            bool autoRun = frmMain.AutoRun, autoStart = frmMain.AutoStartEnabled;
            string preview = null, saved = null, clubCode = frmMain.ClubCode;
            try
            {
                using (var main = new frmMain())
                {
                    // Points the window at a temporary settings file so the real one is neither
                    // read nor written.
                    typeof(frmMain).GetField("settingsPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, settingsFile);
                    frmMain.ClubCode = "CLUB7";
                    main.GetSettings().TemplateFolder = folder;
                    // A club logo in the data folder: the dialog shows it and releases it when disposed.
                    main.GetSettings().DataFolder = folder;
                    using (var logo = new System.Drawing.Bitmap(60, 60)) logo.Save(Path.Combine(folder, StringTable.ClubLogoFile()), System.Drawing.Imaging.ImageFormat.Png);
                    using (WhileModal(form =>
                    {
                        if (MessageText(form) != null)
                        {
                            saved = MessageText(form);
                            form.DialogResult = DialogResult.OK;
                        }
                        else if (form.Text == StringTable.Sp() && preview == null)
                        {
                            List<Control> controls = All(form).ToList();
                            List<NumericUpDown> spinners = controls.OfType<NumericUpDown>().ToList();
                            // The first spinner is minutes per board and the second is seconds
                            // less per extra board, as the preview check shows.
                            spinners[0].Value = 45;
                            spinners[1].Value = 60;
                            // The preview label is found by its 16 pt font and the folder box by
                            // its position, so moving either control breaks these lookups.
                            preview = controls.OfType<Label>().Single(l => l.Font.Size == 16f).Text;
                            controls.OfType<TextBox>().Single(t => t.Location.Y == 275).Text = folder;
                            controls.OfType<CheckBox>().Single(c => c.Text == StringTable.SettingsUpdateSwitch()).Checked = false;
                            controls.OfType<CheckBox>().Single(c => c.Text == StringTable.SA()).Checked = false;
                            controls.OfType<CheckBox>().Single(c => c.Text == StringTable.SB()).Checked = true;
                            // Clicked after this tick returns, so the timer answers the message box it shows.
                            Button save = controls.OfType<Button>().Single(b => b.Text == StringTable.SettingsSave());
                            form.BeginInvoke((Action)save.PerformClick);
                        }
                    }))
                        Call(main, "ShowSettingsDialog");
                }
                // 45 minutes a board less 60 seconds for each board after the second.
                Assert.Equal(string.Format(StringTable.SH(), 90, 0, 134, 0, 178, 0), preview);
                Assert.Equal(StringTable.SI(), saved);
                string[] lines = File.ReadAllLines(settingsFile);
                // The settings file is read by line position: 0 is the data folder, 3 the template
                // folder, 8 and 9 the board time, and 12 the club code.
                Assert.Equal(folder, lines[0]);
                Assert.Equal(new[] { "45", "60" }, lines.Skip(8).Take(2));
                Assert.Equal(new[] { folder, "CLUB7" }, new[] { lines[3], lines[12] });
                Assert.True(DashboardForm.useWideLayout);

                // Set true first, so only loading a file with SA unchecked can turn it false.
                frmMain.AutoRun = true;
                using (var next = new frmMain())
                {
                    typeof(frmMain).GetField("settingsPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(next, settingsFile);
                    Call(next, "LoadSettingsFile");
                    Assert.Equal(folder, next.GetSettings().DataFolder);
                    Assert.False(next.GetSettings().IsAutoUpdateEnabled);
                    Assert.False(frmMain.AutoRun);
                    Assert.Equal(45, frmMain.MinutesPerBoard);
                }
            }
            finally
            {
                frmMain.MinutesPerBoard = minutes;
                frmMain.BoardOffset = offset;
                frmMain.AutoRun = autoRun;
                frmMain.AutoStartEnabled = autoStart;
                DashboardForm.useWideLayout = false;
                frmMain.ClubCode = clubCode;
            }
        }

        /// <summary>
        /// Locked because the listener task adds requests from another thread.
        /// </summary>
        static bool Reported(List<string> requests) { lock (requests) return requests.Any(r => r.StartsWith("/startup?version=")); }

        // J12: a start with the update switch on checks the manifest (its address from the
        // application setting, here a listener on 127.0.0.1): a newer version shows the bar, and
        // the startup report goes to the same host; an equal version or a malformed manifest
        // announces nothing.
        [Fact]
        public async Task StartWithUpdateSwitchShowsNewerVersionBar()
        {
            // Port 0 makes the system pick a free port. It is released straight away so
            // HttpListener can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The newer manifest uses the running major version plus one with ".0", so it always
            // compares higher.
            int major = int.Parse(Regex.Match(Application.ProductVersion, "^\\d+").Value);
            string manifest = null, newer = "{\"update\": {\"version\": \"" + (major + 1) + ".0\", \"url\": \"http://127.0.0.1/get\", \"notes\": \"Faster\"}}";
            var requests = new List<string>();
            var settings = (ApplicationSettingsBase)typeof(frmMain).Assembly.GetType("Bridge.AppSettings").GetProperty("Default").GetValue(null);
            // This Mono field decides which thread the forms' context posts to. It is saved here
            // and restored in the finally block.
            FieldInfo invoke = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
            object previous = invoke.GetValue(null);
            Control here = null;
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                Task serving = Task.Run(async () =>
                {
                    while (server.IsListening)
                    {
                        HttpListenerContext context;
                        // GetContextAsync throws once the listener stops, which ends this loop.
                        try { context = await server.GetContextAsync(); } catch { return; }
                        lock (requests) requests.Add(context.Request.Url.PathAndQuery);
                        // Only the manifest path returns the manifest text; the startup report and
                        // any other path get "OK".
                        byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/surum.json" ? manifest : "OK");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                frmMain main = null;
                try
                {
                    settings["UpdateManifestUrl"] = "http://127.0.0.1:" + port + "/surum.json";
                    manifest = "{\"update\": {\"version\": \"" + Application.ProductVersion + "\", \"url\": \"http://127.0.0.1/get\"}}";
                    Assert.Null(await UpdateChecker.CheckForUpdateAsync());
                    // A truncated manifest must yield null rather than an exception.
                    manifest = "{\"update\": {\"version\": ";
                    Assert.Null(await UpdateChecker.CheckForUpdateAsync());

                    // Under Mono the forms' context posts to the thread that made the first control;
                    // this test's thread takes that part while the start's update check runs.
                    here = new Control();
                    here.CreateControl();
                    invoke.SetValue(null, here);
                    manifest = newer;
                    string folder = NewFolder();
                    main = StartMainWindow(Path.Combine(folder, "settings.txt"), folder, true);
                    // The bar and the report arrive independently, so the wait covers both before
                    // the bar is checked.
                    Assert.True(PumpUntil(() => Field<LinkLabel>(main, "statusLink") != null && Reported(requests)));
                    Assert.Equal(StringTable.SL() + (major + 1) + ".0" + StringTable.Sl() + "Faster" + StringTable.SM(), Field<LinkLabel>(main, "statusLink").Text);
                }
                finally
                {
                    if (main != null) CloseMainWindow(main);
                    invoke.SetValue(null, previous);
                    here?.Dispose();
                    // Puts back the default address so later starts do not use the loopback
                    // listener.
                    settings["UpdateManifestUrl"] = UpdateChecker.UpdateManifestUrl;
                    server.Stop();
                }
            }
        }

        // J15: the status box shows the round's time left, the validation poll shows the open
        // file's check in it, and the autosave timer makes a rolling backup copy.
        [Fact]
        public void OverlayAndTimers()
        {
            string folder = NewFolder(), archive = Path.Combine(folder, "archive");
            string db = NewDatabase(folder, "overlay");
            SynchronizationContext previous = SynchronizationContext.Current;
            // Posted continuations run only when PumpUntil drains this queue, which keeps their
            // order under the test's control.
            SynchronizationContext.SetSynchronizationContext(new QueueContext());
            try
            {
                using (var main = new frmMain())
                {
                    main.filePathBox.Text = db;
                    main.GetSettings().ArchiveFolder = archive;
                    Call(main, "InitializeOverlay");
                    Call(main, "InitializeTimers");

                    frmMain.SessionSeconds = 600;
                    // A 600-second round started 30 seconds ago leaves 570 seconds, or 569 if a
                    // second boundary passes: "9:30 left" or "9:29 left".
                    frmMain.SessionStart = DateTime.Now.AddSeconds(-30);
                    Tick(Field<System.Windows.Forms.Timer>(main, "overlayRefreshTimer"));
                    Assert.Equal(string.Format(StringTable.OverlayRoundFormat(), DashboardForm.displayedRound), Field<Label>(main, "overlayTitleLabel").Text);
                    Assert.Contains(Field<Label>(main, "boardLabel").Text, new[] { 570, 569 }.Select(s => string.Format(StringTable.OverlayPlayingFormat(), s / 60, s % 60)));

                    System.Windows.Forms.Timer poll = Field<System.Windows.Forms.Timer>(main, "autoRefreshTimer");
                    Assert.True(poll.Enabled);
                    Tick(poll);
                    Label status = Field<Label>(main, "overlayStatusLabel");
                    // Waits until the validation poll has written its status and is no longer
                    // running.
                    Assert.True(PumpUntil(() => status.Text.Length > 0 && !Field<bool>(main, "isRunning")));

                    Tick(Field<System.Windows.Forms.Timer>(main, "autoSaveTimer"));
                    // Exactly one file must appear anywhere under the backup folder.
                    Assert.True(PumpUntil(() => !Field<bool>(main, "isBusy") && Directory.Exists(archive) && Directory.GetFiles(archive, "*", SearchOption.AllDirectories).Length == 1));
                    // Stopped before disposal so no tick reaches a disposed window.
                    foreach (string timer in new[] { "overlayRefreshTimer", "autoRefreshTimer", "autoSaveTimer" })
                        Field<System.Windows.Forms.Timer>(main, timer).Stop();
                }
            }
            finally
            {
                frmMain.SessionStart = null;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // J20: the backup button copies the open file into the backup folder; the exit button
        // closes the main window, which ends the program, as the crash dialog does.
        [Fact]
        public void BackupButtonAndExitButton()
        {
            string folder = NewFolder(), archive = Path.Combine(folder, "archive");
            string db = NewDatabase(folder, "backup");
            var main = new frmMain();
            main.filePathBox.Text = db;
            main.GetSettings().ArchiveFolder = archive;
            Call(main, "OnBackupClick", main, EventArgs.Empty);
            string copy = Directory.GetFiles(archive, "*", SearchOption.AllDirectories).Single();
            // The copy's name begins with the source file's name.
            Assert.StartsWith("backup", Path.GetFileName(copy));
            Assert.Equal(File.ReadAllBytes(db), File.ReadAllBytes(copy));

            Call(main, "OnExitClick", main, EventArgs.Empty);
            Assert.True(main.IsDisposed);

            var window = new Form();
            window.Show();
            object handlers = typeof(frmMain).Assembly.GetType("Bridge.Program+ExceptionHandlers").GetField("Instance").GetValue(null);
            // Answering No to the crash dialog closes every open window, including this unrelated
            // one.
            using (WhileModal(form => { if (MessageText(form) != null) form.DialogResult = DialogResult.No; }))
                Call(handlers, "OnThreadException", null, new ThreadExceptionEventArgs(new InvalidOperationException("crash")));
            Assert.True(window.IsDisposed);
            // Takes the quit that the exit posted, so the dialogs of later tests still open.
            Application.DoEvents();
        }

        // J16 from the main window: two chosen session files are listed in the merged window.
        [Fact]
        public void MergedWindowListsChosenFiles()
        {
            string folder = NewFolder();
            string first = NewDatabase(folder, "first"), second = NewDatabase(folder, "second");
            // SelectedFiles is static, so it is emptied before and after to keep other tests out
            // of this one.
            frmMain.SelectedFiles.Clear();
            try
            {
                using (var main = new frmMain())
                {
                    using (WhileModal(form => { if (form.GetType().Name == "DialogForm") ChooseFiles(form, first, second); }))
                        Call(main, "OnAddResultFilesClick", main, EventArgs.Empty);
                    // Files are kept in the order they were chosen.
                    Assert.Equal(new[] { first, second }, frmMain.SelectedFiles);
                    MainForm2 merged = MainForm2.GetCurrent();
                    Assert.NotNull(merged);
                    merged.Close();
                }
            }
            finally
            {
                frmMain.SelectedFiles.Clear();
                frmMain.ClearCache();
            }
        }

        // J13 from the main window: the report button opens the viewer once (kept while open); closing
        // it shows its report in the main window's status box.
        [Fact]
        public void ReportButtonViewerResultReachesMainWindow()
        {
            string db = NewDatabase(NewFolder(), "report");
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new QueueContext());
            try
            {
                using (var main = new frmMain())
                {
                    main.filePathBox.Text = db;
                    Call(main, "InitializeOverlay");
                    Call(main, "OnReportClick", main, EventArgs.Empty);
                    ResultsForm viewer = Field<ResultsForm>(main, "activeViewer");
                    Assert.NotNull(viewer);
                    // A second click while the viewer is open reuses it.
                    Call(main, "OnReportClick", main, EventArgs.Empty);
                    Assert.Same(viewer, Field<ResultsForm>(main, "activeViewer"));
                    // The viewer loads its report when shown; the test runs that load itself, with its
                    // continuation queued here (making the forms put Mono's own context back in place).
                    SynchronizationContext.SetSynchronizationContext(new QueueContext());
                    Task load = (Task)Call(viewer, "LoadReportAsync");
                    Assert.True(PumpUntil(() => load.IsCompleted && DataValidator.CurrentReport != null && DataValidator.CurrentReport.FilePath == db));
                    viewer.Close();
                    // Closing the viewer clears the reference so the next click opens a new one.
                    Assert.Null(Field<ResultsForm>(main, "activeViewer"));
                    // A new database checks without errors, so the status box shows the clean
                    // text.
                    Assert.Equal(StringTable.ValidationClean(), Field<Label>(main, "overlayStatusLabel").Text);
                    Field<System.Windows.Forms.Timer>(main, "overlayRefreshTimer").Stop();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
