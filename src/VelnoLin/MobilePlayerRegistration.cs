namespace VelnoLin
{
    /// <summary>
    /// Player registration data for mobile app
    /// </summary>
    public class MobilePlayerRegistration
    {
        // Event identifiers
        public string Section { get; set; }
        public int Table { get; set; }
        public int Round { get; set; }
        
        // Player information
        public string NS1 { get; set; }
        /// <summary>
        /// Each member ID (NS1, NS2, EW1, EW2) is paired with the name property that follows it, so
        /// the two must be set together to describe the same seated player.
        /// </summary>
        public string NS1Name { get; set; }
        public string NS2 { get; set; }
        public string NS2Name { get; set; }
        public string EW1 { get; set; }
        public string EW1Name { get; set; }
        public string EW2 { get; set; }
        public string EW2Name { get; set; }
        
        // Board information
        public string BwsFile { get; set; }
        
        // Numeric pair numbers
        public int PairNS { get; set; }
        /// <summary>
        /// PairNS and PairEW are kept apart from Table, so a partnership's pair number is carried
        /// here rather than taken from the table number.
        /// </summary>
        public int PairEW { get; set; }
    }
}
