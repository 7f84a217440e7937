using System.Drawing;
using System.Windows.Forms;
using StringTables;

namespace App
{
    /// <summary>
    /// Controls and styles of the player registry windows, in the dark look of the main window.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// These colours match the live scoreboard page: #0f172a, #1e293b, #e2e8f0 and #38bdf8
        /// there. Keep both in step.
        /// </summary>
        public static readonly Color WindowBackColor = Color.FromArgb(15, 23, 42);
        public static readonly Color PanelBackColor = Color.FromArgb(30, 41, 59);
        public static readonly Color TextColor = Color.FromArgb(226, 232, 240);
        public static readonly Color MutedTextColor = Color.FromArgb(148, 163, 184);
        public static readonly Color AccentColor = Color.FromArgb(56, 189, 248);
        /// <summary>
        /// The same value as the page's button and border colour #334155.
        /// </summary>
        static readonly Color ButtonBackColor = Color.FromArgb(51, 65, 85);

        /// <summary>Width and height are the client area the form lays its controls out in.</summary>
        public static void ApplyFormStyle(Form form, string title, int width, int height)
        {
            form.Text = title;
            form.ClientSize = new Size(width, height);
            form.StartPosition = FormStartPosition.CenterParent;
            form.BackColor = WindowBackColor;
            form.ForeColor = TextColor;
            // Child controls that set no font of their own take this one.
            form.Font = new Font(StringTable.DL(), 9f);
        }

        public static TextBox CreateTextBox(int width)
        {
            return new TextBox { Width = width, BackColor = PanelBackColor, ForeColor = TextColor, BorderStyle = BorderStyle.FixedSingle, Font = new Font(StringTable.DL(), 9.5f) };
        }

        public static Label CreateLabel(string text, bool bold)
        {
            // The top margin lines the label up with a text box beside it in a flow panel.
            return new Label { Text = text, AutoSize = true, ForeColor = TextColor, Margin = new Padding(3, 7, 3, 3), Font = new Font(StringTable.DL(), 9.5f, bold ? FontStyle.Bold : FontStyle.Regular) };
        }

        /// <summary>A primary button is drawn in the accent colour.</summary>
        public static Button CreateButton(string text, int width, bool primary)
        {
            Button button = new Button
            {
                Text = text,
                Width = width,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? AccentColor : ButtonBackColor,
                ForeColor = primary ? WindowBackColor : TextColor,
                Font = new Font(StringTable.DL(), 9.5f, FontStyle.Bold),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            // With a flat style and a zero border, the button shows only its back colour.
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        public static void ApplyGridStyle(DataGridView grid)
        {
            grid.BackgroundColor = WindowBackColor;
            grid.BorderStyle = BorderStyle.None;
            grid.GridColor = ButtonBackColor;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = PanelBackColor, ForeColor = AccentColor, SelectionBackColor = PanelBackColor, SelectionForeColor = AccentColor, Font = new Font(StringTable.DL(), 9f, FontStyle.Bold), Alignment = DataGridViewContentAlignment.MiddleLeft };
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.DefaultCellStyle = new DataGridViewCellStyle { BackColor = PanelBackColor, ForeColor = TextColor, SelectionBackColor = AccentColor, SelectionForeColor = WindowBackColor, Font = new Font(StringTable.DL(), 9f) };
            // Only the back colour is set here; the other values come from DefaultCellStyle.
            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(24, 33, 48) };
            grid.RowHeadersVisible = false;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        }

        /// <summary>Shows a read-only text in a fixed-width font, so padded columns line up.</summary>
        public static void ShowTextDialog(IWin32Window owner, string title, string text)
        {
            using (Form form = new Form())
            {
                ApplyFormStyle(form, title, 760, 520);
                TextBox box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, BackColor = PanelBackColor, ForeColor = TextColor, BorderStyle = BorderStyle.None, Font = new Font(FontFamily.GenericMonospace, 9.5f), Text = text };
                Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = WindowBackColor };
                Button close = CreateButton(StringTable.km(), 100, true);
                // 648 is 760 minus the 100-wide button minus a 12 margin. Cancel is also the
                // form's CancelButton, so Esc closes the dialog too.
                close.Left = 648; close.Top = 9; close.DialogResult = DialogResult.Cancel;
                bottom.Controls.Add(close);
                form.Controls.Add(box);
                form.Controls.Add(bottom);
                form.CancelButton = close;
                // Without this, the whole text would open selected.
                box.Select(0, 0);
                form.ShowDialog(owner);
            }
        }

        /// <summary>Asks for one line of text; null when the dialog is cancelled.</summary>
        public static string ShowInputDialog(IWin32Window owner, string title, string prompt, string value)
        {
            using (Form form = new Form())
            {
                ApplyFormStyle(form, title, 460, 100);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                Label label = new Label { Text = prompt, Left = 12, Top = 12, AutoSize = true, MaximumSize = new Size(436, 0), ForeColor = TextColor };
                form.Controls.Add(label);
                // MaximumSize wraps a long prompt at 436, and PreferredHeight then pushes the box
                // down by however many lines the prompt takes.
                int top = 12 + label.PreferredHeight + 8;
                TextBox box = CreateTextBox(436);
                box.Left = 12; box.Top = top; box.Text = value ?? "";
                Button ok = CreateButton("OK", 90, true);
                // OK ends at 342 and Cancel spans 358 to 448, leaving the same 12 margin as the
                // left side of the 460 width.
                ok.Left = 252; ok.Top = top + 36; ok.DialogResult = DialogResult.OK;
                Button cancel = CreateButton(Localizer.S("cancel"), 90, false);
                cancel.Left = 358; cancel.Top = top + 36; cancel.DialogResult = DialogResult.Cancel;
                form.Controls.AddRange(new Control[] { box, ok, cancel });
                // The height set by ApplyFormStyle is replaced here: 36 down to the buttons, 30 of
                // button and 12 of margin give top + 78.
                form.ClientSize = new Size(460, top + 78);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // An empty box returns "", not null. Null means only that the dialog was closed
                // without OK.
                return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
