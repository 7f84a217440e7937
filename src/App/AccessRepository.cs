/*
 * Reads result rows from an OLE DB database file, scores them, and rewrites selected rows inside a
 * transaction. LoadRows reads every record through ReadRow, drops filtered rows, and fills
 * Reversed and ComputedValue using Importer.MatchesSide and ComputeValue. UpdateRows runs
 * UpdateRowCore once per id under one shared transaction. Each update first copies the row into a
 * second table through BackupRow, then writes a new pair value and computed text. Every public
 * method opens its own connection from the given path and disposes it before returning, so no
 * connection state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using StringTables;

namespace App
{
    /// <summary>
    /// Reversed and ComputedValue are not read from the database; LoadRows sets them after ReadRow
    /// has filled the other fields.
    /// </summary>
    public class ImportRow
    {
        public int LineNumber;
        public int ColumnTwo;
        public int ColumnThree;
        public int ColumnFour;
        public int Board;
        public int NsPair;
        public int EwPair;
        public int Declarer;
        public bool Reversed;
        public int? ComputedValue;
        public string Direction = StringTable.R();
        public string Contract = StringTable.R();
        public string Result = StringTable.R();
        public string Label = StringTable.R();
    }

    public static class AccessRepository
    {
        /// <summary>
        /// Builds the connection string by joining StringTable pieces around the OleDbProvider name
        /// and the path, then opens it. The caller owns the open connection and must dispose it, as
        /// every caller here does with using.
        /// </summary>
        private static OleDbConnection OpenConnection(string path)
        {
            OleDbConnection connection = new OleDbConnection(StringTable.aZ() + OleDbProvider.DiagnosticProviderName + StringTable.az() + path + StringTable.BA());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// The column order of every query used with this reader is fixed: eight integer columns,
        /// then direction, contract, result and label.
        /// </summary>
        private static ImportRow ReadRow(IDataRecord record)
        {
            // Each integer column goes through ToInt, so a DBNull or non-numeric value becomes 0
            // instead of throwing; for example, a blank Board reads as 0.
            ImportRow row = new ImportRow()
            {
                LineNumber = ToInt(record[0]),
                ColumnTwo = ToInt(record[1]),
                ColumnThree = ToInt(record[2]),
                ColumnFour = ToInt(record[3]),
                Board = ToInt(record[4]),
                NsPair = ToInt(record[5]),
                EwPair = ToInt(record[6]),
                Declarer = ToInt(record[7])
            };
            // Only Direction is upper-cased, with the invariant culture, so that the prefix tests
            // in UpdateRowCore and the first-letter Substring in ComputeValue see one casing. The
            // other text columns keep their case and are only trimmed.
            row.Direction = (Convert.ToString(record[8]) ?? StringTable.R()).Trim().ToUpperInvariant();
            row.Contract = (Convert.ToString(record[9]) ?? StringTable.R()).Trim();
            row.Result = (Convert.ToString(record[10]) ?? StringTable.R()).Trim();
            row.Label = (Convert.ToString(record[11]) ?? StringTable.R()).Trim();
            return row;
        }

        /// <summary>
        /// Returns rows in the reader's order for the Kq query; an empty result gives an empty
        /// list, and connection or query errors propagate to the caller.
        /// </summary>
        public static List<ImportRow> LoadRows(string path)
        {
            List<ImportRow> rows = new List<ImportRow>();
            using (OleDbConnection connection = OpenConnection(path))
            using (OleDbCommand command = new OleDbCommand(StringTable.Kq(), connection))
            using (OleDbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    ImportRow row = ReadRow(reader);
                    // Rows with an empty contract, the dT contract, or a label starting with the ca or KR
                    // prefixes are left out.
                    if (row.Contract.Length != 0
                        && !row.Contract.Equals(StringTable.dT(), StringComparison.OrdinalIgnoreCase)
                        && !row.Label.StartsWith(StringTable.ca(), StringComparison.OrdinalIgnoreCase)
                        && !row.Label.StartsWith(StringTable.KR(), StringComparison.OrdinalIgnoreCase))
                    {
                        // Reversed comes from the row's own direction, declarer and pair numbers,
                        // which is the same test UpdateRowCore uses to choose which pair number to
                        // write.
                        row.Reversed = Importer.MatchesSide(row.Direction, row.Declarer, row.NsPair, row.EwPair);
                        row.ComputedValue = ComputeValue(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// Answers whether the Kr query finds the id and its first record passes
        /// Importer.MatchesSide. Columns 0 and 1 are read as pair numbers, column 2 is passed as
        /// read, and column 3 as the direction. A missing row and any exception, including a file
        /// that cannot be opened, both give false.
        /// </summary>
        public static bool HasRow(string path, int id)
        {
            try
            {
                using (OleDbConnection connection = OpenConnection(path))
                using (OleDbCommand command = new OleDbCommand(StringTable.Kr(), connection))
                {
                    command.Parameters.AddWithValue(StringTable.l(), id);
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        return reader.Read() && Importer.MatchesSide((Convert.ToString(reader[3]) ?? StringTable.R()).Trim(), reader[2], ToInt(reader[0]), ToInt(reader[1]));
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The Fy, CO and DG contracts score 0 once the r text is removed; otherwise a missing
        /// direction or result, or a scoring failure, gives null.
        /// </summary>
        public static int? ComputeValue(ImportRow row)
        {
            // Upper-casing and Replace work only on this local copy for the comparison;
            // row.Contract itself reaches the scorer unchanged.
            string contract = row.Contract.ToUpperInvariant().Replace(StringTable.r(), StringTable.R());
            if (contract == StringTable.Fy() || contract == StringTable.CO() || contract == StringTable.DG())
            {
                return 0;
            }
            if (row.Direction.Length == 0 || row.Result.Length == 0)
            {
                return null;
            }
            try
            {
                // Only the first character of Direction is passed to
                // ScoreHttpServer.CalculateBridgeScore. Any exception from the scorer becomes
                // null, so one bad row cannot stop LoadRows.
                return ScoreHttpServer.CalculateBridgeScore(row.Board, row.Contract, row.Result, row.Direction.Substring(0, 1));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns NsPair and EwPair, swapped when reversed, with a null computed
        /// value read as 0.
        /// </summary>
        public static Tuple<int, int, int> GetMeasures(ImportRow row, bool reversed)
        {
            int value = row.ComputedValue.GetValueOrDefault();
            if (!reversed)
            {
                return Tuple.Create(row.NsPair, row.EwPair, value);
            }
            return Tuple.Create(row.EwPair, row.NsPair, value);
        }

        /// <summary>
        /// Single-id form of UpdateRows, so one row still gets its own transaction and its message
        /// is returned bare.
        /// </summary>
        public static string UpdateRow(string path, int id)
        {
            return UpdateRows(path, new int[] { id });
        }

        public static string UpdateRows(string path, IList<int> ids)
        {
            // A null or empty id list is refused before any connection is opened.
            if (ids == null || ids.Count == 0)
            {
                throw new InvalidOperationException(StringTable.KS());
            }
            // One connection and one transaction cover every id, so all updates and backups commit
            // together, or the first exception rolls all of them back.
            using (OleDbConnection connection = OpenConnection(path))
            using (OleDbTransaction transaction = connection.BeginTransaction())
            {
                List<string> results = new List<string>();
                try
                {
                    foreach (int id in ids)
                    {
                        results.Add(UpdateRowCore(connection, transaction, id));
                    }
                    transaction.Commit();
                }
                catch
                {
                    try
                    {
                        // A failing Rollback is swallowed so that the bare throw below rethrows
                        // the original exception with its stack, not the rollback error.
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                    throw;
                }
                // Several ids give their count, the Ks text, and every message joined with El; for
                // example, three ids give 3, then Ks, then three joined messages.
                if (results.Count != 1)
                {
                    return results.Count.ToString() + StringTable.Ks() + string.Join(StringTable.El(), results);
                }
                return results[0];
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for each refusal, which makes UpdateRows roll back the
        /// whole batch, including rows already updated.
        /// </summary>
        private static string UpdateRowCore(OleDbConnection connection, OleDbTransaction transaction, int id)
        {
            ImportRow row = null;
            using (OleDbCommand command = new OleDbCommand(StringTable.KT(), connection, transaction))
            {
                command.Parameters.AddWithValue(StringTable.l(), id);
                using (OleDbDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Column 12 of the KT query lies past the twelve columns ReadRow reads,
                        // and when it is true the row is refused before being read.
                        if (Convert.ToBoolean(reader[12]))
                        {
                            throw new InvalidOperationException(StringTable.Kt());
                        }
                        row = ReadRow(reader);
                    }
                }
            }
            if (row == null)
            {
                throw new InvalidOperationException(StringTable.KU());
            }
            // Both pair numbers must be positive and distinct. For example, NsPair 4 with EwPair 4
            // is rejected, and so is an EwPair of 0 coming from a blank column through ToInt.
            if (row.NsPair <= 0 || row.EwPair <= 0 || row.NsPair == row.EwPair)
            {
                throw new InvalidOperationException(StringTable.Ku());
            }
            // Direction must start with the cE or ce prefix (first side) or the cF or cT prefix
            // (second side). If both matched, firstSide alone decides primary and secondary.
            bool firstSide = row.Direction.StartsWith(StringTable.cE()) || row.Direction.StartsWith(StringTable.ce());
            bool secondSide = row.Direction.StartsWith(StringTable.cF()) || row.Direction.StartsWith(StringTable.cT());
            if (!firstSide && !secondSide)
            {
                throw new InvalidOperationException(StringTable.KV());
            }
            bool reversed = Importer.MatchesSide(row.Direction, row.Declarer, row.NsPair, row.EwPair);
            int primary = firstSide ? row.NsPair : row.EwPair;
            int secondary = firstSide ? row.EwPair : row.NsPair;
            // Example: first side with NsPair 3 and EwPair 5 writes 3 when reversed, else
            // 5.
            int value = reversed ? primary : secondary;
            // A reversed row is rescored and its score written as invariant-culture text, or as
            // the R text when scoring fails; a row that is not reversed gets the KK text instead.
            string computed;
            if (reversed)
            {
                int? score = ComputeValue(row);
                computed = score.HasValue ? score.Value.ToString(CultureInfo.InvariantCulture) : StringTable.R();
            }
            else
            {
                computed = StringTable.KK();
            }
            // The backup runs inside the same transaction and before the update, so it captures
            // the old values and is rolled back along with the update.
            BackupRow(connection, transaction, id);
            using (OleDbCommand command = new OleDbCommand(StringTable.Kv(), connection, transaction))
            {
                // OleDb parameters bind by position, not by name, so these three must stay in the
                // order the Kv statement expects: value, computed, then id.
                command.Parameters.AddWithValue(StringTable.l(), value);
                command.Parameters.AddWithValue(StringTable.l(), computed);
                command.Parameters.AddWithValue(StringTable.l(), id);
                command.ExecuteNonQuery();
            }
            return StringTable.P() + row.ColumnThree.ToString() + StringTable.o() + row.ColumnFour.ToString() + StringTable.KW() + row.Board.ToString()
                + StringTable.Kw() + (reversed ? StringTable.Kx() : StringTable.KX()) + StringTable.KY() + row.Declarer.ToString()
                + StringTable.jw() + value.ToString() + StringTable.bM();
        }

        /// <summary>
        /// Copies the row into the Ky table using only columns found in both GV and Ky, matched
        /// case-insensitively, with the Sq column left out. If Ky's columns cannot be read,
        /// GetColumnNames returns an empty list, no backup is made, and the update still proceeds.
        /// </summary>
        private static void BackupRow(OleDbConnection connection, OleDbTransaction transaction, int id)
        {
            List<string> sourceColumns = GetColumnNames(connection, transaction, StringTable.GV());
            List<string> knownColumns = GetColumnNames(connection, transaction, StringTable.Ky());
            if (knownColumns.Count == 0)
            {
                return;
            }
            List<string> columns = sourceColumns
                .Where(column => knownColumns.Contains(column, StringComparer.OrdinalIgnoreCase)
                    && !column.Equals(StringTable.Sq(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Each name is wrapped in Bd and Be and joined with BE. The same list serves as both
            // the target and the source columns, so values line up by position.
            string columnList = string.Join(StringTable.BE(), columns.Select(column => StringTable.Bd() + column + StringTable.Be()));
            using (OleDbCommand command = new OleDbCommand(StringTable.KZ() + columnList + StringTable.Kz() + columnList + StringTable.kA(), connection, transaction))
            {
                command.Parameters.AddWithValue(StringTable.l(), id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// SchemaOnly returns only column metadata, and each schema row's kB field supplies a name.
        /// Any failure, such as a missing table, yields an empty or partial list instead of an
        /// exception.
        /// </summary>
        private static List<string> GetColumnNames(OleDbConnection connection, OleDbTransaction transaction, string table)
        {
            List<string> columns = new List<string>();
            try
            {
                using (OleDbCommand command = new OleDbCommand(StringTable.ka() + table + StringTable.Be(), connection, transaction))
                using (OleDbDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                {
                    foreach (DataRow schemaRow in reader.GetSchemaTable().Rows)
                    {
                        columns.Add(Convert.ToString(schemaRow[StringTable.kB()]));
                    }
                }
            }
            catch
            {
            }
            return columns;
        }

        /// <summary>
        /// Parses the value's string form, so the integer 12 and the string "12" both give 12,
        /// while DBNull, "12.5" or a number outside the int range all give 0.
        /// </summary>
        private static int ToInt(object value)
        {
            int result;
            if (!int.TryParse(Convert.ToString(value), out result))
            {
                return 0;
            }
            return result;
        }
    }
}
