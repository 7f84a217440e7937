/*
 * Builds a board-by-board overview grid from the database file named in filePathBox. LoadTable
 * opens an ADO connection through late-bound COM calls and reads ReceivedData into a dictionary
 * keyed by section, table, round and board. It then expands each RoundData row into one row per
 * board from LowBoard to HighBoard. Each row starts with placeholder values and is filled from the
 * matching received record when one exists. The finished table is sorted with the caller's
 * directions and bound to dataGrid, with its helper columns hidden.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using App;

namespace VelnoLin
{
    public partial class frmMain
    {
        /// <summary>
        /// The three order arguments are inserted as they are into a DataView sort expression, so
        /// each must be a valid direction; for example ("ASC", "DESC", "ASC") gives "[Section] ASC,
        /// [Board] DESC, [Round] ASC, [Table] ASC".
        /// </summary>
        public void LoadTable(string name, string sectionOrder, string boardOrder, string roundOrder)
        {
            string orderBy = string.Format("[Section] {0}, [Board] {1}, [Round] {2}, [Table] ASC", sectionOrder, boardOrder, roundOrder);
            // With no file path the method returns before any connection is made and leaves the
            // grid unchanged.
            if (string.IsNullOrEmpty(filePathBox.Text)) return;

            // The connection is set only after Open succeeds, so the catch block closes a
            // connection only when one was actually opened.
            dynamic opened = null;
            try
            {
                // A loadable type named ADODB.Connection is used if there is one, otherwise the
                // COM ProgID; every later call on the connection and its recordsets is resolved at
                // run time through dynamic.
                dynamic connection = Activator.CreateInstance(Type.GetType("ADODB.Connection") ?? Type.GetTypeFromProgID("ADODB.Connection"));
                string strConnection = "Provider=" + App.OleDbProvider.DiagnosticProviderName + ";Data Source=" + filePathBox.Text + ";";
                connection.Open(strConnection);
                opened = connection;

                string sqlRounds = "SELECT * FROM RoundData";
                // Both recordsets are opened before reading, and rsResults is read to the end
                // first so that lookups are ready while the rounds are walked.
                dynamic rsRounds = connection.Execute(sqlRounds);
                string sqlResults = "SELECT * FROM ReceivedData";
                dynamic rsResults = connection.Execute(sqlResults);

                var dictResult = new Dictionary<string, object>();
                while (!rsResults.EOF)
                {
                    string strSection = rsResults.Fields["Section"].Value?.ToString() ?? string.Empty;
                    int numTable      = Convert.ToInt32(rsResults.Fields["Table"].Value);
                    int numRound      = Convert.ToInt32(rsResults.Fields["Round"].Value);
                    int numBoard      = Convert.ToInt32(rsResults.Fields["Board"].Value);

                    string strKey = string.Format("{0}_{1}_{2}_{3}", strSection, numTable, numRound, numBoard);
                    // When the same key appears more than once, the first record is kept and later
                    // ones are ignored.
                    if (!dictResult.ContainsKey(strKey))
                    {
                        // Null fields become Tools.VarNull(), or Tools.VarDeleteFlag() for
                        // Board_Status. Select_Status is trimmed, so a value made only of spaces
                        // counts as empty in the side check below.
                        dictResult.Add(strKey, new
                        {
                            NumBoard      = rsResults.Fields["NumBoard"].Value,
                            Score_NS      = rsResults.Fields["Score_NS"].Value?.ToString() ?? Tools.VarNull(),
                            Declarer      = rsResults.Fields["Declarer"].Value?.ToString() ?? Tools.VarNull(),
                            Contract      = rsResults.Fields["Contract"].Value?.ToString() ?? Tools.VarNull(),
                            Result        = rsResults.Fields["Result"].Value?.ToString() ?? Tools.VarNull(),
                            RecordDate    = rsResults.Fields["Board_Status"].Value?.ToString() ?? Tools.VarDeleteFlag(),
                            Select_Status = (rsResults.Fields["Select_Status"].Value?.ToString() ?? Tools.VarNull()).Trim()
                        });
                    }
                    rsResults.MoveNext();
                }

                // The columns are added in the order the grid shows them, because the grid builds
                // its columns from this table.
                var dtResult = new DataTable();
                dtResult.Columns.Add("NumBoard",      typeof(int));
                dtResult.Columns.Add("Status",        typeof(int));
                dtResult.Columns.Add("Section",       typeof(string));
                dtResult.Columns.Add("Table",         typeof(int));
                dtResult.Columns.Add("Round",         typeof(int));
                dtResult.Columns.Add("Board",         typeof(int));
                dtResult.Columns.Add("DealerIndex",   typeof(int));
                dtResult.Columns.Add("VulIndex",      typeof(int));
                dtResult.Columns.Add("Score_NS",      typeof(string));
                dtResult.Columns.Add("Declarer",      typeof(string));
                dtResult.Columns.Add("Contract",      typeof(string));
                dtResult.Columns.Add("Result",        typeof(string));
                dtResult.Columns.Add("RecordDate",    typeof(string));
                dtResult.Columns.Add("SelectTime",    typeof(string));

                while (!rsRounds.EOF)
                {
                    string strSection = rsRounds.Fields["Section"].Value?.ToString() ?? string.Empty;
                    int nTableBase    = Convert.ToInt32(rsRounds.Fields["Table"].Value);
                    int nRoundBase    = Convert.ToInt32(rsRounds.Fields["Round"].Value);
                    int numBoardBegin = Convert.ToInt32(rsRounds.Fields["LowBoard"].Value);
                    int numBoardEnd   = Convert.ToInt32(rsRounds.Fields["HighBoard"].Value);
                    int numPairNS     = Convert.ToInt32(rsRounds.Fields["NSPair"].Value);
                    int numPairEW     = Convert.ToInt32(rsRounds.Fields["EWPair"].Value);

                    // The board range includes both ends, so LowBoard 1 and HighBoard 3 give rows
                    // for boards 1, 2 and 3; if LowBoard is greater than HighBoard, no rows are
                    // added.
                    for (int i = numBoardBegin; i <= numBoardEnd; i++)
                    {
                        DataRow dr = dtResult.NewRow();
                        dr["Section"]      = strSection;
                        dr["Table"]        = nTableBase;
                        dr["Round"]        = nRoundBase;
                        dr["Board"]        = i;
                        dr["DealerIndex"]  = numPairNS;
                        dr["VulIndex"]     = numPairEW;
                        // These placeholders stand for a board with no received record; SelectTime
                        // stays DBNull in that case.
                        dr["Status"]       = 0;
                        dr["Score_NS"]     = Tools.VarNull();
                        dr["Declarer"]     = Tools.VarNull();
                        dr["Contract"]     = Tools.VarNull();
                        dr["Result"]       = Tools.VarNull();
                        dr["RecordDate"]   = Tools.VarDeleteFlag();

                        string key = string.Format("{0}_{1}_{2}_{3}", strSection, nTableBase, nRoundBase, i);
                        if (dictResult.ContainsKey(key))
                        {
                            dynamic regMatch = dictResult[key];
                            // Status takes the received NumBoard value. If that value cannot be
                            // converted, the outer catch stops the whole load.
                            dr["Status"]     = Convert.ToInt32(regMatch.NumBoard);
                            dr["Score_NS"]   = regMatch.Score_NS;
                            dr["Declarer"]   = regMatch.Declarer;
                            dr["Contract"]   = regMatch.Contract;
                            dr["Result"]     = regMatch.Result;
                            dr["RecordDate"] = regMatch.RecordDate;
                            dr["SelectTime"] = regMatch.Select_Status;

                            // These casts succeed because every one of these members was stored as
                            // a string.
                            string strSide     = (string)regMatch.Select_Status;
                            string strScore    = (string)regMatch.Score_NS;
                            string strDeclarer = (string)regMatch.Declarer;
                            string strContract = (string)regMatch.Contract;

                            int numScore;
                            // The score text is recomputed only when a side is recorded, Score_NS
                            // parses as an integer and Importer.MatchesSide accepts the side
                            // against both pair numbers.
                            if (!string.IsNullOrEmpty(strSide) && int.TryParse(strScore, out numScore) &&
                                App.Importer.MatchesSide(strSide, numScore, numPairNS, numPairEW))
                            {
                                string strRecordDate = string.Empty;
                                try
                                {
                                    // Only the first character of Select_Status is passed as the
                                    // side. Any exception from the calculation is swallowed and
                                    // leaves the text empty.
                                    strRecordDate = App.ScoreHttpServer.CalculateBridgeScore(i, strContract, (string)regMatch.Result, strSide.Substring(0, 1)).ToString();
                                }
                                catch { }
                                // With EW pair 5 and a calculated score of 420, the cell reads
                                // "Pair 5: 420"; if the calculation failed, it reads "Pair 5: ".
                                dr["RecordDate"] = "Pair " + numPairEW.ToString() + ": " + strRecordDate;
                            }
                        }
                        dtResult.Rows.Add(dr);
                    }
                    rsRounds.MoveNext();
                }

                // A sort direction that is not valid throws here, and the outer catch reports it.
                dtResult.DefaultView.Sort = orderBy;
                // ToTable copies the sorted rows into a new table, so the grid shows them in
                // sorted order.
                dataGrid.DataSource       = dtResult.DefaultView.ToTable();
                dataGrid.ReadOnly         = true;
                dataGrid.SelectionMode    = DataGridViewSelectionMode.FullRowSelect;

                // Each column is checked for null before it is hidden, so a column that is absent
                // from the grid does not throw.
                if (dataGrid.Columns["Status"]     != null) dataGrid.Columns["Status"].Visible     = false;
                if (dataGrid.Columns["NumBoard"]   != null) dataGrid.Columns["NumBoard"].Visible   = false;
                if (dataGrid.Columns["SelectTime"] != null) dataGrid.Columns["SelectTime"].Visible = false;

                // Closing here covers only the success path; on any failure the catch block closes
                // the connection instead.
                connection.Close();
            }
            catch (Exception ex)
            {
                // Any failure while opening, reading or binding ends the load, closes the
                // connection if it was opened and shows the full exception text.
                opened?.Close();
                MessageBox.Show("Error: " + ex.ToString());
            }
        }
    }
}
