using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using VelnoLin;
using StringTables;

namespace App
{
    /// <summary>
    /// The program's settings, kept by the main window and written to the settings file, and the
    /// score server the phones at the tables talk to (ScoreHttpServer.Server.cs).
    /// </summary>
    public partial class ScoreHttpServer
    {
        public string DataFolder { get; set; }

        /// <summary>
        /// The players database (a database with the PlayerNames table) that the players CSV
        /// import updates and the name lookups read.
        /// </summary>
        public string ScoreDatabaseFile { get; set; }

        public string ArchiveFolder { get; set; }

        public string TemplateFolder { get; set; }

        // On until the settings file says otherwise, so the first start runs the server.
        public bool IsServerEnabled { get; set; } = true;

        public bool IsAutoUpdateEnabled { get; set; } = true;

        public bool IsLoggingEnabled { get; set; } = true;

        /// <summary>
        /// The folder board JSON files are copied to; the score server serves its files.
        /// </summary>
        public string GetWebFolder()
        {
            return Path.Combine(AppPaths.DataRoot, StringTable.WebFolderName());
        }

        private static OleDbConnection Open(string databasePath)
        {
            OleDbConnection connection = new OleDbConnection(StringTable.aZ() + OleDbProvider.ProviderName + StringTable.az() + databasePath + StringTable.BA());
            connection.Open();
            return connection;
        }

        private static OleDbCommand Command(OleDbConnection connection, string sql, params object[] values)
        {
            OleDbCommand command = new OleDbCommand(sql, connection);
            foreach (object value in values)
                command.Parameters.AddWithValue(StringTable.l(), value);
            return command;
        }

        private static void Execute(OleDbConnection connection, string sql, params object[] values)
        {
            using (OleDbCommand command = Command(connection, sql, values))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Player code to name from the players database; empty when none is set. Errors reach
        /// the caller.
        /// </summary>
        public Dictionary<string, string> LoadNameMap()
        {
            Dictionary<string, string> names = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(ScoreDatabaseFile) || !File.Exists(ScoreDatabaseFile)) return names;
            using (OleDbConnection connection = Open(ScoreDatabaseFile))
            using (OleDbCommand command = Command(connection, StringTable.PlayerNamesQuery()))
            using (OleDbDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    names[Convert.ToString(reader[0]).Trim()] = Convert.ToString(reader[1]).Trim();
            return names;
        }

        /// <summary>
        /// Reads the ';'-separated players file (header line; code; first names; last name; ...)
        /// into the players database: a new code is added, a changed name updated. Rows are
        /// written one by one, so after a failure the counts tell what was already written.
        /// </summary>
        public bool ImportPlayersFromCsv(string csvPath, string databaseFile, out string error, out int added, out int updated)
        {
            error = null;
            added = 0;
            updated = 0;
            try
            {
                using (OleDbConnection connection = Open(databaseFile))
                {
                    foreach (string line in File.ReadLines(csvPath, Encoding.GetEncoding(StringTable.ImportEncodingName())).Skip(1))
                    {
                        string[] fields = line.Split(';');
                        if (fields.Length < 3 || fields[0].Trim().Length == 0) continue;
                        string code = fields[0].Trim();
                        string name = NameFormatter.JoinNames(fields[1], fields[2]);
                        object current;
                        using (OleDbCommand find = Command(connection, StringTable.PlayerNameByCode(), code))
                            current = find.ExecuteScalar();
                        if (current == null)
                        {
                            Execute(connection, StringTable.PlayerInsert(), int.TryParse(code, out int id) ? (object)id : DBNull.Value, name, code);
                            added++;
                        }
                        else if (Convert.ToString(current) != name)
                        {
                            Execute(connection, StringTable.PlayerUpdate(), name, code);
                            updated++;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(StringTable.PlayerImportFailed(), ex);
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The machine's IPv4 addresses other than loopback, as (interface name, address).
        /// </summary>
        public static List<(string, string)> GetLocalAddresses()
        {
            List<(string, string)> addresses = new List<(string, string)>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Down || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        addresses.Add((nic.Name, ip.Address.ToString()));
            }
            return addresses;
        }

        /// <summary>
        /// The duplicate score of a contract, from North-South's side, as the main window works it
        /// out (CalculateScore): vulnerability from the board number, side N/S/E/W.
        /// </summary>
        public static int CalculateBridgeScore(int board, string contract, string result, string side)
        {
            return frmMain.GetInstance().CalculateScore(contract, result, side, board);
        }

        /// <summary>
        /// Writes the computed score of every entered result that has none. A result that cannot
        /// be scored is left as it is; a file that cannot be read is logged.
        /// </summary>
        public static void RecalculateScores(string databasePath)
        {
            if (string.IsNullOrEmpty(databasePath) || !File.Exists(databasePath)) return;
            try
            {
                using (OleDbConnection connection = Open(databasePath))
                {
                    List<object[]> rows = new List<object[]>();
                    using (OleDbCommand command = Command(connection, StringTable.UnscoredResultsQuery()))
                    using (OleDbDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                            rows.Add(new object[] { reader[0], reader[1], reader[2], reader[3], reader[4] });
                    foreach (object[] row in rows)
                    {
                        try
                        {
                            int score = CalculateBridgeScore(Convert.ToInt32(row[1]), Convert.ToString(row[2]), Convert.ToString(row[3]), Convert.ToString(row[4]));
                            Execute(connection, StringTable.ScoreUpdate(), score.ToString(), row[0]);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(StringTable.RecalculateFailed() + databasePath, ex);
            }
        }
    }
}
