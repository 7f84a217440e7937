/*
 * Shows a window of QR code cards, one for each table row read from the database file named in the
 * main form's path box. Each card's code holds a link built from a chosen local network address
 * and frmMain.DefaultPort. First showing the form, pressing the header button, or picking another
 * address in the combo rebuilds the cards: RefreshCards clears the old cards, reads (section,
 * table) pairs through LoadTables and adds one card per pair, with an extra leading card when an
 * imported file exists. Clicking a card opens a modal dialog with a larger code for the same link.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelnoLin;
using QRCoder;
using StringTables;

namespace App
{
    public class QrCatalogForm : Form
    {
        private static readonly Color BackgroundColor = Color.FromArgb(15, 23, 42);

        private static readonly Color PanelColor = Color.FromArgb(30, 41, 59);

        private static readonly Color TextColor = Color.FromArgb(226, 232, 240);

        private readonly ComboBox addressCombo = new ComboBox();

        private readonly FlowLayoutPanel cardPanel = new FlowLayoutPanel();

        private readonly Label headerLabel = new Label();

        /// <summary>
        /// Holds the address and name pairs in the same order as addressCombo.Items, so the combo's
        /// selected index also picks the address here in RefreshCards.
        /// </summary>
        private readonly List<(string address, string name)> addresses = new List<(string address, string name)>();

        public QrCatalogForm()
        {
            Text = StringTable.Qy();
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(980, 640);
            BackColor = BackgroundColor;
            ForeColor = TextColor;
            Font = new Font(StringTable.DL(), 9f);
            Panel panel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 78,
                BackColor = PanelColor,
                Padding = new Padding(12, 8, 12, 8)
            };
            headerLabel.Dock = DockStyle.Top;
            headerLabel.Height = 36;
            headerLabel.Text = StringTable.QZ();
            Label label = new Label
            {
                Text = StringTable.Qz(),
                AutoSize = true,
                Left = 12,
                Top = 48
            };
            addressCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            addressCombo.Left = 110;
            addressCombo.Top = 44;
            addressCombo.Width = 330;
            // LoadAddresses sets SelectedIndex, which fires this handler, so a load followed by an
            // explicit RefreshCards builds the cards twice; each pass clears the previous cards
            // first.
            addressCombo.SelectedIndexChanged += delegate
            {
                RefreshCards();
            };
            Button button = new Button
            {
                Text = StringTable.pg(),
                Left = 452,
                Top = 42,
                Width = 90,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = TextColor,
                UseVisualStyleBackColor = false
            };
            button.Click += delegate
            {
                LoadAddresses();
                RefreshCards();
            };
            panel.Controls.Add(label);
            panel.Controls.Add(addressCombo);
            panel.Controls.Add(button);
            panel.Controls.Add(headerLabel);
            cardPanel.Dock = DockStyle.Fill;
            cardPanel.AutoScroll = true;
            cardPanel.WrapContents = true;
            cardPanel.Padding = new Padding(10);
            // Adding the fill panel before the top-docked panel lets the top panel take its strip
            // first, so the cards fill only the area below it.
            Controls.Add(cardPanel);
            Controls.Add(panel);
            // Addresses and cards load only once the form is on screen, not in the constructor.
            Shown += delegate
            {
                LoadAddresses();
                RefreshCards();
            };
        }

        private void LoadAddresses()
        {
            // Both lists are cleared together so their indexes stay aligned.
            addresses.Clear();
            addressCombo.Items.Clear();
            foreach (var local in ScoreHttpServer.GetLocalAddresses())
            {
                // Item1 is taken as the display name and Item2 as the address.
                string name = local.Item1;
                string address = local.Item2;
                addresses.Add((address, name));
                addressCombo.Items.Add(address + StringTable.qA() + name + StringTable.bM());
            }
            // With no addresses nothing is selected, and RefreshCards then shows its no-selection
            // message instead of cards.
            if (addressCombo.Items.Count > 0)
            {
                addressCombo.SelectedIndex = 0;
            }
        }

        private void RefreshCards()
        {
            // ToList copies the controls first because removing them while enumerating the live
            // collection would change it; each card's bitmap is disposed before the card itself.
            foreach (Control card in cardPanel.Controls.Cast<Control>().ToList())
            {
                foreach (PictureBox picture in card.Controls.OfType<PictureBox>())
                {
                    picture.Image?.Dispose();
                    picture.Image = null;
                }
                cardPanel.Controls.Remove(card);
                card.Dispose();
            }
            if (addressCombo.SelectedIndex < 0)
            {
                ShowMessage(StringTable.qa());
                return;
            }
            List<(string section, int table)> tables;
            // Any failure while opening or reading the database is logged and shown as a message
            // with the exception text, and no cards are built.
            try
            {
                tables = LoadTables();
            }
            catch (Exception ex)
            {
                Logger.LogException(StringTable.qB(), ex);
                ShowMessage(StringTable.kn() + ex.Message);
                return;
            }
            // LoadTables returns an empty list when the database path is blank or the file is
            // missing, as well as when the query returns no rows.
            if (tables.Count == 0)
            {
                ShowMessage(StringTable.qb());
                return;
            }
            string address = addresses[addressCombo.SelectedIndex].address;
            // Counts distinct sections after the letter mapping; with one section or none, card
            // titles show only the table number, otherwise the section is added.
            int sectionCount = tables.Select(t => t.section).Distinct().Count();
            // This extra card uses the same address and port as the table cards but without the
            // table and section parts, and it always comes first.
            if (HasImportedFile())
            {
                cardPanel.Controls.Add(CreateCard(StringTable.qC() + address + StringTable.qc() + frmMain.DefaultPort.ToString() + StringTable.qD(), StringTable.qd()));
            }
            // Cards appear in the order the reader returned the rows.
            foreach (var entry in tables)
            {
                string url = BuildTableUrl(address, entry.section, entry.table);
                // The same format is used whether or not the section is shown, so titles stay
                // comparable between the two cases.
                string title = ((sectionCount <= 1) ? (StringTable.qE() + entry.table) : (StringTable.qE() + entry.section + StringTable.Dj() + entry.table));
                cardPanel.Controls.Add(CreateCard(url, title));
            }
        }

        /// <summary>
        /// Messages go into the card panel itself, so the next RefreshCards removes them together
        /// with any cards.
        /// </summary>
        private void ShowMessage(string message)
        {
            cardPanel.Controls.Add(new Label
            {
                Text = message,
                AutoSize = true,
                Padding = new Padding(10, 10, 10, 10),
                Font = new Font(StringTable.DL(), 11f)
            });
        }

        private static bool HasImportedFile()
        {
            // If the main form or its settings are missing, the null-conditional chain passes null
            // as the data folder.
            return AppPaths.FindLatestImportedFile(frmMain.GetInstance()?.GetSettings()?.DataFolder) != null;
        }

        private static string BuildTableUrl(string address, string section, int table)
        {
            // Pieces are joined in a fixed order: string-table prefix, address, separator, port,
            // then table number and section, each after its own string-table piece.
            return StringTable.qC() + address + StringTable.qc() + frmMain.DefaultPort.ToString() + StringTable.qe() + table + StringTable.qF() + section;
        }

        /// <summary>
        /// Builds one 230 by 270 panel with a 200 pixel code and a title below it.
        /// </summary>
        private Control CreateCard(string url, string title)
        {
            Panel panel = new Panel
            {
                Width = 230,
                Height = 270,
                Margin = new Padding(8),
                BackColor = PanelColor,
                Cursor = Cursors.Hand
            };
            PictureBox pictureBox = new PictureBox
            {
                Left = 15,
                Top = 10,
                Width = 200,
                Height = 200,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                Image = CreateQrImage(url),
                Cursor = Cursors.Hand
            };
            Label label = new Label
            {
                Left = 0,
                Top = 218,
                Width = 230,
                Height = 40,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(StringTable.DL(), (title.Length <= 14) ? 16f : 11f, FontStyle.Bold),
                Text = title,
                Cursor = Cursors.Hand
            };
            // One handler is shared by the panel, picture and label, so a click anywhere on the
            // card opens the same dialog.
            EventHandler eventHandler = delegate
            {
                ShowLargeCode(url, title);
            };
            panel.Click += eventHandler;
            pictureBox.Click += eventHandler;
            label.Click += eventHandler;
            panel.Controls.Add(pictureBox);
            panel.Controls.Add(label);
            return panel;
        }

        /// <summary>
        /// Shows a modal dialog with the code drawn at 12 pixels per module, twice the card size,
        /// above the title and the raw link text.
        /// </summary>
        private void ShowLargeCode(string url, string title)
        {
            using Form form = new Form();
            form.Text = title;
            form.StartPosition = FormStartPosition.CenterParent;
            form.ClientSize = new Size(620, 720);
            form.BackColor = Color.White;
            PictureBox pictureBox = new PictureBox
            {
                Left = 10,
                Top = 10,
                Width = 600,
                Height = 600,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = CreateQrImage(url, 12)
            };
            Label titleLabel = new Label
            {
                Left = 0,
                Top = 618,
                Width = 620,
                Height = 60,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(StringTable.DL(), 28f, FontStyle.Bold),
                ForeColor = Color.Black,
                Text = title
            };
            Label urlLabel = new Label
            {
                Left = 0,
                Top = 680,
                Width = 620,
                Height = 30,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(StringTable.hs(), 9f),
                ForeColor = Color.Gray,
                Text = url
            };
            form.Controls.Add(pictureBox);
            form.Controls.Add(titleLabel);
            form.Controls.Add(urlLabel);
            // ShowDialog blocks until the dialog closes; only then is the bitmap disposed, and the
            // using statement disposes the form afterwards.
            form.ShowDialog(this);
            pictureBox.Image?.Dispose();
        }

        /// <summary>
        /// Encodes the text with error correction level M and quiet zones; with the default 6
        /// pixels per module the bitmap's size grows with the QR version the text needs, and the
        /// caller owns and must dispose the returned bitmap.
        /// </summary>
        private static Bitmap CreateQrImage(string text, int pixelsPerModule = 6)
        {
            using QRCodeGenerator qRCodeGenerator = new QRCodeGenerator();
            using QRCodeData qRCodeData = qRCodeGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            using QRCode qRCode = new QRCode(qRCodeData);
            return qRCode.GetGraphic(pixelsPerModule, Color.Black, Color.White, drawQuietZones: true);
        }

        private static List<(string section, int table)> LoadTables()
        {
            List<(string, int)> tables = new List<(string, int)>();
            // Without a main form instance the path falls back to the string-table value.
            string databasePath = ((frmMain.GetInstance() != null) ? frmMain.GetInstance().filePathBox.Text : StringTable.R());
            // A blank or missing path yields an empty list rather than an exception.
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
            {
                return tables;
            }
            using OleDbConnection oleDbConnection = new OleDbConnection(StringTable.aZ() + OleDbProvider.ProviderName + StringTable.qf() + databasePath + StringTable.BA());
            oleDbConnection.Open();
            using OleDbCommand oleDbCommand = new OleDbCommand(StringTable.qG(), oleDbConnection);
            using OleDbDataReader oleDbDataReader = oleDbCommand.ExecuteReader();
            while (oleDbDataReader.Read())
            {
                string section = Convert.ToString(oleDbDataReader[StringTable.Bu()]).Trim();
                int number;
                // Numeric section values 1..26 become letters, so 1 gives "A" and 26 gives "Z"; 0,
                // negatives, values above 26 and non-numeric text are kept as trimmed upper-case
                // text, so "3" and "c" both label as "C".
                string letter = ((int.TryParse(section, out number) && number >= 1 && number <= 26) ? ((char)(65 + number - 1)).ToString() : section.ToUpperInvariant());
                // The table column goes through Convert.ToInt32, so a value that cannot be
                // converted throws here and RefreshCards reports it as a load error.
                tables.Add((letter, Convert.ToInt32(oleDbDataReader[StringTable.BV()])));
            }
            return tables;
        }
    }
}
