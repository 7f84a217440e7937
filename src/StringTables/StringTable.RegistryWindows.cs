namespace StringTables
{
    public static partial class StringTable
    {
        // SelectionForm: recent session files and the import of their results
        public static string lw() => "Import";
        public static string lX() => "Import session results";
        public static string lx() => "Looking for the session files of the last days in the session folders...";
        public static string lY() => "import";
        public static string ly() => "Import";
        public static string lZ() => "date";
        public static string lz() => "Date";
        public static string MA() => "file";
        public static string Ma() => "File";
        public static string MB() => "preview";
        public static string Mb() => "Names";
        public static string Mc() => "Pair";
        public static string MD() => "named";
        public static string Md() => "Named";
        public static string ME() => "terms";
        public static string Me() => "Regulars";
        public static string MF() => "Select all";
        public static string Mf() => "None";
        public static string MG() => "Regular names:";
        public static string Mg() => "Show names";
        public static string MH() => "Loading the session files failed";
        public static string Mh() => "The session files could not be loaded: ";
        /// <summary>
        /// Custom date-time pattern: MM is the month, mm the minutes, and HH the 24-hour clock. The
        /// fields are fixed width and run from largest to smallest, so the results sort as text in
        /// time order.
        /// </summary>
        public static string lA() => "yyyy-MM-dd HH:mm";
        /// <summary>
        /// The leading and trailing spaces separate this fragment from the numbers placed next to
        /// it. Trimming them runs the words into the digits.
        /// </summary>
        public static string MI() => " file(s) found; compared with the ";
        /// <summary>
        /// Keeps a space on both sides for the same reason as MI.
        /// </summary>
        public static string Mi() => " most regular names, ";
        /// <summary>
        /// The leading space keeps the sentence apart from the count before it.
        /// </summary>
        public static string MJ() => " look like this club's sessions and are ticked for import.";
        /// <summary>
        /// Opens a parenthesis that the text built after it has to close.
        /// </summary>
        public static string Mj() => "Import (";
        public static string MK() => "Imported";
        public static string Mk() => "Importing a session file failed: ";
        public static string ML() => ": import failed: ";
        public static string Ml() => " file(s) imported: ";
        public static string MM() => " names read, ";
        /// <summary>
        /// HZ is one Windows line break; HU below is two, which leaves a blank line.
        /// </summary>
        public static string HZ() => "\r\n";
        /// <summary>
        /// The leading space is needed because this follows a number.
        /// </summary>
        public static string Mm() => " name(s) could not be matched; link them in the participations window.";
        public static string HU() => "\r\n\r\n";
        public static string MN() => " file(s) could not be imported.";
        public static string Se() => "- ";
        public static string Mn() => "Import session results";
        /// <summary>
        /// Opens a parenthesis that Mo closes, and Mo then adds a blank line.
        /// </summary>
        public static string MO() => "Regular names (";
        public static string Mo() => "):\r\n\r\n";
        public static string MP() => "Regular names";
        public static string Mp() => "Loading file ";
        public static string MQ() => ": ";
        public static string Mq() => " ...";

        // SearchForm: participations and their links to players
        public static string MR() => "Participations";
        public static string Lq() => "Session";
        public static string LN() => "rawName";
        public static string Mr() => "Name entered";
        public static string LO() => "rawCode";
        public static string MS() => "Code entered";
        public static string Ms() => "Candidates";
        public static string MT() => "Search players (name or code)";
        public static string Mt() => "Search";
        public static string MU() => "Link to selected player";
        public static string Mu() => "New player";
        public static string MV() => "Link ties the selected participation to the chosen player and keeps its spelling as a name variant. Register creates a new player from the name and code as entered.";
        public static string Mv() => "No participations yet. Import session results first.";
        public static string MW() => "Conflict";
        public static string Mx() => "Code conflict";
        public static string Mw() => "Ambiguous";
        public static string MY() => "Choose a player";
        public static string MX() => "NotFound";
        public static string My() => "New player";
        /// <summary>
        /// Begins with a closing double quote, so the text placed before it has to open the quote
        /// for the marks to pair.
        /// </summary>
        public static string MZ() => "\": choose a candidate or search for a player.";
        public static string Mz() => "  -  ";
        public static string mA() => "Select a participation and a player first.";
        public static string ma() => "Link player";
        public static string mB() => "participations window";
        public static string mb() => " (code ";
        public static string mC() => " saved)";
        public static string mc() => "Linked";
        public static string mD() => "Linked: ";
        public static string mE() => "Registered";
        public static string li() => "Register new player";
        /// <summary>
        /// Begins with a closing double quote, like MZ.
        /// </summary>
        public static string md() => "\" will be registered as a new player. Continue?";
    }
}
