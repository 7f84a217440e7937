/*
 * Runs a five-step entry dialog over one row of a score DataTable at a time: a contract grid, a
 * seat choice with double and redouble markers, a result, an optional lead card, and a summary.
 * The integer field step decides which of five stacked panels is visible. Each click handler
 * changes the public Contract, Declarer, Result or LeadCard strings, sets step and calls
 * UpdateStep to redraw. LoadRow fills those strings from the current row, and the header buttons
 * move rowIndex through the table. Saving and board editing go through the main window returned by
 * frmMain.GetInstance(), while deleting opens an OLE DB connection of its own.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Data.OleDb;
using System.IO;
using StringTables;

namespace App
{
    /// <summary>
    /// A fixed-size dialog. The constructor needs the table and a starting index because layout and
    /// row loading both read them.
    /// </summary>
    public class ScoreEntryForm : Form
    {
        #region Colors
        private static readonly Color backgroundColor = Color.FromArgb(15, 23, 42);   // سطح خلفية أساسي
        private static readonly Color surfaceColor = Color.FromArgb(30, 41, 59);      // سطوح داكنة

        private static readonly Color tileColor = Color.FromArgb(36, 51, 73);         // خلفية الأزرار
        private static readonly Color tileBorderColor = Color.FromArgb(51, 65, 85);   // حدود رمادية

        private static readonly Color textColor = Color.FromArgb(248, 250, 252);      // نص أبيض ناصع
        private static readonly Color mutedTextColor = Color.FromArgb(148, 163, 184); // نص رمادي باهت

        private static readonly Color accentColor = Color.FromArgb(56, 189, 248);     // أزرق سماوي ساطع
        private static readonly Color darkGreenColor = Color.FromArgb(22, 163, 74);   // أخضر غامق
        private static readonly Color greenColor = Color.FromArgb(34, 197, 94);       // أخضر زمردي ساطع

        private static readonly Color darkRedColor = Color.FromArgb(185, 28, 28);     // أحمر غامق
        private static readonly Color redColor = Color.FromArgb(220, 38, 38);         // أحمر زاهي

        private static readonly Color orangeColor = Color.FromArgb(217, 119, 6);      // برتقالي
        private static readonly Color neutralColor = Color.FromArgb(71, 85, 105);     // رمادي حيادي
        /// <summary>
        /// Used as the text color for two of the strain strings in the contract grid and for the
        /// same two suits on the lead panel, so both panels color those suits alike.
        /// </summary>
        private static readonly Color lightRedColor = Color.FromArgb(248, 113, 113);  // أحمر فاتح للأشكال الحمراء
        #endregion

        /// <summary>
        /// The table being edited. EditBoard can replace it with a freshly reloaded table, so a
        /// DataRow fetched before that call may belong to the old table.
        /// </summary>
        private DataTable scores;
        /// <summary>
        /// Position of the displayed row in scores. MoveBoard only assigns values from 0 to
        /// Rows.Count - 1, and UpdateEditButton and EditBoard check that range before reading a
        /// row.
        /// </summary>
        private int rowIndex;
        private Label boardLabel;
        private Button previousButton;
        private Button nextButton;

        /// <summary>
        /// Host for the five step panels, placed below the header. Each step panel docks to fill
        /// it, and UpdateStep keeps at most one of them visible.
        /// </summary>
        private Panel contentPanel;
        private Panel contractPanel;
        private Panel declarerPanel;
        private Panel resultPanel;
        private Panel leadPanel;
        private Panel summaryPanel;
        private Button boardEditButton;

        /// <summary>
        /// Contract text as set by a grid cell, the pass or not-played buttons, and the double and
        /// redouble markers. SaveScore rewrites its symbol strings before export.
        /// </summary>
        public string Contract { get; set; } = StringTable.R();

        public string Declarer { get; set; } = StringTable.R();

        public string Result { get; set; } = StringTable.R();

        public string LeadCard { get; set; } = StringTable.R();

        /// <summary>
        /// Asks the main window whether lead cards are collected. With no main window instance the
        /// null-conditional chain falls back to true, so the lead step stays on.
        /// </summary>
        private bool IsLeadCardEnabled
        {
            get { return VelnoLin.frmMain.GetInstance()?.CanExport() ?? true; }
        }

        /// <summary>
        /// The suit picked on the lead panel, kept apart from LeadCard so that a later card click
        /// can put it in front of the card. LoadRow takes it from the first character of the stored
        /// lead.
        /// </summary>
        private string leadSuit = StringTable.R();

        // المراحل: 1=العقد، 2=المُعلن والمضاعفة، 3=النتيجة، 4=ورقة الافتتاح، 5=الملخص
        private int step = 1;

        /// <summary>
        /// Shared exit from the result step. With lead cards enabled it goes to step 4. Otherwise
        /// it clears LeadCard, so no stale lead is saved, and jumps straight to the summary.
        /// </summary>
        private void CompleteResult()
        {
            if (IsLeadCardEnabled)
            {
                step = 4;
            }
            else
            {
                LeadCard = StringTable.R();
                step = 5;
            }
            UpdateStep();
        }

        /// <summary>
        /// Stores the table and index before building, because BuildLayout ends in UpdateStep,
        /// which calls UpdateEditButton, and that reads scores and rowIndex. LoadRow then replaces
        /// the step chosen during layout.
        /// </summary>
        public ScoreEntryForm(DataTable table, int index)
        {
            scores = table;
            rowIndex = index;

            // contentPanel copies the client size that this outer size produces, so changing it
            // also resizes the step area.
            this.Size = new Size(415, 730);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            this.Text = StringTable.Dk();
            this.BackColor = backgroundColor;
            this.ForeColor = textColor;
            this.Font = new Font(StringTable.DL(), 9f, FontStyle.Regular);

            BuildLayout();
            LoadRow(rowIndex);
        }

        private void BuildLayout()
        {
            // Starts from an empty control list, so the header and the content panel become the
            // only top-level children.
            this.Controls.Clear();

            Panel header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 45,
                BackColor = surfaceColor
            };
            this.Controls.Add(header);

            // زر اللوحة السابقة
            previousButton = new Button { Text = StringTable.Dl(), Location = new Point(5, 7), Size = new Size(90, 30), FlatStyle = FlatStyle.Flat, BackColor = neutralColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 8f, FontStyle.Bold) };
            previousButton.FlatAppearance.BorderSize = 0;
            previousButton.Click += OnPreviousBoardClick;

            boardLabel = new Label { Location = new Point(100, 10), Size = new Size(200, 25), Font = new Font(StringTable.DL(), 10f, FontStyle.Bold), ForeColor = accentColor, TextAlign = ContentAlignment.MiddleCenter, Text = StringTable.DM() };

            // زر اللوحة التالية
            nextButton = new Button { Text = StringTable.Dm(), Location = new Point(305, 7), Size = new Size(90, 30), FlatStyle = FlatStyle.Flat, BackColor = neutralColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 8f, FontStyle.Bold) };
            nextButton.FlatAppearance.BorderSize = 0;
            nextButton.Click += OnNextBoardClick;

            header.Controls.AddRange(new Control[] { previousButton, boardLabel, nextButton });

            // Placed by hand rather than docked. Top and Height both subtract the 45-pixel header
            // height, so these numbers must change together with the header's Height.
            contentPanel = new Panel { Left = 0, Top = 45, Width = ClientSize.Width, Height = ClientSize.Height - 45, BackColor = backgroundColor };
            this.Controls.Add(contentPanel);

            // Each Build method assigns its own panel field. All five must run before UpdateStep,
            // which sets Visible on every one of them.
            BuildContractPanel();
            BuildDeclarerPanel();
            BuildResultPanel();
            BuildLeadPanel();
            BuildSummaryPanel();

            contentPanel.Controls.AddRange(new Control[] { contractPanel, declarerPanel, resultPanel, leadPanel, summaryPanel });
            // step is still at its initial 1 here, so the contract panel shows until LoadRow picks
            // the real step.
            UpdateStep();
        }

        /// <summary>
        /// Shows only the panel whose number equals step; a step outside 1 to 5 would hide all
        /// five. The header texts are reset each time, and then the edit button and the summary
        /// labels are refreshed from the current row and properties.
        /// </summary>
        private void UpdateStep()
        {
            contractPanel.Visible = (step == 1);
            declarerPanel.Visible = (step == 2);
            resultPanel.Visible = (step == 3);
            leadPanel.Visible = (step == 4);
            summaryPanel.Visible = (step == 5);

            previousButton.Text = StringTable.Dl();
            nextButton.Text = StringTable.Dm();

            UpdateEditButton();
            UpdateSummary();
        }

        /// <summary>
        /// Adds a strip at Top 510 with Back on the left and Forward on the right, wired to
        /// OnBackClick and OnForwardClick. The contract panel hides Back and the summary hides
        /// Forward, which keeps these buttons from moving step outside 1 to 5.
        /// </summary>
        private void AddNavigation(Panel panel, bool hideBack = false, bool hideForward = false)
        {
            Panel navigation = new Panel { Top = 510, Left = 10, Width = 380, Height = 50, BackColor = Color.Transparent };

            if (!hideBack)
            {
                Button backButton = new Button { Text = StringTable.DN(), Location = new Point(10, 5), Size = new Size(130, 40), FlatStyle = FlatStyle.Flat, BackColor = neutralColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 9f, FontStyle.Bold) };
                backButton.FlatAppearance.BorderSize = 0;
                backButton.Click += OnBackClick;

                navigation.Controls.Add(backButton);
            }
            if (!hideForward)
            {
                Button forwardButton = new Button { Text = StringTable.Dn(), Location = new Point(240, 5), Size = new Size(130, 40), FlatStyle = FlatStyle.Flat, BackColor = accentColor, ForeColor = backgroundColor, Font = new Font(StringTable.DL(), 9f, FontStyle.Bold) };
                forwardButton.FlatAppearance.BorderSize = 0;
                forwardButton.Click += OnForwardClick;

                navigation.Controls.Add(forwardButton);
            }
            panel.Controls.Add(navigation);
        }

        // 1. العقد
        private void BuildContractPanel()
        {
            contractPanel = new Panel { Dock = DockStyle.Fill, BackColor = backgroundColor };
            Label title = new Label { Text = StringTable.DO(), Top = 25, Width = 395, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 12f, FontStyle.Bold), ForeColor = accentColor };
            contractPanel.Controls.Add(title);

            // Five strain strings indexed by grid column. Their order sets the column order, and
            // the color tests below compare cells against these same strings.
            string[] strains = { StringTable.Do(), StringTable.DP(), StringTable.Dp(), StringTable.DQ(), StringTable.Dq() };

            // Seven rows for levels 1 to 7 and five columns. Seven rows at 14.2 percent fill 99.4
            // percent of the grid height.
            TableLayoutPanel grid = new TableLayoutPanel { Top = 65, Left = 15, Width = 365, Height = 340, RowCount = 7, ColumnCount = 5, BackColor = backgroundColor };
            for (int column = 0; column < 5; column++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            for (int row = 0; row < 7; row++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 14.2f));

            for (int level = 1; level <= 7; level++)
            {
                for (int column = 0; column < 5; column++)
                {
                    string strain = strains[column];
                    // The cell for level 3 in column 2 formats 3 and strains[2] through
                    // StringTable.DR(). That exact text becomes Contract when the cell is clicked.
                    string contractText = string.Format(StringTable.DR(), level, strain);
                    Button cell = new Button { Text = contractText, Dock = DockStyle.Fill, Margin = new Padding(2), FlatStyle = FlatStyle.Flat, BackColor = tileColor, Font = new Font(StringTable.DL(), 10f, FontStyle.Bold) };

                    cell.FlatAppearance.BorderSize = 1;
                    cell.FlatAppearance.BorderColor = tileBorderColor;

                    // Dp and DP get lightRedColor, Do and DQ get textColor, and the one left, Dq,
                    // falls through to accentColor.
                    if (strain == StringTable.Dp() || strain == StringTable.DP()) cell.ForeColor = lightRedColor;
                    else if (strain == StringTable.Do() || strain == StringTable.DQ()) cell.ForeColor = textColor;
                    else cell.ForeColor = accentColor;

                    // The lambda captures this iteration's contractText. Picking a cell replaces
                    // any earlier contract, double markers included, and moves on to the declarer
                    // step.
                    cell.Click += (sender, e) => { Contract = contractText; step = 2; UpdateStep(); };
                    // Cells are placed at (column, level - 1), so level 1 is the top row.
                    grid.Controls.Add(cell, column, level - 1);
                }
            }
            contractPanel.Controls.Add(grid);

            // Pass and not-played both jump straight to the summary and clear the other three
            // fields.
            Button passButton = new Button { Text = StringTable.CO(), Top = 425, Left = 20, Size = new Size(165, 45), FlatStyle = FlatStyle.Flat, BackColor = neutralColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 11f, FontStyle.Bold) };
            passButton.FlatAppearance.BorderSize = 0;
            passButton.Click += OnPassClick;

            Button notPlayedButton = new Button { Text = StringTable.Dr(), Top = 425, Left = 210, Size = new Size(165, 45), FlatStyle = FlatStyle.Flat, BackColor = neutralColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 11f, FontStyle.Bold) };
            notPlayedButton.FlatAppearance.BorderSize = 0;
            notPlayedButton.Click += OnNotPlayedClick;

            contractPanel.Controls.AddRange(new Control[] { passButton, notPlayedButton });
            // true hides Back, because no step comes before the contract.
            AddNavigation(contractPanel, true);
        }

        // 2. المُعلن والمضاعفة
        private void BuildDeclarerPanel()
        {
            declarerPanel = new Panel { Dock = DockStyle.Fill, BackColor = backgroundColor };
            Label title = new Label { Text = StringTable.DS(), Top = 25, Width = 395, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 12f, FontStyle.Bold), ForeColor = accentColor };
            declarerPanel.Controls.Add(title);

            // The double and redouble buttons change Contract in place and leave step unchanged.
            // Only a seat click moves on.
            Button doubledButton = new Button { Text = StringTable.DI(), Top = 65, Left = 130, Size = new Size(65, 35), FlatStyle = FlatStyle.Flat, BackColor = redColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 10f, FontStyle.Bold) };
            doubledButton.FlatAppearance.BorderSize = 0;
            doubledButton.Click += OnDoubledClick;

            Button redoubledButton = new Button { Text = StringTable.Dh(), Top = 65, Left = 205, Size = new Size(65, 35), FlatStyle = FlatStyle.Flat, BackColor = accentColor, ForeColor = backgroundColor, Font = new Font(StringTable.DL(), 10f, FontStyle.Bold) };
            redoubledButton.FlatAppearance.BorderSize = 0;
            redoubledButton.Click += OnRedoubledClick;

            declarerPanel.Controls.AddRange(new Control[] { doubledButton, redoubledButton });

            // The seat buttons form a cross: north at the top, west and east at the sides, south
            // below.
            Button northButton = new Button { Text = StringTable.Ds(), Top = 130, Left = 140, Size = new Size(120, 60), FlatStyle = FlatStyle.Flat, BackColor = tileColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 10f, FontStyle.Bold) };
            Button westButton = new Button { Text = StringTable.DT(), Top = 205, Left = 20, Size = new Size(120, 60), FlatStyle = FlatStyle.Flat, BackColor = tileColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 10f, FontStyle.Bold) };
            Button eastButton = new Button { Text = StringTable.Dt(), Top = 205, Left = 260, Size = new Size(120, 60), FlatStyle = FlatStyle.Flat, BackColor = tileColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 10f, FontStyle.Bold) };
            Button southButton = new Button { Text = StringTable.DU(), Top = 280, Left = 140, Size = new Size(120, 60), FlatStyle = FlatStyle.Flat, BackColor = tileColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 10f, FontStyle.Bold) };

            foreach (var seatButton in new[] { northButton, westButton, eastButton, southButton })
            {
                seatButton.FlatAppearance.BorderSize = 1;
                seatButton.FlatAppearance.BorderColor = tileBorderColor;
            }

            // Each seat handler stores a fixed seat string and goes to the result step.
            northButton.Click += OnNorthClick;
            westButton.Click += OnWestClick;
            eastButton.Click += OnEastClick;
            southButton.Click += OnSouthClick;
            declarerPanel.Controls.AddRange(new Control[] { northButton, westButton, eastButton, southButton });
            AddNavigation(declarerPanel);
        }

        // 3. النتيجة
        private void BuildResultPanel()
        {
            resultPanel = new Panel { Dock = DockStyle.Fill, BackColor = backgroundColor };
            Label title = new Label { Text = StringTable.Du(), Top = 25, Width = 395, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 12f, FontStyle.Bold), ForeColor = accentColor };
            resultPanel.Controls.Add(title);

            Label overtricksLabel = new Label { Text = StringTable.DV(), Top = 65, Width = 395, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 9f, FontStyle.Italic), ForeColor = mutedTextColor };
            resultPanel.Controls.Add(overtricksLabel);

            Button madeButton = new Button { Text = StringTable.Di(), Top = 90, Left = 155, Size = new Size(85, 45), FlatStyle = FlatStyle.Flat, BackColor = darkGreenColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 11f, FontStyle.Bold) };
            madeButton.FlatAppearance.BorderSize = 0;
            madeButton.Click += OnMadeClick;
            resultPanel.Controls.Add(madeButton);

            FlowLayoutPanel overtricksPanel = new FlowLayoutPanel { Top = 145, Left = 20, Width = 360, Height = 55, BackColor = backgroundColor };
            // Six buttons for counts 1 to 6. Each formats its count through StringTable.Dv(), and
            // the formatted text, not the number, is stored as Result.
            for (int tricks = 1; tricks <= 6; tricks++)
            {
                string trickText = string.Format(StringTable.Dv(), tricks);
                Button trickButton = new Button { Text = trickText, Size = new Size(54, 42), FlatStyle = FlatStyle.Flat, BackColor = greenColor, ForeColor = backgroundColor, Font = new Font(StringTable.DL(), 10f, FontStyle.Bold) };
                trickButton.FlatAppearance.BorderSize = 0;
                trickButton.Click += (sender, e) => { Result = trickText; CompleteResult(); };
                overtricksPanel.Controls.Add(trickButton);
            }
            resultPanel.Controls.Add(overtricksPanel);

            Label undertricksLabel = new Label { Text = StringTable.DW(), Top = 220, Width = 395, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 9f, FontStyle.Italic), ForeColor = mutedTextColor };
            resultPanel.Controls.Add(undertricksLabel);

            FlowLayoutPanel undertricksPanel = new FlowLayoutPanel { Top = 245, Left = 20, Width = 360, Height = 140, BackColor = backgroundColor };
            // Thirteen buttons for counts 1 to 13. Each lambda captures its own resultText, so the
            // fourth button stores the text formatted with 4.
            for (int tricks = 1; tricks <= 13; tricks++)
            {
                string resultText = string.Format(StringTable.Dw(), tricks);
                Button resultButton = new Button { Text = resultText, Size = new Size(50, 42), FlatStyle = FlatStyle.Flat, BackColor = redColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 9f, FontStyle.Bold) };
                resultButton.FlatAppearance.BorderSize = 0;
                resultButton.Click += (sender, e) => { Result = resultText; CompleteResult(); };
                undertricksPanel.Controls.Add(resultButton);
            }
            resultPanel.Controls.Add(undertricksPanel);
            AddNavigation(resultPanel);
        }

        // 4. ورقة الافتتاح
        private void BuildLeadPanel()
        {
            leadPanel = new Panel { Dock = DockStyle.Fill, BackColor = backgroundColor };
            Label title = new Label { Text = StringTable.DX(), Top = 25, Width = 395, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 12f, FontStyle.Bold), ForeColor = accentColor };
            leadPanel.Controls.Add(title);

            // The four suit strings are the grid's first four strains in reverse order (DQ, Dp,
            // DP, Do), leaving out Dq.
            string[] suits = { StringTable.DQ(), StringTable.Dp(), StringTable.DP(), StringTable.Do() };
            for (int index = 0; index < 4; index++)
            {
                string suitText = suits[index];
                // Left = 25 + index * 90 places the 80-pixel buttons at 25, 115, 205 and 295, with
                // 10 pixels between them.
                Button suitButton = new Button { Text = suitText, Top = 70, Left = 25 + index * 90, Size = new Size(80, 40), FlatStyle = FlatStyle.Flat, BackColor = tileColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 12f, FontStyle.Bold) };
                suitButton.FlatAppearance.BorderSize = 1;
                suitButton.FlatAppearance.BorderColor = tileBorderColor;
                if (suitText == StringTable.Dp() || suitText == StringTable.DP()) suitButton.ForeColor = lightRedColor;
                // A suit click stores the suit in both leadSuit and LeadCard and stays on this
                // step, so a suit alone counts as the lead until a card is picked.
                suitButton.Click += (sender, e) => { leadSuit = suitText; LeadCard = suitText; UpdateSummary(); };
                leadPanel.Controls.Add(suitButton);
            }

            string[] cards = { StringTable.aG(), StringTable.Dx(), StringTable.DY(), StringTable.Dy(), StringTable.DZ(), StringTable.Dz(), StringTable.dA(), StringTable.da(), StringTable.dB(), StringTable.db(), StringTable.dC(), StringTable.dc(), StringTable.dD() };
            FlowLayoutPanel cardsPanel = new FlowLayoutPanel { Top = 135, Left = 20, Width = 360, Height = 250, BackColor = backgroundColor };
            foreach (var cardText in cards)
            {
                Button cardButton = new Button { Text = cardText, Size = new Size(52, 45), FlatStyle = FlatStyle.Flat, BackColor = tileColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 10f, FontStyle.Bold) };
                cardButton.FlatAppearance.BorderSize = 1;
                cardButton.FlatAppearance.BorderColor = tileBorderColor;
                // With no suit chosen, the card falls back to the DQ suit string. The stored lead
                // is the suit text followed by the card text, and the form then moves to the
                // summary.
                cardButton.Click += (sender, e) => { if (string.IsNullOrEmpty(leadSuit)) leadSuit = StringTable.DQ(); LeadCard = leadSuit + cardText; step = 5; UpdateStep(); };
                cardsPanel.Controls.Add(cardButton);
            }
            leadPanel.Controls.Add(cardsPanel);
            AddNavigation(leadPanel);
        }

        // 5. الملخص
        private void BuildSummaryPanel()
        {
            summaryPanel = new Panel { Dock = DockStyle.Fill, BackColor = backgroundColor };
            Label title = new Label { Text = StringTable.dd(), Top = 20, Width = 395, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 12f, FontStyle.Bold), ForeColor = accentColor };
            summaryPanel.Controls.Add(title);

            // UpdateSummary finds this panel and its labels again by Name, so these Name strings
            // must match the lookups there.
            Panel summaryCard = new Panel { Name = StringTable.dE(), Top = 70, Left = 35, Width = 330, Height = 250, BackColor = surfaceColor, BorderStyle = BorderStyle.FixedSingle };

            Label contractLabel = new Label { Name = StringTable.de(), Top = 25, Width = 328, Height = 55, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 24f, FontStyle.Bold), ForeColor = accentColor };
            Label declarerLabel = new Label { Name = StringTable.dF(), Top = 95, Width = 328, Height = 30, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 13f, FontStyle.Bold), ForeColor = textColor };
            Label leadLabel = new Label { Name = StringTable.df(), Top = 140, Width = 328, Height = 30, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 12f, FontStyle.Italic), ForeColor = mutedTextColor };
            Label statusLabel = new Label { Name = StringTable.dG(), Top = 185, Width = 328, Height = 35, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(StringTable.DL(), 14f, FontStyle.Bold), ForeColor = greenColor };

            summaryCard.Controls.AddRange(new Control[] { contractLabel, declarerLabel, leadLabel, statusLabel });
            summaryPanel.Controls.Add(summaryCard);

            Button saveButton = new Button { Text = StringTable.dg(), Top = 335, Left = 35, Width = 330, Height = 50, FlatStyle = FlatStyle.Flat, BackColor = accentColor, ForeColor = backgroundColor, Font = new Font(StringTable.DL(), 12f, FontStyle.Bold) };
            saveButton.FlatAppearance.BorderSize = 0;
            saveButton.Click += OnSaveClick;
            summaryPanel.Controls.Add(saveButton);

            // Goes back to the contract step without clearing the fields, so earlier values stay
            // until new choices overwrite them.
            Button restartButton = new Button { Text = StringTable.dH(), Top = 390, Left = 35, Width = 330, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = orangeColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 9f, FontStyle.Bold) };
            restartButton.FlatAppearance.BorderSize = 0;
            restartButton.Click += OnRestartClick;
            summaryPanel.Controls.Add(restartButton);

            Button deleteButton = new Button { Text = StringTable.dh(), Top = 435, Left = 35, Width = 330, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = darkRedColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 9f, FontStyle.Bold) };
            deleteButton.FlatAppearance.BorderSize = 0;
            deleteButton.Click += OnDeleteClick;
            summaryPanel.Controls.Add(deleteButton);

            // UpdateEditButton switches this button's text and color depending on the state column
            // of the current row.
            boardEditButton = new Button { Name = StringTable.dI(), Text = StringTable.di(), Top = 480, Left = 35, Width = 330, Height = 28, FlatStyle = FlatStyle.Flat, BackColor = neutralColor, ForeColor = textColor, Font = new Font(StringTable.DL(), 9f, FontStyle.Bold) };
            boardEditButton.FlatAppearance.BorderSize = 0;
            boardEditButton.Click += OnBoardEditClick;
            summaryPanel.Controls.Add(boardEditButton);

            // Forward is hidden because the summary is the last step. Saving is the way on to the
            // next board.
            AddNavigation(summaryPanel, false, true);
        }

        /// <summary>
        /// Reads the dJ column of the current row and treats the row as marked when its text starts
        /// with dj. It returns without change when the button is not built yet, there is no table,
        /// or rowIndex is out of range.
        /// </summary>
        private void UpdateEditButton()
        {
            if (boardEditButton == null || scores == null || rowIndex < 0 || rowIndex >= scores.Rows.Count) return;
            var row = scores.Rows[rowIndex];
            string state = row[StringTable.dJ()]?.ToString() ?? StringTable.R();
            bool isMarked = state.StartsWith(StringTable.dj());

            boardEditButton.Text = isMarked ? StringTable.dK() : StringTable.di();
            boardEditButton.BackColor = isMarked ? orangeColor : neutralColor;
        }

        /// <summary>
        /// Hands editing of one board to the main window, then reloads the whole table and looks
        /// for the same board by table, round, board and section text, so the form follows that
        /// board even if its row moved. A row without a positive dk id is refused with a message.
        /// If no reloaded row matches, the old table and index stay.
        /// </summary>
        private void EditBoard()
        {
            if (VelnoLin.frmMain.GetInstance() == null || scores == null || rowIndex < 0 || rowIndex >= scores.Rows.Count) return;

            var row = scores.Rows[rowIndex];
            // A missing dk column or a DBNull cell gives 0, which the next check treats as a score
            // that has not been saved.
            int scoreId = row.Table.Columns.Contains(StringTable.dk()) && row[StringTable.dk()] != DBNull.Value ? Convert.ToInt32(row[StringTable.dk()]) : 0;

            if (scoreId <= 0)
            {
                MessageBox.Show(StringTable.dL(), StringTable.dl(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int section;
            int table = Convert.ToInt32(row[StringTable.BV()]);
            int round = Convert.ToInt32(row[StringTable.Bb()]);
            int board = Convert.ToInt32(row[StringTable.bc()]);
            // TryParse leaves section at 0 when the cell text is not an integer.
            int.TryParse(row[StringTable.Bu()]?.ToString(), out section);

            VelnoLin.frmMain.GetInstance().EditBoardScore(this, section, table, round, board);
            DataTable reloaded = VelnoLin.frmMain.GetInstance().GetScoresTable();
            if (reloaded == null) return;

            for (int index = 0; index < reloaded.Rows.Count; index++)
            {
                DataRow candidate = reloaded.Rows[index];
                if (Convert.ToInt32(candidate[StringTable.BV()]) == table && Convert.ToInt32(candidate[StringTable.Bb()]) == round && Convert.ToInt32(candidate[StringTable.bc()]) == board)
                {
                    // Section is compared as cell text rather than as the parsed integer, so a
                    // section that failed to parse can still match.
                    if ((candidate[StringTable.Bu()]?.ToString() ?? StringTable.R()) == (row[StringTable.Bu()]?.ToString() ?? StringTable.R()))
                    {
                        scores = reloaded;
                        rowIndex = index;
                        LoadRow(index);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Two gates in other classes can stop the delete before any prompt. After a Yes answer, it
        /// runs the dO command, formatted with section, table, round and board, against the file
        /// named in the main window's path box. On success the fields are cleared and the form
        /// returns to step 1, while the row stays in scores. When the path is empty or the file
        /// does not exist, nothing happens and no message appears.
        /// </summary>
        private void DeleteScore()
        {
            if (OleDbProvider.ShowDiagnosticMessage(StringTable.dM())) return;
            if (VelnoLin.frmMain.IsActionBlocked(StringTable.dM())) return;
            if (scores == null || scores.Rows.Count == 0) return;

            if (MessageBox.Show(StringTable.dm(), StringTable.dN(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                try
                {
                    var row = scores.Rows[rowIndex];
                    // A null section cell falls back to aE, the same default SaveScore uses.
                    string section = row[StringTable.Bu()]?.ToString() ?? StringTable.aE();
                    int table = Convert.ToInt32(row[StringTable.BV()]);
                    int round = Convert.ToInt32(row[StringTable.Bb()]);
                    int board = Convert.ToInt32(row[StringTable.bc()]);
                    // Searches the main window's whole control tree for the path text box by name.
                    // Any exception here, such as no main window, is caught and shown below.
                    var pathBox = (TextBox)VelnoLin.frmMain.GetInstance().Controls.Find(StringTable.dn(), true).FirstOrDefault();
                    string databasePath = pathBox?.Text;

                    if (!string.IsNullOrEmpty(databasePath) && File.Exists(databasePath))
                    {
                        // The connection string is put together from fixed pieces, the provider
                        // name from OleDbProvider and the database path.
                        using (OleDbConnection connection = new OleDbConnection($"{StringTable.aZ()}{OleDbProvider.DiagnosticProviderName}{StringTable.az()}{databasePath}{StringTable.BA()}"))
                        {
                            connection.Open();
                            using (OleDbCommand command = new OleDbCommand(string.Format(StringTable.dO(), section, table, round, board), connection))
                            {
                                command.ExecuteNonQuery();
                            }
                        }

                        MessageBox.Show(StringTable.@do(), StringTable.dP(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Contract = StringTable.R(); Declarer = StringTable.R(); Result = StringTable.R(); LeadCard = StringTable.R();
                        step = 1; UpdateStep();
                    }
                }
                catch (Exception ex)
                {
                    // Every failure while opening or running the command ends here, with the
                    // exception message added after dp.
                    MessageBox.Show(StringTable.dp() + ex.Message, StringTable.dQ(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Builds a BridgeScore from the current properties and the row's key columns and hands it
        /// to the main window. Rows with a positive dk id go to ExportBoardScore; other rows go to
        /// ExportScore with the path from the main window's text box. Any exception is shown and
        /// returned as false, so OnSaveClick stays on the board.
        /// </summary>
        private bool SaveScore()
        {
            try
            {
                var row = scores.Rows[rowIndex];
                // Same id rule as EditBoard: a missing column or DBNull counts as 0, which here
                // picks the ExportScore branch.
                int scoreId = row.Table.Columns.Contains(StringTable.dk()) && row[StringTable.dk()] != DBNull.Value ? Convert.ToInt32(row[StringTable.dk()]) : 0;

                string contractText = Contract ?? StringTable.R();
                // The four symbol strings are replaced in turn, and each Replace works on the
                // output of the one before it. The lead text below goes through the same chain.
                contractText = contractText.Replace(StringTable.Do(), StringTable.aH()).Replace(StringTable.DP(), StringTable.DH()).Replace(StringTable.Dp(), StringTable.Dg()).Replace(StringTable.DQ(), StringTable.ce());

                string leadText = LeadCard ?? StringTable.R();
                leadText = leadText.Replace(StringTable.Do(), StringTable.aH()).Replace(StringTable.DP(), StringTable.DH()).Replace(StringTable.Dp(), StringTable.Dg()).Replace(StringTable.DQ(), StringTable.ce());

                VelnoLin.frmMain.BridgeScore score = new VelnoLin.frmMain.BridgeScore {
                    Contract = contractText,
                    Declarer = this.Declarer ?? StringTable.cE(),
                    Result = this.Result ?? StringTable.Di(),
                    LeadCard = leadText,
                    Table = Convert.ToInt32(row[StringTable.BV()]),
                    Section = row[StringTable.Bu()]?.ToString() ?? StringTable.aE(),
                    Round = Convert.ToInt32(row[StringTable.Bb()]),
                    Board = Convert.ToInt32(row[StringTable.bc()]),
                    PairNS = Convert.ToInt32(row[StringTable.BC()]),
                    PairEW = Convert.ToInt32(row[StringTable.Bc()])
                };

                // Checked only after the BridgeScore is built, so a row column that fails to
                // convert throws first and is reported through the catch.
                if (VelnoLin.frmMain.GetInstance() == null) return false;

                // The main window tells whether the score was written; a refused or failed write
                // (or no database path) gives false.
                if (scoreId > 0)
                {
                    return VelnoLin.frmMain.GetInstance().ExportBoardScore(scoreId, score);
                }
                else
                {
                    TextBox pathBox = (TextBox)VelnoLin.frmMain.GetInstance().Controls.Find(StringTable.dn(), true).FirstOrDefault();
                    string databasePath = pathBox?.Text;
                    if (string.IsNullOrEmpty(databasePath)) return false;
                    return VelnoLin.frmMain.GetInstance().ExportScore(databasePath, score);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(StringTable.dq() + ex.Message, StringTable.dR(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Writes the labels only while the summary is showing. At other steps they keep their last
        /// text until UpdateStep runs with step 5.
        /// </summary>
        private void UpdateSummary()
        {
            if (step == 5 && summaryPanel != null)
            {
                var summaryCard = summaryPanel.Controls.Find(StringTable.dE(), true).FirstOrDefault();
                if (summaryCard != null)
                {
                    // First() throws if a label name is absent, so this depends on the Name
                    // strings set in BuildSummaryPanel.
                    summaryCard.Controls.Find(StringTable.de(), true).First().Text = Contract + StringTable.r() + Result;
                    summaryCard.Controls.Find(StringTable.dF(), true).First().Text = StringTable.dr() + Declarer;
                    summaryCard.Controls.Find(StringTable.df(), true).First().Text = StringTable.dS() + LeadCard;
                    summaryCard.Controls.Find(StringTable.dG(), true).First().Text = StringTable.ds();
                }
            }
        }

        /// <summary>
        /// The form does not wrap around: for offset 1 at the last row, target equals Rows.Count,
        /// so a message is shown and the form closes. Offset -1 at row 0 does the same.
        /// </summary>
        private void MoveBoard(int offset)
        {
            int target = rowIndex + offset;
            if (target >= 0 && target < scores.Rows.Count)
            {
                rowIndex = target;
                LoadRow(rowIndex);
            }
            else
            {
                MessageBox.Show(StringTable.dV(), StringTable.dR(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.Close();
            }
        }

        /// <summary>
        /// Copies the row's stored strings into the properties and picks the step: an empty
        /// contract starts entry at step 1, and any stored contract opens the summary.
        /// </summary>
        private void LoadRow(int index)
        {
            if (scores == null || scores.Rows.Count == 0) return;
            var row = scores.Rows[index];
            boardLabel.Text = string.Format(StringTable.dv(), row[StringTable.bc()], row[StringTable.BC()], row[StringTable.Bc()]);

            string contractText = row[StringTable.Cm()]?.ToString()?.Trim() ?? StringTable.R();
            Contract = contractText;

            // The dW column is optional. When it is present and not empty, only its first
            // character, upper-cased, becomes Declarer, so "abc" gives "A". Otherwise the Cn
            // column is used as it stands.
            string declarerText = row.Table.Columns.Contains(StringTable.dW())
                ? row[StringTable.dW()]?.ToString()?.Trim() ?? StringTable.R()
                : StringTable.R();

            if (declarerText.Length > 0)
                Declarer = declarerText.Substring(0, 1).ToUpperInvariant();
            else
                Declarer = row[StringTable.Cn()]?.ToString()?.Trim() ?? StringTable.R();
            Result = row[StringTable.CN()]?.ToString()?.Trim() ?? StringTable.R();
            LeadCard = row[StringTable.cW()]?.ToString()?.Trim() ?? StringTable.R();

            // An empty stored lead gives no suit, so a card clicked later falls back to the DQ
            // suit in BuildLeadPanel.
            leadSuit = LeadCard.Length > 0 ? LeadCard.Substring(0, 1) : StringTable.R();

            step = string.IsNullOrEmpty(contractText) ? 1 : 5;
            UpdateStep();
        }

        private void OnPreviousBoardClick(object sender, EventArgs e)
        {
            MoveBoard(-1);
        }

        private void OnNextBoardClick(object sender, EventArgs e)
        {
            MoveBoard(1);
        }

        /// <summary>
        /// Steps back by one. With lead cards off, landing on 4 steps back once more to 3, so the
        /// lead panel is skipped.
        /// </summary>
        private void OnBackClick(object sender, EventArgs e)
        {
            step--;
            if (!IsLeadCardEnabled && step == 4) step--;
            UpdateStep();
        }

        /// <summary>
        /// From step 3 with lead cards off, this goes to 5 and clears LeadCard, the same as
        /// CompleteResult. From step 1 it moves on without a contract being chosen.
        /// </summary>
        private void OnForwardClick(object sender, EventArgs e)
        {
            step++;
            if (!IsLeadCardEnabled && step == 4)
            {
                LeadCard = StringTable.R();
                step++;
            }
            UpdateStep();
        }

        private void OnPassClick(object sender, EventArgs e)
        {
            // Clearing Declarer, Result and LeadCard keeps choices from an earlier pass through
            // the steps from being saved with this board.
            Contract = StringTable.DG();
            Declarer = StringTable.R();
            Result = StringTable.R();
            LeadCard = StringTable.R();
            step = 5;
            UpdateStep();
        }

        private void OnNotPlayedClick(object sender, EventArgs e)
        {
            // Same clearing as a pass; only the contract string differs.
            Contract = StringTable.dT();
            Declarer = StringTable.R();
            Result = StringTable.R();
            LeadCard = StringTable.R();
            step = 5;
            UpdateStep();
        }

        /// <summary>
        /// Appends dX only if it is not already present, so repeated clicks leave Contract as it
        /// is. UpdateSummary does nothing while step is 2.
        /// </summary>
        private void OnDoubledClick(object sender, EventArgs e)
        {
            if (!Contract.Contains(StringTable.dX()))
            {
                Contract = Contract + StringTable.dX();
            }
            UpdateSummary();
        }

        /// <summary>
        /// Removes any dX marker before appending dx, so a doubled contract becomes redoubled
        /// instead of carrying both markers.
        /// </summary>
        private void OnRedoubledClick(object sender, EventArgs e)
        {
            if (!Contract.Contains(StringTable.dx()))
            {
                Contract = Contract.Replace(StringTable.dX(), StringTable.R()) + StringTable.dx();
                UpdateSummary();
            }
        }

        /// <summary>
        /// The four seat handlers differ only in the seat string they store.
        /// </summary>
        private void OnNorthClick(object sender, EventArgs e)
        {
            Declarer = StringTable.cE();
            step = 3;
            UpdateStep();
        }

        private void OnWestClick(object sender, EventArgs e)
        {
            Declarer = StringTable.cT();
            step = 3;
            UpdateStep();
        }

        private void OnEastClick(object sender, EventArgs e)
        {
            Declarer = StringTable.cF();
            step = 3;
            UpdateStep();
        }

        private void OnSouthClick(object sender, EventArgs e)
        {
            Declarer = StringTable.ce();
            step = 3;
            UpdateStep();
        }

        /// <summary>
        /// A plain made result stores Di, the same string SaveScore uses when Result is null.
        /// </summary>
        private void OnMadeClick(object sender, EventArgs e)
        {
            Result = StringTable.Di();
            CompleteResult();
        }

        /// <summary>
        /// A successful save moves to the next row, and at the last row that closes the form
        /// through MoveBoard.
        /// </summary>
        private void OnSaveClick(object sender, EventArgs e)
        {
            // A score that is not saved keeps its board on screen.
            if (SaveScore())
                MoveBoard(1);
        }

        /// <summary>
        /// Only the step is reset. Contract, Declarer, Result and LeadCard keep their values until
        /// new choices overwrite them.
        /// </summary>
        private void OnRestartClick(object sender, EventArgs e)
        {
            step = 1;
            UpdateStep();
        }

        private void OnDeleteClick(object sender, EventArgs e)
        {
            DeleteScore();
        }

        private void OnBoardEditClick(object sender, EventArgs e)
        {
            EditBoard();
        }
    }
}
