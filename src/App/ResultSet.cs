/*
 * Holds one result set: title, venue, notes, and team scores keyed by an int.
 */
using System.Collections.Generic;

namespace App
{
    public class ResultSet
    {
        public string Title = "";
        public string Venue = "";
        public Dictionary<int, TeamScore> Entries = new Dictionary<int, TeamScore>();
        public string Notes = "";
    }
}
