namespace StringTables
{
    public static partial class StringTable
    {
        // Main window (frmMain.Layout.cs): control names, button texts, board file processing.
        public static string EQ() => "frmMain";
        public static string @is() => "Session scoring";
        public static string IT() => "logBox";
        public static string It() => "openButton";
        public static string IU() => "Open database...";
        public static string Iu() => "runButton";
        public static string IV() => "New session database";
        public static string Iv() => "dataGrid";
        public static string IW() => "editScoreButton";
        public static string Iw() => "Edit score";
        public static string IX() => "scoresViewButton";
        public static string Ix() => "Scores view";
        public static string IY() => "reloadScoresButton";
        public static string Iy() => "Reload scores";
        public static string IZ() => "refreshScoresButton";
        public static string Iz() => "Refresh scores";
        public static string iA() => "fillMissingButton";
        public static string ia() => "Fill missing scores";
        public static string iB() => "filterBox";
        public static string ib() => "statusLabel";
        public static string iC() => "Table:";
        public static string ic() => "saveChangesButton";
        public static string iD() => "Save table changes";
        public static string id() => "deleteRowButton";
        public static string iE() => "Delete row";
        public static string ie() => "startRoundButton";
        public static string iF() => "Start round";
        public static string @if() => "aboutButton";
        public static string iG() => "Round timer";
        public static string ig() => "extraTimeButton";
        public static string iH() => "Extra time";
        public static string ih() => "editButton";
        public static string iI() => "Import players...";
        public static string ii() => "fileNameLabel";
        public static string iJ() => "No database open";
        public static string ij() => "mergedResultsButton";
        public static string iK() => "Merged results";
        public static string ik() => "boardFilesButton";
        public static string iL() => "Board files...";
        public static string il() => "browseButton2";
        public static string iM() => "Add result files...";
        public static string im() => "copyButton";
        public static string iN() => "Backup copy";
        public static string @in() => "serverButton";
        public static string iO() => "Server / licence";
        public static string io() => "exitButton";
        public static string IK() => "Exit";
        public static string iP() => "importButton";
        public static string ip() => "Player registry";
        public static string iQ() => "validateButton";
        public static string IF() => "Check database";
        public static string iq() => "settingsButton";
        public static string iR() => "Settings";
        public static string ir() => "reportButton";
        public static string iS() => "Check report";
        public static string iT() => "on request";
        /// <summary>
        /// Description and pattern come in pairs separated by "|". An odd number of parts makes the
        /// file dialog reject the filter.
        /// </summary>
        public static string IL() => "Board files (*.pbn;*.csv)|*.pbn;*.csv|All files (*.*)|*.*";
        public static string Il() => "Choose board files";
        public static string IM() => ".pbn";
        public static string Im() => ": no boards found";
        public static string IN() => ".log";
        public static string In() => "_report.txt";
        public static string IO() => ".json";
        public static string Io() => ": ";
        public static string IP() => " boards read";
        public static string Ip() => "  Log: ";
        public static string IQ() => "  Report: ";
        public static string Iq() => "  JSON: ";
        public static string IR() => "  Written to JSON: ";
        public static string Ir() => " boards";
        public static string IS() => ": error: ";
        public static string Is() => " files processed";
        public static string aa() => " / ";
        public static string ResultFilesTitle() => "Choose session files to merge";
        public static string ResultFilesAddedFormat() => "{0} result file(s) chosen, {1} in the merged results.";
        public static string RegistryUnavailable() => "The player registry could not be opened (see the log file).";
        public static string OverlayQrButton() => "Table QR codes";
        public static string OverlayRoundFormat() => "Round {0}";
        public static string OverlayNotStarted() => "Not started";
        /// <summary>
        /// Takes whole minutes and the seconds left over, with {1:00} padding the seconds to two
        /// digits. For example, 570 seconds gives "9:30 left".
        /// </summary>
        public static string OverlayPlayingFormat() => "{0}:{1:00} left";
        public static string OverlayOvertimeFormat() => "{0}:{1:00} overtime";
        public static string OverlayBreakFormat() => "Break {0}:{1:00}";
        public static string AutoBackupLabel() => "automatic";

        // Validation (frmMain.ValidationAndSettings.cs).
        public static string Si() => "Validation found ";
        public static string SJ() => " error(s).";
        public static string Sj() => "Validation errors (";
        public static string SK() => "): ";
        public static string dU() => " | ";
        public static string Sk() => "Validation failed";
        public static string ValidationFailedShort() => "Check failed: ";
        /// <summary>
        /// The status box must show exactly this text after a check that finds no errors, which the
        /// report viewer test asserts.
        /// </summary>
        public static string ValidationClean() => "Check: no errors";
        public static string ValidationCountsFormat() => "Check: {0} error(s), {1} warning(s)";
        public static string ValidationProceedText() => "Finish the session despite the errors";

        // Update bar (frmMain.ValidationAndSettings.cs CheckForUpdate).
        public static string Sg() => "Could not open the download link";
        /// <summary>
        /// Joined with Sl, the release notes and SM to make the update bar text, e.g. "Version 2.0
        /// - Faster is available. Click here to download it."
        /// </summary>
        public static string SL() => "Version ";
        public static string Sl() => " - ";
        public static string SM() => " is available. Click here to download it.";
        public static string Sm() => "Update available: ";
        public static string SN() => "Update check failed: ";

        // Settings dialog (frmMain.ValidationAndSettings.cs ShowSettingsDialog).
        public static string Sp() => "Settings";
        public static string GQ() => "Settings";
        public static string SI() => "Settings saved. They are used from now on and at the next start.";
        public static string SettingsHeading() => "Board time";
        public static string SettingsMinutesPerBoard() => "per board";
        public static string SettingsOffsetLabel() => "-";
        /// <summary>
        /// This text is shown until a spinner first changes; after that SH replaces it with the
        /// three lengths.
        /// </summary>
        public static string SettingsPreviewInitial() => "2 / 3 / 4 boards";
        /// <summary>
        /// These are the minutes and seconds of three session lengths, for 2, 3 and 4 boards. At 45
        /// minutes a board, less 60 seconds for each board after the second, this reads "90:00 /
        /// 134:00 / 178:00".
        /// </summary>
        public static string SH() => "{0}:{1:00} / {2}:{3:00} / {4}:{5:00}";
        public static string Sr() => "Licence, club code and template folder";
        public static string SettingsDataFolderLabel() => "Data folder";
        public static string SettingsBrowse() => "Browse...";
        public static string Su() => "Backup folder";
        public static string SettingsServerSwitch() => "Score server for the tables (port 5050)";
        /// <summary>
        /// The window tests find this check box by its text, as they do the SA and SB boxes and the
        /// Save button, so changing one of these texts means changing that lookup too.
        /// </summary>
        public static string SettingsUpdateSwitch() => "Check for updates at start";
        public static string SettingsLoggingSwitch() => "Write log files";
        public static string SettingsAutoStartSwitch() => "Start rounds automatically";
        public static string SettingsDiagnosticsSwitch() => "Diagnostics mode (no writes, say why)";
        public static string SA() => "Open the session database at start";
        public static string SB() => "Wide ranking pages on the dashboard";
        public static string SC() => "Include chosen files in merged results";
        public static string SD() => "Session database:";
        public static string SE() => "ScoreDatabaseFile";
        /// <summary>
        /// Follows the same description|pattern pairing as the board file filter.
        /// </summary>
        public static string Sh() => "Session databases (*.bws)|*.bws|All files (*.*)|*.*";
        public static string SettingsChooseDatabase() => "Database...";
        public static string SettingsSave() => "Save";
        public static string SettingsCancel() => "Cancel";
        public static string ClubLogoFile() => "logo.png";

        // Update check (UpdateChecker.cs): manifest keys, startup report address pieces, log texts.
        public static string ND() => "^[A-Z0-9]{2,16}$";
        public static string Nc() => ".0";
        public static string SV() => "update";
        public static string QJ() => "version";
        public static string Sw() => "url";
        public static string SX() => "notes";
        public static string Sx() => "mandatory";
        /// <summary>
        /// The argument order differs between these two texts: here {0} is the running version,
        /// while in the next text {0} is the new one.
        /// </summary>
        public static string Sv() => "No update: running {0}, latest {1}.";
        public static string SW() => "Update {0} available (running {1}).";
        public static string SY() => "Update check failed: ";
        /// <summary>
        /// The window tests recognise the startup report by a path starting with
        /// "/startup?version=", so this text and that check must change together.
        /// </summary>
        public static string SS() => "startup?version=";
        public static string Ss() => "&licence=";
        public static string ST() => "&club=";
        public static string St() => "Startup report sent (HTTP ";
        public static string oz() => ")";
        public static string SU() => "Startup report failed: ";

        // Shared with the registry archive copy (AccessRepository.cs): the column it leaves out.
        public static string Sq() => "ID";
    }
}
