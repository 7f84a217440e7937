/*
 * Setup dialog that asks for a data folder, a log folder and a settings file, each prefilled from
 * AppPaths. It closes with OK only after both folders exist on disk, creating them if needed. The
 * caller reads the choices afterwards through the read-only properties, which trim the current box
 * text, and through the acknowledgement flag. Each row is built by AddPathRow, which wires its own
 * browse button to the given text box.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace App
{
    public class PathSetupForm : Form
    {
        // ---------------- Renk Paleti ----------------
        private static readonly System.Drawing.Color clrBgDark = System.Drawing.Color.FromArgb(15, 23, 42);
        private static readonly System.Drawing.Color clrCard = System.Drawing.Color.FromArgb(30, 41, 59);
        private static readonly System.Drawing.Color clrText = System.Drawing.Color.FromArgb(226, 232, 240);
        private static readonly System.Drawing.Color clrAccent = System.Drawing.Color.FromArgb(56, 189, 248);
        // ---------------------------------------------

        private readonly TextBox txtDataFolder = new TextBox();
        private readonly TextBox txtLogFolder = new TextBox();
        private readonly TextBox txtSettingsFile = new TextBox();
        private readonly CheckBox chkAcknowledgeRisk = new CheckBox();

        /// <summary>
        /// Read live from the text boxes, so each call trims whatever the box holds at that moment.
        /// </summary>
        public string DataFolder => txtDataFolder.Text.Trim();
        public string LogFolder => txtLogFolder.Text.Trim();
        public string SettingsFile => txtSettingsFile.Text.Trim();
        public bool AcknowledgeRisk => chkAcknowledgeRisk.Checked;

        public PathSetupForm()
        {
            Text = "Folder Setup";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new System.Drawing.Size(660, 460);
            this.BackColor = clrBgDark;
            this.ForeColor = clrText;
            this.Font = new System.Drawing.Font("Segoe UI", 9F);

            var lblTitle = new Label { Text = "Choose folders", Left = 24, Top = 20, Width = 600, Height = 30, ForeColor = clrAccent, Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold) };
            // The subtitle depends on whether AppPaths reports an existing personal app folder.
            var lblSubtitle = new Label
            {
                Text = AppPaths.PersonalAppFolderExists
                    ? "Existing settings were found. Please check the folders below."
                    : "Choose where data and log files are stored.",
                Left = 24,
                Top = 54,
                Width = 610,
                Height = 44,
                ForeColor = System.Drawing.Color.FromArgb(148, 163, 184)
            };

            // Rows are 74 pixels apart, and the checkbox, hint and buttons use offsets from the
            // same top value. Moving this value shifts the whole lower layout.
            int top = 112;
            AddPathRow("Data folder", txtDataFolder, AppPaths.PreferredDataFolder, top, false);
            AddPathRow("Log folder", txtLogFolder, AppPaths.PreferredLogFolder, top + 74, false);
            // Only this row browses for a file; the other two rows browse for folders.
            AddPathRow("Settings file", txtSettingsFile, AppPaths.PersonalSettingsFile, top + 148, true);

            chkAcknowledgeRisk.Left = 24; chkAcknowledgeRisk.Top = top + 222; chkAcknowledgeRisk.Width = 610; chkAcknowledgeRisk.Height = 36;
            chkAcknowledgeRisk.Text = "I understand that the selected folders will be used for all data." + Environment.NewLine + "Existing files in these folders may be overwritten.";
            chkAcknowledgeRisk.ForeColor = System.Drawing.Color.FromArgb(250, 204, 21);

            var lblHint = new Label { Text = "These settings can be changed later.", Left = 24, Top = top + 262, Width = 610, Height = 20, ForeColor = System.Drawing.Color.FromArgb(148, 163, 184) };

            var btnSave = new Button { Text = "Save and continue", Left = 330, Top = top + 288, Width = 200, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(34, 197, 94), ForeColor = System.Drawing.Color.White, UseVisualStyleBackColor = false };
            btnSave.Click += btnSave_Click;

            var btnCancel = new Button { Text = "Cancel", Left = 540, Top = top + 288, Width = 94, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(51, 65, 85), ForeColor = clrText, UseVisualStyleBackColor = false };
            btnCancel.Click += btnCancel_Click;

            // The path rows were already added to Controls by AddPathRow, so only the remaining
            // controls are added here.
            Controls.AddRange(new Control[] { lblTitle, lblSubtitle, chkAcknowledgeRisk, lblHint, btnSave, btnCancel });
            // Pressing Enter in any of the text boxes runs the save.
            AcceptButton = btnSave;
        }

        /// <summary>
        /// Places a caption, the given text box and a browse button at vertical offset top, and
        /// fills the box with initialValue. The lambda captures box and isFile, so each button
        /// updates only its own row. Files use an open-file dialog, and folders use a folder dialog
        /// that starts at the current text. Cancelling either dialog leaves the text unchanged.
        /// </summary>
        private void AddPathRow(string caption, TextBox box, string initialValue, int top, bool isFile)
        {
            var lblCaption = new Label { Text = caption, Left = 24, Top = top, Width = 610, Height = 18, ForeColor = clrText };
            box.Left = 24; box.Top = top + 22; box.Width = 500;
            box.Text = initialValue;
            box.BackColor = clrCard; box.ForeColor = clrText; box.BorderStyle = BorderStyle.FixedSingle;

            var btnBrowse = new Button { Text = "Browse...", Left = 534, Top = top + 20, Width = 100, Height = 26, FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(51, 65, 85), ForeColor = clrText, UseVisualStyleBackColor = false };
            btnBrowse.Click += (s, e) =>
            {
                if (isFile)
                {
                    using (var dialog = new OpenFileDialog { Filter = "All files (*.*)|*.*" })
                    {
                        if (dialog.ShowDialog() == DialogResult.OK)
                            box.Text = dialog.FileName;
                    }
                }
                else
                {
                    using (var dialog = new FolderBrowserDialog { SelectedPath = box.Text })
                    {
                        if (dialog.ShowDialog() == DialogResult.OK)
                            box.Text = dialog.SelectedPath;
                    }
                }
            };

            Controls.Add(lblCaption);
            Controls.Add(box);
            Controls.Add(btnBrowse);
        }

        /// <summary>
        /// Only the two folders are required to be non-blank. Both are created through
        /// AppPaths.EnsureDirectory and checked on disk before the dialog closes with OK. If
        /// creation fails, the error is logged and shown, and the dialog stays open so the path can
        /// be corrected.
        /// </summary>
        private void SaveAndClose()
        {
            if (string.IsNullOrWhiteSpace(txtDataFolder.Text) || string.IsNullOrWhiteSpace(txtLogFolder.Text))
            {
                MessageBox.Show("Please choose both folders.", "Missing folder", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            try
            {
                AppPaths.EnsureDirectory(txtDataFolder.Text.Trim());
                AppPaths.EnsureDirectory(txtLogFolder.Text.Trim());
            }
            catch (Exception ex)
            {
                Logger.LogException("Could not create the selected folders", ex);
                MessageBox.Show("The folders could not be created:" + Environment.NewLine + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // A second check after EnsureDirectory; OK is set only when both directories are
            // present on disk.
            if (!Directory.Exists(txtDataFolder.Text.Trim()) || !Directory.Exists(txtLogFolder.Text.Trim()))
            {
                MessageBox.Show("One of the selected folders does not exist.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            SaveAndClose();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Closes with Cancel; the properties still return whatever the boxes hold.
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
