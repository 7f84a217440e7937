/*
 * Loads the entered scores into a read-only grid, edits, deletes and recalculates them, and turns
 * a contract, a result, a side and a board number into a signed score. Recalculated totals are
 * written one row at a time through a late-bound connection object, while SaveChanges writes
 * pending edits of a database table with parameterised insert, delete and update statements
 * matched on the table's primary key. A session starts from the round's board count, reduced by
 * the missing entries, and sets SessionStart, IsStopped and IsOvertime, which TogglePause then
 * flips or restarts. File import archives a copy of a semicolon-separated file, counts its rows
 * and passes the source to the settings' player import. Several of the database actions build
 * their connection string from filePathBox.Text and return early when it is empty.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data.OleDb;
using App;
using StringTables;

namespace VelnoLin
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Opens the score editor on the grid's current row and warns when there is none. The
        /// editor receives the bound DataTable and the grid's current row index. Once it closes,
        /// the in-memory scores view is reloaded whatever the dialog returned, so the grid then
        /// shows what the database holds. A failure in the cast, the dialog or the reload is only
        /// logged.
        /// </summary>
        private void OpenRecordEditor(object sender, EventArgs e)
        {
            if (dataGrid.CurrentRow == null || dataGrid.CurrentRow.Index < 0)
            {
                MessageBox.Show(StringTable.SelectRowWin(), StringTable.CaptionRanking(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                DataTable dt = (DataTable)dataGrid.DataSource;
                if (dt == null || dt.Rows.Count == 0) return;

                int targetIndex = dataGrid.CurrentRow.Index;
                using (ScoreEntryForm frmEdit = new ScoreEntryForm(dt, targetIndex))
                    frmEdit.ShowDialog();

                LoadMemoryData(StringTable.RefreshScoreRanking());
            }
            catch (Exception ex)
            {
                AppendLog(StringTable.EditRequestFail1() + ex.Message);
            }
        }

        /// <summary>
        /// The event's own row and column are not used; OpenRecordEditor works from the grid's
        /// current row.
        /// </summary>
        private void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            OpenRecordEditor(sender, e);
        }

        /// <summary>
        /// These three handlers each reload the in-memory scores view and differ only in the reason
        /// text that goes into the log line.
        /// </summary>
        private void RefreshRecords(object sender, EventArgs e)
        {
            LoadMemoryData(StringTable.ManualRefreshList());
        }

        private void ReloadFilter(object sender, EventArgs e)
        {
            LoadMemoryData(StringTable.ForceReloadList());
        }

        private void ReloadRecords(object sender, EventArgs e)
        {
            LoadMemoryData(StringTable.RefreshScoreRanking());
        }

        /// <summary>
        /// Loads the entered scores of the open database into the grid as the in-memory scores view
        /// and selects its filter entry, so saving is refused and deleting uses the score id.
        /// </summary>
        public void LoadMemoryData(string reason)
        {
            // With no path, nothing is loaded or logged and the grid keeps whatever it showed
            // before.
            if (string.IsNullOrEmpty(filePathBox.Text)) return;
            try
            {
                DataTable dt = new DataTable();
                // The query result fills a new table. The adapter opens and closes its connection
                // itself, so no connection is held after Fill.
                new OleDbDataAdapter(StringTable.MemoryDataSql(), StringTable.StrProvider() + OleDbProvider.DiagnosticProviderName + StringTable.DataSource() + filePathBox.Text + StringTable.ConnectionSuffix()).Fill(dt);

                // The entry is selected with OnTableSelected detached, which would otherwise try to
                // load it as a database table.
                filterBox.SelectedIndexChanged -= OnTableSelected;
                // The entry is added only when missing, so repeated loads never list it twice.
                if (!filterBox.Items.Contains(StringTable.CaptionSystemJudgement())) filterBox.Items.Add(StringTable.CaptionSystemJudgement());
                filterBox.SelectedItem = StringTable.CaptionSystemJudgement();
                filterBox.SelectedIndexChanged += OnTableSelected;

                // Clearing DataSource and Columns first drops the columns of the table shown
                // before, so auto-generation builds the column set from dt alone.
                dataGrid.DataSource = null;
                dataGrid.Columns.Clear();
                dataGrid.AutoGenerateColumns = true;
                dataGrid.DataSource = dt;
                // Cells cannot be edited in place in this view; changes go through the editor
                // dialog or through FillMissingScores.
                dataGrid.ReadOnly = true;
                AppendLog(string.Format(StringTable.MemoryDataLoadedLog(), dt.Rows.Count, reason));
            }
            catch (Exception ex)
            {
                AppendLog(StringTable.MemoryDataLoadFail() + ex.Message);
            }
        }

        /// <summary>
        /// Fills in every row whose total is empty or equal to EmptyScoreMark and that has a
        /// contract text. The value comes from FormatScore, is stored in the row and written with
        /// WriteScore, and rows that already have a total are left alone. The grid must show the
        /// in-memory scores view, because the columns are looked up by name and a missing column
        /// throws; this handler has no try block.
        /// </summary>
        private void FillMissingScores(object sender, EventArgs e)
        {
            DataTable dt = (DataTable)dataGrid.DataSource;
            if (dt == null) return;

            foreach (DataRow r in dt.Rows)
            {
                // DBNull.ToString() gives an empty string, so a DBNull total counts as missing.
                string currentScore = r[StringTable.MemColTotalScore()]?.ToString();
                if (string.IsNullOrEmpty(currentScore) || currentScore == StringTable.EmptyScoreMark())
                {
                    string contract = r[StringTable.MemColCorrectAns()]?.ToString();
                    string result = r[StringTable.MemColUserAns()]?.ToString();
                    string side = r[StringTable.MemColLockData()]?.ToString();
                    // The board is converted even when the contract turns out to be empty, and a
                    // DBNull board throws here.
                    int board = Convert.ToInt32(r[StringTable.MemColFormId()]);

                    if (!string.IsNullOrEmpty(contract))
                    {
                        string newScore = FormatScore(contract, result, side, board);

                        r[StringTable.MemColTotalScore()] = newScore;
                        int scoreId = Convert.ToInt32(r[StringTable.MemColGetMemberId()]);
                        // When WriteScore skips or fails, only the in-memory row holds the new
                        // value.
                        WriteScore(scoreId, newScore);
                    }
                }
            }
            AppendLog(StringTable.RecalcComplete());
            // The reload replaces the grid with the stored data, so a row whose write was skipped
            // or failed shows its old total again.
            LoadMemoryData(StringTable.RefreshScoreRanking());
        }

        /// <summary>
        /// For StrForm1 or CutCodeS the method is true on exactly the positions of CalculateScore's
        /// first table, and for StrForm2 or StrForm3 on exactly those of its second table. Any
        /// other side value is true only on 4, 7, 10 and 13. The side is compared as passed,
        /// without the upper-casing and trimming that CalculateScore applies. Example: board 18
        /// maps to position 2, which is true for StrForm1 and false for StrForm2.
        /// </summary>
        public bool IsVulnerable(int board, string side)
        {
            // Maps the board number onto a position 1..16 that repeats every 16, so 1 and 17 both give
            // 1 and 16 gives 16. A board number of 0 or below gives 0 or a negative value, which lands
            // in the default branch.
            int ph = ((board - 1) % 16) + 1;
            switch (ph)
            {
                // These four positions return false whatever the side is.
                case 1: case 8: case 11: case 14:
                    return false;

                // These four positions return true for every side.
                case 4: case 7: case 10: case 13:
                    return true;

                case 2: case 5: case 12: case 15:
                    // On these positions only the StrForm1 or CutCodeS sides qualify. Every
                    // remaining position, 3, 6, 9 and 16, accepts only StrForm2 or StrForm3.
                    return side == StringTable.StrForm1() || side == StringTable.CutCodeS();

                default:
                    return side == StringTable.StrForm2() || side == StringTable.StrForm3();
            }
        }

        /// <summary>
        /// Returns a signed integer built from the contract text, the result text and the declaring
        /// side, for a board number. A result of zero means the contract is empty, a dash, a nil marker
        /// or a null marker, or it does not start with a digit.
        /// </summary>
        public int CalculateScore(string contract, string result, string side, int board)
        {
            if (string.IsNullOrEmpty(contract) ||
                contract.ToUpper() == StringTable.CodeDash() ||
                contract.ToUpper() == StringTable.StrNilLower() ||
                contract.ToUpper() == StringTable.CorrectNull())
                return 0;

            // XMark is replaced in the contract and the result before any matching. result is dereferenced
            // here without a null check, so a null result throws. A null side throws on
            // the line below.
            contract = contract.ToUpper().Replace(StringTable.XMark(), StringTable.DefaultText());
            result = result.ToUpper().Replace(StringTable.XMark(), StringTable.DefaultText());
            side = side.ToUpper().Trim();

            // typeKey takes the first code the contract contains, tested in the order S, H, Hdbl,
            // C, so a contract containing several of them takes the earliest one in that order;
            // none gives 'N'.
            char typeKey = 'N';
            if (contract.Contains(StringTable.CutCodeS())) typeKey = 'S';
            else if (contract.Contains(StringTable.CutCodeH())) typeKey = 'H';
            else if (contract.Contains(StringTable.CutCodeHdbl())) typeKey = 'D';
            else if (contract.Contains(StringTable.CutCodeC())) typeKey = 'C';

            int level = 0;
            // level is the single leading digit, 0 to 9; a second digit is never read.
            if (contract.Length > 0 && char.IsDigit(contract[0]))
            {
                level = int.Parse(contract[0].ToString());
            }
            else
            {
                return 0;
            }
            bool isDH = contract.Contains(StringTable.CutCodeDH());
            // isD is false whenever isDH is true, so at most one of the two doubled branches below
            // applies.
            bool isD = !isDH && contract.Contains(StringTable.CutCodeD());
            // Only the StrForm1 or CutCodeS sides select the first position table below. Every
            // other side value selects the second table.
            bool isM = (side == StringTable.StrForm1() || side == StringTable.CutCodeS());
            // This uses the same 1..16 mapping as IsVulnerable. A board of 0 or below gives a
            // position in neither table, so isRed stays false.
            int ph = ((board - 1) % 16) + 1;
            bool isRed = false;
            if (isM)
            {
                isRed = new[] { 2, 4, 5, 7, 10, 12, 13, 15 }.Contains(ph);
            }
            else
            {
                isRed = new[] { 3, 4, 6, 7, 9, 10, 13, 16 }.Contains(ph);
            }

            // The baseline is level + 6. StrF keeps it, a StrK prefix adds the number after the
            // first character, a StrM prefix subtracts it, and a plain integer replaces it. Any
            // other result leaves the baseline, so xDiff is 0. int.Parse throws on a non-numeric
            // remainder, and nothing in this method catches that. Example: level 4 with StrM
            // followed by 2 gives a target of 8 and an xDiff of -2.
            int targetMoveLine = level + 6;
            if (result == StringTable.StrF()) targetMoveLine = level + 6;
            else if (result.StartsWith(StringTable.StrK())) targetMoveLine = level + 6 + int.Parse(result.Substring(1));
            else if (result.StartsWith(StringTable.StrM())) targetMoveLine = level + 6 - int.Parse(result.Substring(1));
            else if (int.TryParse(result, out int parsedVal)) targetMoveLine = parsedVal;

            int xDiff = targetMoveLine - (level + 6);
            int currentPenalty = 0;

            // A negative xDiff produces a penalty that grows with absX. Plain contracts: absX 2
            // gives 100, or 200 when red. D: red gives 200 for the first step and 300 for each
            // further step, so absX 2 gives 500. DH: red gives 400 and then 600 per step.
            if (xDiff < 0)
            {
                int absX = Math.Abs(xDiff);
                if (!isD && !isDH)
                {
                    currentPenalty = isRed ? (absX * 100) : (absX * 50);
                }
                else if (isD)
                {
                    if (isRed) currentPenalty = 200 + (absX - 1) * 300;
                    else
                    {
                        // Non-red D gives 100, 300 and 500 for one to three steps and 300 more for
                        // each step after that; absX 5 gives 500 + 2 * 300 = 1100. The DH table
                        // below is twice these values.
                        switch (absX)
                        {
                            case 1: currentPenalty = 100; break;
                            case 2: currentPenalty = 300; break;
                            case 3: currentPenalty = 500; break;
                            default: currentPenalty = 500 + ((absX - 3) * 300); break;
                        }
                    }
                }
                else if (isDH)
                {
                    if (isRed) currentPenalty = 400 + (absX - 1) * 600;
                    else
                    {
                        switch (absX)
                        {
                            case 1: currentPenalty = 200; break;
                            case 2: currentPenalty = 600; break;
                            case 3: currentPenalty = 1000; break;
                            default: currentPenalty = 1000 + ((absX - 3) * 600); break;
                        }
                    }
                }
                // The penalty becomes negative here, and the side check before the return can flip
                // the sign again.
                currentPenalty = -currentPenalty;
            }
            else
            {
                // For xDiff of 0 or more, five parts are added. Worked example: level 3, typeKey
                // 'N', not D, not red, xDiff 0 gives base 40 + 2 * 30 = 100, band 300 because base
                // is at least 100, and type, extra and level parts of 0, for a total of 400.
                int baseScore = 0;
                if (typeKey == 'C' || typeKey == 'D') baseScore = (level * 20);
                else if (typeKey == 'H' || typeKey == 'S') baseScore = (level * 30);
                else if (typeKey == 'N') baseScore = 40 + ((level - 1) * 30);

                // The doubling happens before the band threshold is tested. Example: level 2 with
                // typeKey 'C' and D gives 40 * 2 = 80, still below 100, so the band part is 50.
                if (isD) baseScore *= 2;
                if (isDH) baseScore *= 4;

                int bandScore = (baseScore >= 100) ? (isRed ? 500 : 300) : 50;

                int typeScore = 0;
                if (isDH) typeScore = 100;
                else if (isD) typeScore = 50;

                int extraScore = 0;
                if (xDiff > 0)
                {
                    // Each step above the baseline adds 20 for C/D types or 30 otherwise on plain
                    // contracts, 100 or 200 on D, and 200 or 400 on DH, the larger value when red.
                    if (!isD && !isDH) extraScore = xDiff * ((typeKey == 'C' || typeKey == 'D') ? 20 : 30);
                    else if (isD) extraScore = xDiff * (isRed ? 200 : 100);
                    else extraScore = xDiff * (isRed ? 400 : 200);
                }

                int secretLevelScore = 0;
                // Only levels 6 and 7 add this part; every other level adds 0.
                if (level == 6) secretLevelScore = isRed ? 750 : 500;
                else if (level == 7) secretLevelScore = isRed ? 1500 : 1000;

                currentPenalty = baseScore + bandScore + typeScore + extraScore + secretLevelScore;
            }

            // side is already upper-cased and trimmed here. For StrForm2 or StrForm3 the whole
            // value changes sign, so 400 becomes -400 and a penalty of -300 becomes 300. Every
            // other side keeps the sign.
            if ((side == StringTable.StrForm2() || side == StringTable.StrForm3())) currentPenalty = -currentPenalty;

            return currentPenalty;
        }

        /// <summary>
        /// The text form is what FillMissingScores stores in the total column and passes to
        /// WriteScore.
        /// </summary>
        public string FormatScore(string contract, string result, string side, int board)
        {
            return CalculateScore(contract, result, side, board).ToString();
        }

        /// <summary>
        /// Writes newScore as the total of the row with scoreId. Any failure is logged rather than
        /// thrown, so FillMissingScores goes on with the next row.
        /// </summary>
        private void WriteScore(int scoreId, string newScore)
        {
            // Both gates are checked before scoreId, so a disabled key skips the write even for
            // valid rows.
            if (OleDbProvider.ShowDiagnosticMessage(StringTable.ExternalUpdateKey())) return;
            if (IsFeatureDisabled(StringTable.ExternalUpdateKey())) return;
            // A scoreId of 0 or an empty path returns without writing or logging.
            if (scoreId == 0 || string.IsNullOrEmpty(filePathBox.Text)) return;
            try
            {
                // The connection is created by ProgID and driven through late-bound InvokeMember.
                // It is closed whether or not Execute throws.
                object connection = Activator.CreateInstance(Type.GetType(StringTable.AdoConnectionProgId()) ?? Type.GetTypeFromProgID(StringTable.AdoConnectionProgId()));
                connection.GetType().InvokeMember(StringTable.AdoOpenMethod(), BindingFlags.InvokeMethod, null, connection,
                    new object[] { StringTable.StrProvider() + OleDbProvider.DiagnosticProviderName + StringTable.DataSource() + filePathBox.Text + StringTable.ConnectionSuffix() });
                // Both values are formatted into the SQL text itself; when called from
                // FillMissingScores, newScore is always the text of an integer.
                string sql = string.Format(StringTable.UpdateTotalScoreSql(), newScore, scoreId);
                try { connection.GetType().InvokeMember(StringTable.AdoExecuteMethod(), BindingFlags.InvokeMethod, null, connection, new object[] { sql }); }
                finally { connection.GetType().InvokeMember(StringTable.AdoCloseMethod(), BindingFlags.InvokeMethod, null, connection, null); }
            }
            catch (Exception ex)
            {
                // InvokeMember wraps an exception thrown by the invoked method in a
                // TargetInvocationException, so the inner message is the one logged. If neither
                // type lookup succeeds, Activator.CreateInstance throws on null and that message
                // is logged.
                Exception cause = (ex as TargetInvocationException)?.InnerException ?? ex;
                AppendLog(StringTable.UpdateScoreFail() + cause.Message);
            }
        }

        private void OnCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
        }

        private void OnStatusLabelClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Writes the pending changes of the dataTable field back to tableName. It works on that
        /// field, not on the grid's DataSource, and is refused for the in-memory scores view or
        /// when nothing is selected.
        /// </summary>
        private void SaveChanges(object sender, EventArgs e)
        {
            if (OleDbProvider.ShowDiagnosticMessage(StringTable.SaveChangesKey())) return;
            if (filterBox.SelectedItem == null || filterBox.SelectedItem.ToString() == StringTable.CaptionSystemJudgement()) return;
            if (dataTable == null) return;

            try
            {
                // EndEdit commits the cell still being edited, so that its value is part of
                // GetChanges.
                dataGrid.EndEdit();
                // GetChanges returns null when nothing is pending, which the check below treats
                // the same as an empty result.
                DataTable changes = dataTable.GetChanges();
                if (changes == null || changes.Rows.Count == 0)
                {
                    AppendLog(StringTable.NoChangesLog());
                    return;
                }
                // A primary key is required because deletes and updates find their row by the key
                // columns.
                if (dataTable.PrimaryKey == null || dataTable.PrimaryKey.Length == 0)
                {
                    MessageBox.Show(StringTable.NoPrimaryKeyMessage(), StringTable.CaptionError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // This connection string ends with EditConnectionSuffix rather than the
                // ConnectionSuffix the other paths use.
                using (OleDbConnection conn = new OleDbConnection(StringTable.StrProvider() + OleDbProvider.DiagnosticProviderName + StringTable.DataSource() + filePathBox.Text + StringTable.EditConnectionSuffix()))
                {
                    conn.Open();
                    foreach (DataRow row in changes.Rows)
                    {
                        // An added row is inserted with the values it was given (an empty column
                        // takes the table's default); a deleted row is deleted under its original key.
                        if (row.RowState == DataRowState.Added)
                        {
                            // Only columns holding a value are listed. Example: columns Id, Name
                            // and Seat with Seat at DBNull give a column list of Id and Name, two
                            // placeholders and two parameters.
                            List<DataColumn> given = dataTable.Columns.Cast<DataColumn>().Where(col => row[col.ColumnName] != DBNull.Value).ToList();
                            using (OleDbCommand cmd = new OleDbCommand(StringTable.InsertSqlPrefix() + tableName + StringTable.InsertColumnsOpen() + string.Join(StringTable.ListSeparator(), given.Select(col => StringTable.NamePrefix() + col.ColumnName + StringTable.NameSuffix()))
                                + StringTable.InsertValuesClause() + string.Join(StringTable.ListSeparator(), given.Select(col => StringTable.ParamPlaceholder())) + StringTable.InsertValuesEnd(), conn))
                            {
                                // OleDb binds parameters by position, so they are added in the
                                // same order as the listed columns.
                                cmd.Parameters.AddRange(given.Select(col => new OleDbParameter(StringTable.ParamPlaceholder(), row[col.ColumnName])).ToArray());
                                cmd.ExecuteNonQuery();
                            }
                        }
                        else if (row.RowState == DataRowState.Deleted)
                        {
                            using (OleDbCommand cmd = new OleDbCommand(StringTable.DeleteDataSqlPrefix() + tableName + StringTable.NameSuffix() + StringTable.WhereClause() + string.Join(StringTable.AndSeparator(), dataTable.PrimaryKey.Select(keyCol => StringTable.NamePrefix() + keyCol.ColumnName + StringTable.ColumnAssignSuffix())), conn))
                            {
                                // The current values of a deleted row cannot be read, so the key
                                // is taken from the Original version, one placeholder per key
                                // column joined with AndSeparator.
                                cmd.Parameters.AddRange(dataTable.PrimaryKey.Select(keyCol => new OleDbParameter(StringTable.ParamPlaceholder(), row[keyCol.ColumnName, DataRowVersion.Original])).ToArray());
                                cmd.ExecuteNonQuery();
                            }
                        }
                        if (row.RowState == DataRowState.Modified)
                        {
                            string sql = StringTable.UpdateSqlPrefix() + tableName + StringTable.UpdateSetClause();
                            List<string> setParts = new List<string>();
                            List<OleDbParameter> parameters = new List<OleDbParameter>();
                            // Every non-key column is set, whether it changed or not.
                            foreach (DataColumn col in dataTable.Columns)
                            {
                                if (!dataTable.PrimaryKey.Contains(col))
                                {
                                    setParts.Add(StringTable.NamePrefix() + col.ColumnName + StringTable.ColumnAssignSuffix());
                                    parameters.Add(new OleDbParameter(StringTable.ParamPlaceholder(), row[col.ColumnName]));
                                }
                            }
                            sql += string.Join(StringTable.ListSeparator(), setParts);
                            sql += StringTable.WhereClause();

                            List<string> keyParts = new List<string>();
                            foreach (DataColumn keyCol in dataTable.PrimaryKey)
                            {
                                keyParts.Add(StringTable.NamePrefix() + keyCol.ColumnName + StringTable.ColumnAssignSuffix());
                                // The SET parameters come first and the key parameters after them,
                                // matching the order of the placeholders. The original key values
                                // let a row whose key was edited still be found under its old key.
                                parameters.Add(new OleDbParameter(StringTable.ParamPlaceholder(), row[keyCol.ColumnName, DataRowVersion.Original]));
                            }
                            sql += string.Join(StringTable.AndSeparator(), keyParts);

                            using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                            {
                                cmd.Parameters.AddRange(parameters.ToArray());
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }

                // AcceptChanges runs only after every statement succeeded. If any statement throws,
                // all pending changes stay pending, although the earlier statements have already
                // been written.
                dataTable.AcceptChanges();
                AppendLog(StringTable.NamePrefix() + tableName + StringTable.SavedLogSuffix());
                MessageBox.Show(StringTable.SaveComplete(), StringTable.CaptionInfo(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog(StringTable.SaveFailLog() + ex.Message);
                MessageBox.Show(StringTable.SaveFailMsg() + ex.Message, StringTable.CaptionSaveError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Each call creates and shows a new modeless dashboard; earlier instances are not reused.
        /// </summary>
        private void ShowMainWindow()
        {
            try
            {
                DashboardForm dashboard = new DashboardForm();
                // With more than one screen, the dashboard covers the second entry of
                // Screen.AllScreens, borderless and maximised. With a single screen it opens as a
                // 1024 by 768 sizable window centred on the screen.
                if (Screen.AllScreens.Length > 1)
                {
                    Screen screen = Screen.AllScreens[1];
                    dashboard.StartPosition = FormStartPosition.Manual;
                    dashboard.Location = screen.Bounds.Location;
                    dashboard.Size = new Size(screen.Bounds.Width, screen.Bounds.Height);
                    dashboard.FormBorderStyle = FormBorderStyle.None;
                    dashboard.WindowState = FormWindowState.Maximized;
                }
                else
                {
                    dashboard.StartPosition = FormStartPosition.CenterScreen;
                    dashboard.Size = new Size(1024, 768);
                    dashboard.FormBorderStyle = FormBorderStyle.Sizable;
                }
                dashboard.Show();
                AppendLog(StringTable.DashboardOpened());
            }
            catch (Exception ex)
            {
                AppendLog(StringTable.DashboardOpenFail() + ex.Message);
            }
        }

        /// <summary>
        /// Deletes one record by id after a confirmation. The table and the id column depend on
        /// which filter entry is selected.
        /// </summary>
        private void DeleteSelectedRow(object sender, EventArgs e)
        {
            if (OleDbProvider.ShowDiagnosticMessage(StringTable.DeleteKey())) return;
            if (dataGrid.CurrentRow == null || dataGrid.CurrentRow.Index < 0)
            {
                MessageBox.Show(StringTable.SelectDeleteTarget(), StringTable.CaptionDeleteMember(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrEmpty(filePathBox.Text)) return;

            string currentTable = filterBox.SelectedItem?.ToString();
            int targetId = 0;
            string dbTableName = StringTable.DefaultText();

            // In the scores view, the id comes from the MemColGetMemberId cell and the table is
            // ResultTableIndicator2. An id of 0 only shows a message and deletes nothing.
            if (currentTable == StringTable.CaptionSystemJudgement())
            {
                targetId = Convert.ToInt32(dataGrid.CurrentRow.Cells[StringTable.MemColGetMemberId()].Value);
                if (targetId == 0) { MessageBox.Show(StringTable.JudgeRecordAutoDelete(), StringTable.CaptionDeleteInfo(), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                dbTableName = StringTable.ResultTableIndicator2();
            }
            else
            {
                dbTableName = tableName;
                // Any other table must have a MemColMemberId column; without one, the method warns
                // and stops.
                if (dataGrid.Columns.Contains(StringTable.MemColMemberId())) targetId = Convert.ToInt32(dataGrid.CurrentRow.Cells[StringTable.MemColMemberId()].Value);
                else { MessageBox.Show(StringTable.MissingNoKey(), StringTable.CaptionWarning(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            }

            // Button2 is the default, so pressing Enter answers No.
            if (MessageBox.Show(string.Format(StringTable.ConfirmDeleteMemberPrompt(), targetId, dbTableName), StringTable.CaptionDeleteConfirm(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                try
                {
                    using (OleDbConnection conn = new OleDbConnection(StringTable.StrProvider() + OleDbProvider.DiagnosticProviderName + StringTable.DataSource() + filePathBox.Text + StringTable.ConnectionSuffix()))
                    {
                        conn.Open();
                        using (OleDbCommand cmd = new OleDbCommand(StringTable.DeleteDataSqlPrefix() + dbTableName + StringTable.DeleteDataSqlSuffix(), conn))
                        {
                            // OleDb binds the single parameter by position, so its name does not
                            // have to appear in the SQL text.
                            cmd.Parameters.AddWithValue(StringTable.ParamGetMemberId(), targetId);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    AppendLog(string.Format(StringTable.DeleteMemberLog1(), dbTableName, targetId));
                    MessageBox.Show(StringTable.DeleteComplete(), StringTable.CaptionDelete(), MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // The reload matches the view the delete came from.
                    if (currentTable == StringTable.CaptionSystemJudgement()) LoadMemoryData(StringTable.RefreshScoreRanking());
                    else LoadTable(dbTableName);
                }
                catch (Exception ex)
                {
                    AppendLog(StringTable.DeleteFail1() + ex.Message);
                    MessageBox.Show(StringTable.DeleteFailMsg() + ex.Message, StringTable.GlobalErrorMsg(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// The sql argument is executed as the full SQL text. A null result gives 0; any
        /// failure gives -1, so an error is not read as a real zero.
        /// </summary>
        public static int QueryScalar(string sql, string databasePath)
        {
            try
            {
                using (OleDbConnection conn = new OleDbConnection(StringTable.StrProvider() + OleDbProvider.DiagnosticProviderName + StringTable.DataSource() + databasePath + StringTable.ConnectionSuffix()))
                {
                    conn.Open();
                    using (OleDbCommand cmd = new OleDbCommand(sql, conn))
                    {
                        object value = cmd.ExecuteScalar();
                        // A null from ExecuteScalar, which happens when no row is returned, also
                        // converts to 0. A value that is not numeric or does not fit an int throws
                        // and gives -1.
                        return value is DBNull ? 0 : Convert.ToInt32(value);
                    }
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// A count of 0 or below gives 2100 seconds, which is 35 minutes, and that includes the -1
        /// QueryScalar returns on failure. Example: 5 boards give 5 * MinutesPerBoard * 60 - 3 *
        /// BoardOffset, while 2 boards give 2 * MinutesPerBoard * 60 with no offset.
        /// </summary>
        public static int GetSessionSeconds(int boardCount)
        {
            if (boardCount <= 0) return 2100;
            // For boardCount above 2, BoardOffset is subtracted for every board beyond the second.
            // The result never drops below 60 seconds.
            int baseTime = boardCount * MinutesPerBoard * 60;
            if (boardCount > 2) baseTime -= (boardCount - 2) * BoardOffset;

            return (baseTime <= 60) ? 60 : baseTime;
        }

        public int GetRemainingCount()
        {
            // Returns -1 when there is no database path or the count fails, so callers can tell
            // "unknown" apart from 0 remaining.
            if (string.IsNullOrWhiteSpace(filePathBox.Text)) return -1;
            // A schema check result of 4 selects RemainingCountSqlFour; any other value, including
            // -1, selects RemainingCountSql. Each QueryScalar opens its own connection.
            return QueryScalar(QueryScalar(StringTable.SchemaCheckSql(), filePathBox.Text) == 4 ? StringTable.RemainingCountSqlFour() : StringTable.RemainingCountSql(), filePathBox.Text);
        }

        public void StartSession(int round, string reason)
        {
            IsStopped = false;
            IsOvertime = false;
            // The path is not checked here. With no path, the count is -1, CountMissingSlots gives
            // 0, the effective count stays -1, and the session gets 2100 seconds.
            int boardCount = QueryScalar(string.Format(StringTable.RoundBoardCountSql(), round), filePathBox.Text);
            int effectiveCount = boardCount;
            int missing = CountMissingSlots(round);
            // The count is reduced only when the missing count lies strictly between 0 and the
            // board count. Example: 8 boards with 3 missing run as 3 boards, while 0 or 8 missing
            // keep 8.
            if (missing > 0 && missing < boardCount) effectiveCount = missing;

            SessionSeconds = GetSessionSeconds(effectiveCount);
            // A SessionStart value marks a running session for TryAutoStart and TogglePause.
            SessionStart = DateTime.Now;
            // Minutes and seconds come from SessionSeconds, so 2100 is logged as 35 and 0.
            AppendLog(string.Format(StringTable.SessionStartedLog(), round, effectiveCount, SessionSeconds / 60, SessionSeconds % 60)
                + (effectiveCount < boardCount ? string.Format(StringTable.SessionReducedLog(), boardCount, boardCount - effectiveCount) : StringTable.DefaultText())
                + (string.IsNullOrEmpty(reason) ? StringTable.DefaultText() : StringTable.DetailPrefix() + reason + StringTable.DetailSuffix()));
        }

        /// <summary>
        /// Returns the largest number of unentered boards in any single range of the round, or 0
        /// when there are no ranges or a query fails.
        /// </summary>
        private int CountMissingSlots(int round)
        {
            try
            {
                List<int[]> ranges = new List<int[]>();
                HashSet<string> entered = new HashSet<string>();
                using (OleDbConnection conn = new OleDbConnection(StringTable.StrProvider() + OleDbProvider.DiagnosticProviderName + StringTable.DataSource() + filePathBox.Text + StringTable.ConnectionSuffix()))
                {
                    conn.Open();
                    using (OleDbCommand cmd = new OleDbCommand(StringTable.TableRangesSqlPrefix() + round.ToString() + StringTable.TableRangesSqlSuffix(), conn))
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each range row gives four integers, and the last two are the first
                            // and last board of the range.
                            ranges.Add(new int[] { Convert.ToInt32(reader[0]), Convert.ToInt32(reader[1]), Convert.ToInt32(reader[2]), Convert.ToInt32(reader[3]) });
                        }
                    }
                    using (OleDbCommand cmd = new OleDbCommand(StringTable.EnteredScoresSqlPrefix() + round.ToString() + StringTable.EnteredScoresSqlSuffix(), conn))
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Entered keys are built with the same integer-to-text conversion and
                            // separator as the lookups below, so equal values always form equal
                            // keys.
                            entered.Add(Convert.ToInt32(reader[0]).ToString() + StringTable.KeySeparator()
                                + Convert.ToInt32(reader[1]).ToString() + StringTable.KeySeparator()
                                + Convert.ToInt32(reader[2]).ToString());
                        }
                    }
                }

                int maxMissing = 0;
                foreach (int[] range in ranges)
                {
                    int missing = 0;
                    // The board range is inclusive; a last board below the first gives 0 missing.
                    // Example: range 1, 2, boards 1 to 4, with boards 1 and 3 entered gives 2.
                    for (int board = range[2]; board <= range[3]; board++)
                    {
                        if (!entered.Contains(range[0].ToString() + StringTable.KeySeparator() + range[1].ToString() + StringTable.KeySeparator() + board.ToString()))
                        {
                            missing++;
                        }
                    }
                    if (missing > maxMissing) maxMissing = missing;
                }
                return maxMissing;
            }
            catch
            {
                // StartSession reads 0 as no reduction, so a failure here keeps the full board
                // count.
                return 0;
            }
        }

        public void TryAutoStart(int round)
        {
            // Auto-start is skipped when it is disabled, while SessionStart holds a value, in the
            // final round, or when there is no path.
            if (!AutoStartEnabled) return;
            if (SessionStart.HasValue) return;
            if (DashboardForm.isFinalRound) return;
            if (string.IsNullOrWhiteSpace(filePathBox.Text)) return;

            try
            {
                // The round counts as started when at least one score exists. Otherwise it starts
                // only when nothing remains. A -1 (no path, or a failed count) does not start it.
                if (QueryScalar(string.Format(StringTable.RoundStartedSql(), round), filePathBox.Text) > 0)
                {
                    StartSession(round, StringTable.AutoStartReasonEntered());
                    return;
                }
                if (GetRemainingCount() == 0)
                {
                    StartSession(round, StringTable.AutoStartReasonComplete());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts a session by hand for the dashboard's round, after optionally confirming that
        /// entries remain.
        /// </summary>
        private void BeginSession(object sender, EventArgs e)
        {
            IsStopped = false;
            IsOvertime = false;
            int remaining = GetRemainingCount();
            // The prompt appears only for a positive count, so 0 and the -1 of a failed count
            // start without asking; Button2 makes No the default.
            if (remaining > 0 && MessageBox.Show(string.Format(StringTable.RemainingConfirmPrompt(), remaining), StringTable.CaptionSession(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.No)
            {
                AppendLog(StringTable.SessionStartCancelled());
                return;
            }
            // The final-round check comes after the prompt, so the prompt can appear before this
            // refusal.
            if (DashboardForm.isFinalRound)
            {
                MessageBox.Show(StringTable.FinalRoundMessage(), StringTable.CaptionSession(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            IsStopped = false;
            IsOvertime = false;
            int round = DashboardForm.displayedRound;
            // A displayed round below 1 is treated as round 1.
            if (round < 1) round = 1;

            if (DashboardForm.Current != null && !DashboardForm.Current.IsDisposed)
            {
                // A failed count returns -1, and then the loop below never runs.
                int roundCount = QueryScalar(StringTable.RoundCountSql(), filePathBox.Text);
                // The round is advanced while the dashboard reports its round complete and the round
                // is below the database's round count, so the loop stops at the last round.
                while (round < roundCount && DashboardForm.Current.IsRoundComplete())
                {
                    round++;
                    // displayedRound is updated on each pass before IsRoundComplete is asked
                    // again.
                    DashboardForm.displayedRound = round;
                    AppendLog(string.Format(StringTable.RoundAdvancedLog(), round - 1, round));
                }
            }
            StartSession(round, StringTable.ManualStartReason());
        }

        /// <summary>
        /// While a session runs and is not stopped, this toggles IsOvertime. Otherwise it marks the
        /// session stopped, clears overtime and restarts SessionStart at the current time. Repeated
        /// calls after a stop keep taking the second branch and reset the start time each time.
        /// </summary>
        private void TogglePause(object sender, EventArgs e)
        {
            if (SessionStart.HasValue && !IsStopped)
            {
                IsOvertime = !IsOvertime;
                AppendLog(StringTable.OvertimePrefix() + (IsOvertime ? StringTable.OvertimeOn() : StringTable.OvertimeOff()) + StringTable.OvertimeSuffix());
                return;
            }

            IsStopped = true;
            IsOvertime = false;
            SessionStart = DateTime.Now;
            AppendLog(string.Format(StringTable.ExtensionStartedLog(), ExtensionCount));
        }

        /// <summary>
        /// Copies the chosen file into the archive folder and counts its data rows. It returns the
        /// archived path, or null with error set.
        /// </summary>
        private string ImportFile(string sourcePath, out int rowCount, out string error)
        {
            rowCount = 0;
            error = null;
            try
            {
                string importFolder = AppPaths.EnsureDirectory(AppPaths.DocumentsArchiveFolder);
                if (!Directory.Exists(importFolder))
                {
                    error = StringTable.ImportFolderMissing() + importFolder;
                    return null;
                }

                string fileName = Path.GetFileName(sourcePath);
                // The source name is kept only when it has the expected prefix and extension,
                // compared case-insensitively; any other name is replaced by a timestamped one.
                if (!fileName.StartsWith(StringTable.ImportFilePrefix(), StringComparison.OrdinalIgnoreCase) || !fileName.EndsWith(StringTable.ImportFileExtension(), StringComparison.OrdinalIgnoreCase))
                {
                    fileName = StringTable.ImportFileDefaultPrefix() + DateTime.Now.ToString(StringTable.TimestampFormat()) + StringTable.ImportFileExtension();
                }

                string targetPath = Path.Combine(importFolder, fileName);
                // A file that already sits at the target path is not copied onto itself. Any other
                // existing target is overwritten.
                if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(sourcePath, targetPath, true);
                }
                // The archived file is stamped with the import time even when no copy took place.
                File.SetLastWriteTime(targetPath, DateTime.Now);

                Encoding encoding = Encoding.GetEncoding(StringTable.ImportEncodingName());
                foreach (string line in File.ReadLines(targetPath, encoding).Skip(1))
                {
                    // The first line is skipped, and a line counts when it is not blank and splits
                    // into at least three fields on ';'. Example: "a;b;c" counts and "a;b" does
                    // not.
                    if (!string.IsNullOrWhiteSpace(line) && line.Split(';').Length >= 3)
                    {
                        rowCount++;
                    }
                }

                // With no rows the method returns null, but the copy made above stays in the
                // archive folder.
                if (rowCount == 0)
                {
                    error = StringTable.ImportNoRows();
                    return null;
                }
                return targetPath;
            }
            catch (Exception ex)
            {
                Logger.LogException(StringTable.ImportFailLog(), ex);
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Builds the status text from the data folder, the newest file in it, the database file
        /// time and the template folder.
        /// </summary>
        private string BuildStatusText()
        {
            string dataFolder = settings.DataFolder;
            string latestText = StringTable.NoFileText();
            DateTime? latestTime = null;
            try
            {
                // A failure while looking for the newest file only changes its text, and the rest
                // of the status is still built.
                FileInfo latest = AppPaths.FindLatestFile(new string[] { dataFolder });
                if (latest != null)
                {
                    latestText = latest.Name + StringTable.DetailPrefix() + latest.LastWriteTime.ToString(StringTable.TimestampFormat()) + StringTable.DetailSuffix();
                    latestTime = latest.LastWriteTime;
                }
            }
            catch (Exception ex)
            {
                latestText = StringTable.LatestFileError() + ex.Message;
            }

            string databaseFile = settings.ScoreDatabaseFile;
            DateTime? databaseTime = null;
            // A path set for a file that does not exist keeps the missing text; an existing file
            // replaces it with its write time.
            string databaseText = string.IsNullOrWhiteSpace(databaseFile) ? StringTable.NoDatabaseText() : StringTable.DatabaseMissingPrefix() + databaseFile + StringTable.DetailSuffix();
            if (!string.IsNullOrWhiteSpace(databaseFile) && File.Exists(databaseFile))
            {
                databaseTime = File.GetLastWriteTime(databaseFile);
                databaseText = StringTable.DatabaseUpdatedPrefix() + databaseTime.Value.ToString(StringTable.TimestampFormat()) + StringTable.DetailSuffix();
            }

            string warning = StringTable.DefaultText();
            if (latestTime.HasValue && databaseTime.HasValue)
            {
                // The warning appears only when the newest file is more than 7 days newer than the
                // database. Example: 10 days warns, while exactly 7 does not because the
                // comparison is strict.
                if (latestTime.Value > databaseTime.Value.AddDays(7))
                {
                    warning = StringTable.StaleDatabaseWarning();
                }
            }

            return StringTable.StatusDataFolder() + dataFolder
                + StringTable.StatusLatestFile() + latestText
                + StringTable.StatusDatabase() + databaseText
                + StringTable.StatusTemplates() + (string.IsNullOrWhiteSpace(settings.TemplateFolder) ? StringTable.NoTemplateText() : settings.TemplateFolder)
                + warning;
        }

        /// <summary>
        /// Archives the chosen file, then, if the score database exists and the user confirms,
        /// imports its players into the database.
        /// </summary>
        private void ImportFromFile(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = StringTable.ImportDialogTitle();
                dialog.Filter = StringTable.ImportDialogFilter();
                ApplyDialogFolder(dialog);
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    string sourcePath = dialog.FileName;
                    string databaseFile = settings.ScoreDatabaseFile;
                    // The database check is made once, before the import, and decides between the
                    // information-only message and the import prompt.
                    bool hasDatabase = !string.IsNullOrWhiteSpace(databaseFile) && File.Exists(databaseFile);

                    int rowCount;
                    string error;
                    string importedPath = ImportFile(sourcePath, out rowCount, out error);
                    // A null path means ImportFile failed; its error and the log file path are
                    // shown and nothing is imported.
                    if (importedPath == null)
                    {
                        AppendLog(StringTable.ImportFailedLog() + error);
                        MessageBox.Show(StringTable.ImportFailedMessage() + error + StringTable.SeeLogText() + Logger.BuildLogFilePath(), StringTable.CaptionError(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    AppendLog(StringTable.ImportedLog() + importedPath + StringTable.DetailPrefix() + rowCount.ToString() + StringTable.ImportedRowsSuffix());
                    if (!hasDatabase)
                    {
                        MessageBox.Show(StringTable.ImportedMessage() + rowCount.ToString() + StringTable.ImportedCopiedTo() + importedPath + StringTable.ImportedNoDatabase(), StringTable.CaptionInfo(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    if (MessageBox.Show(StringTable.ImportConfirmPrompt() + rowCount.ToString() + StringTable.ImportConfirmSuffix(), StringTable.CaptionImport(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    {
                        string importError;
                        int added, updated;
                        // The player import reads the original source file, not the archived copy,
                        // and reports the added and updated counts even when it fails, so a
                        // partial import can be shown.
                        if (settings.ImportPlayersFromCsv(sourcePath, databaseFile, out importError, out added, out updated))
                        {
                            MessageBox.Show(StringTable.ImportDoneMessage() + rowCount.ToString() + StringTable.ImportDoneAdded() + added.ToString() + StringTable.ImportDoneUpdated() + updated.ToString(), StringTable.CaptionInfo(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        MessageBox.Show(StringTable.ImportPlayersFailed() + importError
                            + (added + updated > 0 ? StringTable.PartialPrefix() + added.ToString() + StringTable.PartialSeparator() + updated.ToString() + StringTable.PartialSuffix() : StringTable.DefaultText())
                            + StringTable.SeeLogSuffix() + Logger.BuildLogFilePath(), StringTable.CaptionError(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }
    }
}
