using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using VelnoLin;

namespace Program.Tests
{
    /// <summary>Reaches the forms' private fields and handlers and answers their dialogs, as the tests drive them.</summary>
    static class Reflect
    {
        internal static T Field<T>(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(name);
        }

        internal static object Call(object owner, string name, params object[] args) => owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);

        /// <summary>While a modal dialog runs, hands every open form to the handler.</summary>
        internal static System.Windows.Forms.Timer WhileModal(Action<Form> handler)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) if (form.Visible) handler(form); };
            timer.Start();
            return timer;
        }

        /// <summary>Runs a request on another thread while this thread, the main window's, serves its Invoke calls.</summary>
        internal static T Pump<T>(Func<Task<T>> request)
        {
            Task<T> task = Task.Run(request);
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return task.Result;
        }

        /// <summary>
        /// Writes a settings file as the settings dialog does (data folder, no database, server on,
        /// the update switch as given, no diagnostics, the other switches as they stand), then
        /// shows the main window as Bridge.Program.Main starts it, with no score server left
        /// running from another test.
        /// </summary>
        internal static frmMain StartMainWindow(string settingsFile, string dataFolder, bool autoUpdate)
        {
            string Flag(bool on) => on ? "1" : "0";
            File.WriteAllLines(settingsFile, new[] { dataFolder, "", dataFolder, "", "1", Flag(autoUpdate), "1", Flag(frmMain.AutoStartEnabled), frmMain.MinutesPerBoard.ToString(), frmMain.BoardOffset.ToString(), "0", Flag(frmMain.AutoRun), "" });
            FieldInfo listener = typeof(ScoreHttpServer).GetField("listener", BindingFlags.NonPublic | BindingFlags.Static);
            ((HttpListener)listener.GetValue(null))?.Close();
            listener.SetValue(null, null);
            DiscoveryResponder.Stop();
            var main = new frmMain();
            typeof(frmMain).GetField("settingsPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, settingsFile);
            main.Show();
            return main;
        }

        /// <summary>Closes the started main window with the dashboard and stops the window's timers.</summary>
        internal static void CloseMainWindow(frmMain main)
        {
            if (!DashboardForm.Current.IsDisposed) DashboardForm.Current.Close();
            foreach (string timer in new[] { "overlayRefreshTimer", "autoRefreshTimer", "autoSaveTimer" })
                Field<System.Windows.Forms.Timer>(main, timer)?.Stop();
            main.Dispose();
        }

        internal static string MessageText(Form form) => form.GetType().Name == "MessageBoxForm" ? Field<string>(form, "msgbox_text") : null;

        internal static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>The rows a query gives on a session database, each as its values joined by "|".</summary>
        internal static List<string> Rows(string path, string sql)
        {
            var values = new List<string>();
            using (var conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                using (var reader = new SQLiteCommand(sql, conn).ExecuteReader())
                    while (reader.Read()) values.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
            }
            return values;
        }
    }

    /// <summary>
    /// Collects the continuations that awaits in the form code post, so the test runs them on
    /// its own thread (under Mono a WindowsFormsSynchronizationContext may post to another
    /// test's thread).
    /// </summary>
    internal class QueueContext : SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<Tuple<SendOrPostCallback, object>> posted = new System.Collections.Concurrent.ConcurrentQueue<Tuple<SendOrPostCallback, object>>();
        public override void Post(SendOrPostCallback d, object state) => posted.Enqueue(Tuple.Create(d, state));
        public void RunPosted() { while (posted.TryDequeue(out var item)) item.Item1(item.Item2); }
    }
}
