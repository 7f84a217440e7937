/*
 * Creates a new database file from a template and provides the dialog that collects its settings.
 * SheetTemplate works out, for a grid size of 8 or 10, the slots of each row, whose positions
 * rotate through a fixed range with Wrap, and one label per position taken from row 1's rotation.
 * CreateDatabase copies the template from the executable's folder to the target path. It then
 * writes a first record, page records, the slots and the labels in one OleDb transaction, and
 * deletes the copy if anything fails. CreateDatabaseForm checks the name typed in nameBox, builds
 * a path in the configured DataFolder, creates the file through StorageManager and then points the
 * main form at it.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using StringTables;

namespace App
{
    public static class SheetTemplate
    {
        /// <summary>
        /// Only these two sizes have layouts: BuildLayout returns null for any other size, and
        /// BuildLabelItems treats every size other than 8 as 10.
        /// </summary>
        public static readonly int[] ValidGridSizes = { 8, 10 };

        /// <summary>
        /// Ceiling division by four: 8 gives 11/4 = 2 pages and 10 gives 13/4 = 3.
        /// </summary>
        public static int CalcPageCount(int boyut) { return (boyut + 3) / 4; }

        /// <summary>
        /// Size 8 rotates through only 7 positions because its eighth position is fixed, so its row
        /// limit is 7. Every other size passes through unchanged.
        /// </summary>
        public static int NormalizeGridSize(int boyut) { return boyut == 8 ? 7 : boyut; }

        /// <summary>
        /// Lists the allowed row counts from 4 up to the normalized size: 8 gives 4..7 and 10 gives
        /// 4..10. Sizes below 4 give an empty array because the count is clamped at 0.
        /// </summary>
        public static int[] GetSizeRange(int boyut)
        {
            int sonSatir = NormalizeGridSize(boyut);
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(4, Math.Max(0, sonSatir - 3)));
        }

        /// <summary>
        /// One-based rotation that shifts deger by kayma inside 1..mod, for example Wrap(5,3,7) =
        /// (4+3)%7+1 = 1. It expects deger ≥ 1 and kayma ≥ 0, since C#'s signed % can give results
        /// ≤ 0 otherwise.
        /// </summary>
        static int Wrap(int deger, int kayma, int mod) { return (deger - 1 + kayma) % mod + 1; }

        /// <summary>
        /// Returns null for a bad size or row count, so callers must check the result. On each row
        /// the offsets used across all groups are distinct within the rotation, so each position is
        /// used exactly once. Size 8 covers 1..8, with Left 8 fixed, and size 10 covers 1..12, with
        /// 11 and 12 fixed. Row 1 of size 8 is group 1 Left 8, Top 1, Right 3, Bottom 4, and group
        /// 2 Left 5, Top 7, Right 6, Bottom 2.
        /// </summary>
        public static List<LayoutSlot> BuildLayout(int boyut, int satirSayisi, int aralik)
        {
            if (!System.Linq.Enumerable.Contains(ValidGridSizes, boyut)) return null;
            if (satirSayisi < 1 || satirSayisi > NormalizeGridSize(boyut)) return null;
            var list = new List<LayoutSlot>();

            for (int i = 1; i <= satirSayisi; i++)
            {
                // Each row gets the next block of aralik numbers. With aralik 4, row 1 gets 1..4
                // and row 2 gets 5..8.
                int ilk = (i - 1) * aralik + 1;
                int son = i * aralik;
                if (boyut == 8)
                {
                    list.Add(new LayoutSlot { Group = 1, Row = i, Left = 8, Top = Wrap(i, 0, 7), Right = Wrap(i, 2, 7), Bottom = Wrap(i, 3, 7), FirstNumber = ilk, LastNumber = son });
                    list.Add(new LayoutSlot { Group = 2, Row = i, Left = Wrap(i, 4, 7), Top = Wrap(i, 6, 7), Right = Wrap(i, 5, 7), Bottom = Wrap(i, 1, 7), FirstNumber = ilk, LastNumber = son });
                }
                else
                {
                    list.Add(new LayoutSlot { Group = 1, Row = i, Left = Wrap(i, 6, 10), Top = Wrap(i, 7, 10), Right = Wrap(i, 9, 10), Bottom = Wrap(i, 1, 10), FirstNumber = ilk, LastNumber = son });
                    list.Add(new LayoutSlot { Group = 2, Row = i, Left = Wrap(i, 4, 10), Top = Wrap(i, 8, 10), Right = Wrap(i, 2, 10), Bottom = Wrap(i, 5, 10), FirstNumber = ilk, LastNumber = son });
                    // Group 3 has the same number range on every row, the block just after all
                    // group 1 and 2 rows. Example: satirSayisi 3, aralik 4 gives 13..16 on each
                    // row. Right 11 and Bottom 12 are fixed and fall outside the 1..10 rotation.
                    list.Add(new LayoutSlot { Group = 3, Row = i, Left = Wrap(i, 0, 10), Top = Wrap(i, 3, 10), Right = 11, Bottom = 12, FirstNumber = satirSayisi * aralik + 1, LastNumber = (satirSayisi + 1) * aralik });
                }
            }
            return list;
        }

        /// <summary>
        /// Repeats row 1's positions from BuildLayout as (group, label, position) tuples. The four
        /// labels go with Left, Top, Right and Bottom in that order within each group. Any boyut
        /// other than 8 takes the size-10 branch.
        /// </summary>
        public static List<Tuple<int, string, int>> BuildLabelItems(int boyut)
        {
            List<Tuple<int, string, int>> list = new List<Tuple<int, string, int>>();
            if (boyut == 8)
            {
                list.Add(Tuple.Create(1, StringTable.cE(), 8));
                list.Add(Tuple.Create(1, StringTable.ce(), Wrap(1, 0, 7)));
                list.Add(Tuple.Create(1, StringTable.cF(), Wrap(1, 2, 7)));
                list.Add(Tuple.Create(1, StringTable.cT(), Wrap(1, 3, 7)));
                list.Add(Tuple.Create(2, StringTable.cE(), Wrap(1, 4, 7)));
                list.Add(Tuple.Create(2, StringTable.ce(), Wrap(1, 6, 7)));
                list.Add(Tuple.Create(2, StringTable.cF(), Wrap(1, 5, 7)));
                list.Add(Tuple.Create(2, StringTable.cT(), Wrap(1, 1, 7)));
            }
            else
            {
                list.Add(Tuple.Create(1, StringTable.cE(), Wrap(1, 6, 10)));
                list.Add(Tuple.Create(1, StringTable.ce(), Wrap(1, 7, 10)));
                list.Add(Tuple.Create(1, StringTable.cF(), Wrap(1, 9, 10)));
                list.Add(Tuple.Create(1, StringTable.cT(), Wrap(1, 1, 10)));
                list.Add(Tuple.Create(2, StringTable.cE(), Wrap(1, 4, 10)));
                list.Add(Tuple.Create(2, StringTable.ce(), Wrap(1, 8, 10)));
                list.Add(Tuple.Create(2, StringTable.cF(), Wrap(1, 2, 10)));
                list.Add(Tuple.Create(2, StringTable.cT(), Wrap(1, 5, 10)));
                list.Add(Tuple.Create(3, StringTable.cE(), Wrap(1, 0, 10)));
                list.Add(Tuple.Create(3, StringTable.ce(), Wrap(1, 3, 10)));
                list.Add(Tuple.Create(3, StringTable.cF(), 11));
                list.Add(Tuple.Create(3, StringTable.cT(), 12));
            }
            return list;
        }

        /// <summary>
        /// Reports failure through false and hata instead of throwing. The early checks (bad
        /// layout, missing template, existing target) return before anything is written, so an
        /// existing file at dosyaYolu is never deleted. Once the copy exists, any exception removes
        /// it.
        /// </summary>
        public static bool CreateDatabase(string dosyaYolu, string masaAdi, int boyut, int satirSayisi, int aralik, out string hata)
        {
            hata = null;
            try
            {
                var satirlar = BuildLayout(boyut, satirSayisi, aralik);
                if (satirlar == null) { hata = boyut + StringTable.nY() + satirSayisi + StringTable.ny(); return false; }

                // The template is looked up in the executable's base directory, not the current
                // working directory.
                string kaynakSablon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.NR());
                if (!File.Exists(kaynakSablon)) { hata = StringTable.nU() + kaynakSablon; return false; }
                if (File.Exists(dosyaYolu)) { hata = StringTable.NS() + dosyaYolu; return false; }

                File.Copy(kaynakSablon, dosyaYolu);

                int sayfaAdet = CalcPageCount(boyut);

                using (OleDbConnection conn = new OleDbConnection(StringTable.aZ() + OleDbProvider.ProviderName + StringTable.az() + dosyaYolu + StringTable.BA()))
                {
                    conn.Open();
                    // All inserts share one transaction, so a failure leaves no partial rows. The
                    // rethrow after Rollback lets the outer catch still set hata and delete the
                    // copied file.
                    using (OleDbTransaction tr = conn.BeginTransaction())
                    {
                        try
                        {
                            // This first insert stores the page count. Each later insert also
                            // starts with the value 1. Execute binds values by position, so each
                            // argument list must match its SQL string's placeholders in count and
                            // order.
                            Execute(conn, tr, StringTable.Ns(),
                                1, StringTable.aG(), sayfaAdet, 0, 0,
                                1, 1, 1, DBNull.Value, 0);

                            // One record per page, with the loop index 1..sayfaAdet as its second
                            // value.
                            for (int i = 1; i <= sayfaAdet; i++)
                                Execute(conn, tr, StringTable.NT(),
                                    1, i, 1, 0, 2, 0, 0, 0, 1, DBNull.Value, DBNull.Value, false
                            );

                            // Two rows per layout row for size 8, three for size 10.
                            foreach (var x in satirlar)
                                Execute(conn, tr, StringTable.nZ(),
                                    1, x.Group, x.Row, x.Left, x.Top, x.FirstNumber, x.LastNumber, x.Right, x.Bottom);

                            foreach (var sabit in BuildLabelItems(boyut))
                            {
                                // Only positions above boyut get the dt() value. That means
                                // positions 11 and 12 for size 10, and none for size 8, whose
                                // highest position is 8.
                                object secili = sabit.Item3 > boyut ? StringTable.dt() : (object)DBNull.Value;
                                Execute(conn, tr, StringTable.nz(),
                                    1, sabit.Item1, sabit.Item2, secili, sabit.Item3);
                            }

                            tr.Commit();
                        }
                        catch
                        {
                            tr.Rollback();
                            throw;
                        }
                    }
                }

                Logger.LogInfo(StringTable.OA() + masaAdi + StringTable.NV() + dosyaYolu + StringTable.nW() + boyut + StringTable.Oa() + satirSayisi + StringTable.Nx() + aralik + StringTable.NY());
                return true;
            }
            catch (Exception ex)
            {
                hata = ex.Message;
                Logger.LogException(StringTable.OB(), ex);
                // Best-effort cleanup: any error here is swallowed, so hata keeps the original
                // exception's message.
                try { if (File.Exists(dosyaYolu)) File.Delete(dosyaYolu); } catch { }
                return false;
            }
        }

        /// <summary>
        /// OleDb binds parameters by position and ignores their names, which is why they can all
        /// share the name from l(). The order of parametreler must follow the order of placeholders
        /// in sql.
        /// </summary>
        static void Execute(OleDbConnection conn, OleDbTransaction tr, string sql, params object[] parametreler)
        {
            using (OleDbCommand komut = new OleDbCommand(sql, conn, tr))
            {
                foreach (object p in parametreler)
                    komut.Parameters.AddWithValue(StringTable.l(), p);
                komut.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One slot: a group on a row, its four positions and the inclusive number range
        /// FirstNumber..LastNumber.
        /// </summary>
        public class LayoutSlot
        {
            public int Group;
            public int Row;
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            public int FirstNumber;
            public int LastNumber;
        }
    }

    /// <summary>
    /// Collects a name, two player names and a size, then creates the file. On success it closes
    /// with DialogResult OK after giving the new path to the main form. Player names are trimmed
    /// but may be empty.
    /// </summary>
    public class CreateDatabaseForm : Form
    {
        readonly TextBox nameBox = new TextBox();
        readonly ComboBox firstPlayerBox = new ComboBox();
        readonly ComboBox secondPlayerBox = new ComboBox();
        readonly ComboBox sizeBox = new ComboBox();
        readonly Label statusLabel = new Label();

        static readonly Color BackgroundColor = Color.FromArgb(15, 23, 42);
        static readonly Color InputColor = Color.FromArgb(30, 41, 59);
        static readonly Color TextColor = Color.FromArgb(226, 232, 240);
        static readonly Color AccentColor = Color.FromArgb(56, 189, 248);
        static readonly Color ErrorColor = Color.FromArgb(248, 113, 113);

        public CreateDatabaseForm()
        {
            Text = StringTable.Ob();
            StartPosition = FormStartPosition.CenterScreen;
            // The 380-pixel controls fill the 420-pixel client width minus the panel's 20-pixel
            // padding on each side.
            ClientSize = new Size(420, 430);
            BackColor = BackgroundColor;
            ForeColor = TextColor;
            Font = new Font(StringTable.DL(), 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            Panel kap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };

            Label lblInfo = new Label { Text = StringTable.OC(), Left = 0, Top = 0, Width = 380, Height = 40, ForeColor = Color.FromArgb(148, 163, 184) };

            Label lblAd = new Label { Text = StringTable.Oc(), Left = 0, Top = 50, Width = 380 };
            nameBox.Left = 0; nameBox.Top = 72; nameBox.Width = 380;
            nameBox.BackColor = InputColor; nameBox.ForeColor = TextColor; nameBox.BorderStyle = BorderStyle.FixedSingle;
            nameBox.Text = DateTime.Now.ToString(StringTable.OD()) + StringTable.Od();
            // KeyPress blocks typed spaces, and the TextChanged handler below turns pasted spaces
            // into underscores. Setting Text there raises TextChanged again, but the second pass
            // finds no spaces and stops.
            nameBox.KeyPress += delegate(object s, KeyPressEventArgs e) { if (e.KeyChar == ' ') e.Handled = true; };
            nameBox.TextChanged += (s, e) =>
            {
                if (nameBox.Text.Contains(' '))
                {
                    // The caret is saved because assigning Text resets the selection. It is
                    // restored and clamped to the new text length.
                    int caret = nameBox.SelectionStart;
                    nameBox.Text = nameBox.Text.Replace(' ', '_');
                    nameBox.SelectionStart = Math.Min(caret, nameBox.Text.Length);
                }
            };

            List<string> oyuncular = StorageManager.LoadRecentNames();
            Label lblKral = new Label { Text = StringTable.OE(), Left = 0, Top = 108, Width = 380 };
            KomboHazirla(firstPlayerBox, 130, oyuncular);
            Label lblDama = new Label { Text = StringTable.Oe(), Left = 0, Top = 166, Width = 380 };
            KomboHazirla(secondPlayerBox, 188, oyuncular);

            Label lblBoyut = new Label { Text = StringTable.OF(), Left = 0, Top = 224, Width = 380 };
            sizeBox.Left = 0; sizeBox.Top = 246; sizeBox.Width = 180; sizeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            sizeBox.BackColor = InputColor; sizeBox.ForeColor = TextColor;
            // DropDownList allows only these values, and 24 is preselected. So SelectedItem always
            // holds a boxed int for the cast in OnCreateClick.
            int[] acikBoyutlar = new int[] { 8, 12, 16, 20, 24, 28, 32, 36, 40, 48 };
            foreach (int size in acikBoyutlar) sizeBox.Items.Add(size);
            sizeBox.SelectedItem = 24;

            Label lblNot = new Label { Text = StringTable.Of(), Left = 0, Top = 284, Width = 380, Height = 48, ForeColor = Color.FromArgb(148, 163, 184) };
            statusLabel.Left = 0; statusLabel.Top = 336; statusLabel.Width = 380; statusLabel.Height = 36; statusLabel.ForeColor = ErrorColor;

            Button btnOlustur = new Button { Text = StringTable.OG(), Left = 0, Top = 378, Width = 180, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = AccentColor, ForeColor = Color.FromArgb(6, 40, 58), Font = new Font(StringTable.DL(), 10F, FontStyle.Bold), UseVisualStyleBackColor = false };
            btnOlustur.Click += OnCreateClick;

            // A button with DialogResult Cancel closes the dialog when clicked, without needing
            // its own handler.
            Button btnIptal = new Button { Text = StringTable.Og(), Left = 200, Top = 378, Width = 180, Height = 36, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(51, 65, 85), ForeColor = TextColor, UseVisualStyleBackColor = false, DialogResult = DialogResult.Cancel };

            kap.Controls.AddRange(new Control[] { lblInfo, lblAd, nameBox, lblKral, firstPlayerBox, lblDama, secondPlayerBox, lblBoyut, sizeBox, lblNot, statusLabel, btnOlustur, btnIptal });
            Controls.Add(kap);
        }

        /// <summary>
        /// The DropDown style lets the user type a name that is not in the recent list, and
        /// MaxLength limits typed input to 40 characters.
        /// </summary>
        void KomboHazirla(ComboBox box, int top, List<string> ogeler)
        {
            box.Left = 0; box.Top = top; box.Width = 380; box.DropDownStyle = ComboBoxStyle.DropDown;
            box.BackColor = InputColor; box.ForeColor = TextColor; box.MaxLength = 40;
            foreach (string og in ogeler) box.Items.Add(og);
        }

        void OnCreateClick(object s, EventArgs e)
        {
            // Each attempt starts by setting statusLabel to R(). Every failure path below then
            // overwrites it with its own message.
            statusLabel.Text = StringTable.R();

            string masaAdi = nameBox.Text.Trim();
            if (masaAdi.Length == 0) { statusLabel.Text = StringTable.OH(); return; }

            string kralIsim = firstPlayerBox.Text.Trim();
            string damaIsim = secondPlayerBox.Text.Trim();

            // The file name is the sanitized name plus mp(), placed in the main form's DataFolder.
            // The existence check below reports a duplicate before any creation is attempted.
            string dosyaAdi = NewSessionForm.SanitizeFileName(masaAdi) + StringTable.mp();
            string tamYol = Path.Combine(VelnoLin.frmMain.GetInstance().GetSettings().DataFolder, dosyaAdi);

            if (File.Exists(tamYol)) { statusLabel.Text = StringTable.FileExistsQuote() + dosyaAdi + StringTable.Oh(); return; }

            string hata;
            if (!StorageManager.TryCreateDatabase(tamYol, masaAdi, kralIsim, damaIsim, (int)sizeBox.SelectedItem, out hata))
            { statusLabel.Text = StringTable.OI() + hata; return; }

            // These two calls run only after the file was created successfully.
            OleDbProvider.DiagnosticsEnabled = false;
            VelnoLin.frmMain.GetInstance().SetFilePath(tamYol);

            // Setting DialogResult before Close makes ShowDialog return OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
