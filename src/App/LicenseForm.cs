/*
 * Shows a window that lists the sessions held by ScoreHttpServer in a read-only grid, with address
 * and license text above it and session and license actions below it. The constructor records the
 * instance as current, builds all controls and starts a two-second timer whose ticks call
 * RefreshSessions. RefreshSessions rebuilds the address text, the license label and all session
 * rows. Choosing a license file copies it into place and then redraws the license label. Closing
 * the form stops the timer and clears the current instance.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VelnoLin;
using StringTables;

namespace App
{
    public partial class LicenseForm : Form
    {
        private readonly Label lblInfo = new Label();
        private readonly Label lblLic = new Label();

        /// <summary>
        /// Refreshes at once after clearing the caches, so the grid does not wait up to two seconds
        /// for the next tick.
        /// </summary>
        private void OturumTemizle()
        {
            ScoreHttpServer.ClearClientCaches();
            RefreshSessions();
        }

        /// <summary>
        /// Copies the chosen file over the path returned by LicenseStore.A(), replacing any
        /// existing file. It then reports from LicenseStore.B() either KulupAdi, MasaLimit and the
        /// optional GecerlilikBitis when GecerliMi is true, or Sebep otherwise.
        /// </summary>
        private void LisansSec()
        {
            var d = new OpenFileDialog();
            d.Filter = StringTable.QO();
            d.Title = StringTable.Qo();
            using (var ofd = d)
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The folder is created first because File.Copy throws when the destination
                    // directory is missing; CreateDirectory does nothing if it already exists.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LicenseStore.A()));
                    System.IO.File.Copy(ofd.FileName, LicenseStore.A(), true);
                    LicenseStore.b();
                    var durum = LicenseStore.B();
                    if (durum.GecerliMi)
                        System.Windows.Forms.MessageBox.Show(this,
                            string.Format(StringTable.QP(), durum.KulupAdi, durum.MasaLimit)
                            + (string.IsNullOrEmpty(durum.GecerlilikBitis) ? StringTable.R() : StringTable.Qp() + durum.GecerlilikBitis),
                            StringTable.QQ(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    else
                        System.Windows.Forms.MessageBox.Show(this, StringTable.Qq() + durum.Sebep + StringTable.oz(), StringTable.QQ(),
                            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    // Reached only when the copy succeeded. If the copy throws, the catch shows
                    // ex.Message instead, and the label is next redrawn by the timer.
                    LisansEtiketiGuncelle();
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(this, StringTable.QR() + ex.Message, StringTable.QQ(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// The colour starts as TextMain, becomes Amber when GecerlilikBitis is 8 to 30 days away,
        /// and becomes Warn at 7 days or fewer or when GecerliMi is false. An empty or unparsable
        /// GecerlilikBitis leaves kalan as R().
        /// </summary>
        private void LisansEtiketiGuncelle()
        {
            var durum = LicenseStore.B();
            if (durum.GecerliMi)
            {
                var kalan = StringTable.R();
                lblLic.ForeColor = TextMain;
                if (!string.IsNullOrEmpty(durum.GecerlilikBitis)
                    && DateTime.TryParse(durum.GecerlilikBitis, out var bit))
                {
                    // Subtracting dates without the time of day counts whole calendar days. For
                    // example, an end on the 20th checked on the 15th gives gun = 5 and takes the
                    // Warn branch; a past date gives a negative gun, which lands there too.
                    var gun = (bit.Date - DateTime.Now.Date).Days;
                    if (gun <= 7)
                    {
                        kalan = string.Format(StringTable.Qr(), durum.GecerlilikBitis, gun);
                        lblLic.ForeColor = Warn;
                    }
                    else if (gun <= 30)
                    {
                        kalan = string.Format(StringTable.QS(), durum.GecerlilikBitis, gun);
                        lblLic.ForeColor = Amber;
                    }
                    else
                        kalan = StringTable.cj() + durum.GecerlilikBitis + StringTable.Qs();
                }
                lblLic.Text = string.Format(StringTable.QT(), durum.KulupAdi, durum.MasaLimit) + kalan;
            }
            else
            {
                lblLic.ForeColor = Warn;
                lblLic.Text = StringTable.Qt() + durum.Sebep;
            }
        }

        /// <summary>
        /// Set by the constructor and reset to null on FormClosed. Opening a second form replaces
        /// the reference.
        /// </summary>
        private static LicenseForm instance;
        public static LicenseForm GetCurrent() { return instance; } private static void SetCurrent(LicenseForm value) { instance = value; }

        private static readonly Color BgDark = Color.FromArgb(15, 23, 42);
        private static readonly Color PanelBg = Color.FromArgb(30, 41, 59);
        private static readonly Color TextMain = Color.FromArgb(226, 232, 240);
        private static readonly Color Caption = Color.FromArgb(56, 189, 248);
        private static readonly Color Amber = Color.FromArgb(250, 204, 21);
        private static readonly Color Warn = Color.FromArgb(248, 113, 113);

        private readonly DataGridView grid = new DataGridView();
        private readonly Timer timer = new Timer();

        public LicenseForm()
        {
            SetCurrent(this);
            Text = StringTable.QG();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 520);
            BackColor = BgDark;
            ForeColor = TextMain;
            Font = new Font(StringTable.DL(), 9.0f);

            // Within the panel, the Fill label is added before the right-docked buttons, so the
            // buttons get their widths first and the label takes the rest.
            var pnlInfo = new Panel { Dock = DockStyle.Top, Height = 148, BackColor = PanelBg, Padding = new Padding(12, 10, 12, 10) };
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.ForeColor = TextMain;
            lblInfo.Font = new Font(StringTable.hs(), 10f);
            lblInfo.Text = StringTable.Qg();
            var btnCopy = new Button { Text = StringTable.QH(), Dock = DockStyle.Right, Width = 150, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(51, 65, 85), ForeColor = TextMain, UseVisualStyleBackColor = false };
            // Any clipboard exception, such as another process holding the clipboard, is
            // swallowed, so the click then does nothing.
            btnCopy.Click += (s, e) => { try { System.Windows.Forms.Clipboard.SetText(lblInfo.Text); } catch { } };
            var btnManage = new Button { Text = StringTable.Qh(), Dock = DockStyle.Right, Width = 170, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, UseVisualStyleBackColor = false };
            btnManage.Click += (s, e) => { using (var frm = new QrCatalogForm()) frm.ShowDialog(this); };
            pnlInfo.Controls.Add(lblInfo);
            pnlInfo.Controls.Add(btnCopy);
            pnlInfo.Controls.Add(btnManage);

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
            grid.DefaultCellStyle.BackColor = BgDark;
            grid.DefaultCellStyle.ForeColor = TextMain;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(51, 65, 85);
            grid.DefaultCellStyle.SelectionForeColor = Color.White;
            grid.GridColor = Color.FromArgb(51, 65, 85);
            // The first argument is the column Name, the key used below and in RefreshSessions for
            // widths, tooltips and colours. The cells passed to Rows.Add must follow this column
            // order.
            grid.Columns.Add(StringTable.m(), StringTable.kE());
            grid.Columns.Add(StringTable.QI(), StringTable.Qi());
            grid.Columns.Add(StringTable.QJ(), StringTable.Qj());
            grid.Columns.Add(StringTable.QK(), StringTable.Qk());
            grid.Columns.Add(StringTable.QL(), StringTable.Ql());
            grid.Columns.Add(StringTable.QM(), StringTable.Qm());
            grid.Columns[StringTable.m()].Width = 70;
            grid.Columns[StringTable.QI()].Width = 130;
            grid.Columns[StringTable.QJ()].Width = 130;
            grid.Columns[StringTable.QK()].Width = 110;
            grid.Columns[StringTable.QL()].Width = 60;
            grid.Columns[StringTable.QM()].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            var pnlActions = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = PanelBg, Padding = new Padding(12, 6, 12, 6) };
            var btnClear = new Button { Text = StringTable.QN(), Dock = DockStyle.Left, Width = 130, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(51, 65, 85), ForeColor = TextMain, UseVisualStyleBackColor = false };
            btnClear.Click += (s, e) => OturumTemizle();
            var btnSelectLic = new Button { Text = StringTable.Qn(), Dock = DockStyle.Right, Width = 180, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(51, 65, 85), ForeColor = TextMain, UseVisualStyleBackColor = false };
            btnSelectLic.Click += (s, e) => LisansSec();
            lblLic.Dock = DockStyle.Fill;
            lblLic.TextAlign = ContentAlignment.MiddleRight;
            lblLic.ForeColor = TextMain;
            pnlActions.Controls.Add(lblLic);
            pnlActions.Controls.Add(btnClear);
            pnlActions.Controls.Add(btnSelectLic);

            // The grid is added before the panels so that docking places the bottom and top panels
            // first and the grid fills the remaining space.
            Controls.Add(grid);
            Controls.Add(pnlActions);
            Controls.Add(pnlInfo);

            timer.Interval = 2000;
            timer.Tick += (s, e) => RefreshSessions();
            timer.Start();
            // Stopping the timer keeps ticks from rebuilding a closed form, and clearing the
            // instance makes GetCurrent return null.
            FormClosed += (s, e) => { timer.Stop(); SetCurrent(null); };

            RefreshSessions();
        }

        public void RefreshSessions()
        {
            UpdateLicenseInfo();
            LisansEtiketiGuncelle();
            // Read before Rows.Clear resets scrolling. At the end it is restored only if that
            // index still exists; for example, index 12 is skipped when only 8 sessions remain.
            var ilkGorunenSatir = grid.FirstDisplayedScrollingRowIndex;
            grid.Rows.Clear();
            // For ordering, an empty CurrentKey is replaced by StringTable.sF(), and ties break on
            // ClientAddress. ToList takes a snapshot before any rows are added.
            var oturumlar = ScoreHttpServer.ClientSessions.Values
                .OrderBy(o => !string.IsNullOrEmpty(o.CurrentKey) ? o.CurrentKey : StringTable.sF())
                .ThenBy(o => o.ClientAddress).ToList();
            foreach (var session in oturumlar)
            {
                var sn = (DateTime.Now - session.LastSeen).TotalSeconds;
                // Under a minute shows whole seconds, under an hour whole minutes, and anything
                // older shows the LastSeen timestamp. For example, 150 s gives (int)(150 / 60) = 2
                // minutes, and 45.8 s gives 45.
                var zamanMetni = sn < 60
                    ? string.Format(StringTable.Qu(), (int)sn)
                    : sn < 3600
                        ? string.Format(StringTable.QU(), (int)(sn / 60))
                        : session.LastSeen.ToString(StringTable.pR());
                var idx = grid.Rows.Add((string.IsNullOrEmpty(session.CurrentKey) ? StringTable.Dj() : session.CurrentKey) + (session.IsBlocked() ? StringTable.QV() : StringTable.R()), session.ClientAddress,
                    string.IsNullOrEmpty(session.ClientLabel) ? StringTable.Dj() : session.ClientLabel, zamanMetni, session.RequestCount.ToString(), session.LastPath);
                // Blocked takes precedence over age: the whole row turns yellow and the first cell
                // shows ViolationDetails as a tooltip. Otherwise rows idle over 120 s are dimmed,
                // and rows seen within 10 s get only their time cell coloured green.
                if (session.IsBlocked())
                {
                    grid.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(253, 224, 71);
                    grid.Rows[idx].Cells[StringTable.m()].ToolTipText = StringTable.Qv() + session.ViolationDetails + StringTable.QW();
                }
                else if (sn > 120)
                    grid.Rows[idx].DefaultCellStyle.ForeColor = Color.FromArgb(100, 116, 139);
                else if (sn < 10)
                    grid.Rows[idx].Cells[StringTable.QK()].Style.ForeColor = Color.FromArgb(34, 197, 94);
            }
            if (ilkGorunenSatir >= 0 && ilkGorunenSatir < grid.Rows.Count)
                grid.FirstDisplayedScrollingRowIndex = ilkGorunenSatir;
        }
    }
}
