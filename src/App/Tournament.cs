using System.Collections.Generic;

namespace App
{
    /// <summary>
    /// One session file as ReportBuilder.BuildReport reads it: PairCount is the number of pairs,
    /// ResultCount the number of scored results (0 when nothing was played), NotPlayedCount the
    /// number of rows marked as not played, and Title the report text.
    /// </summary>
    public class Tournament
    {
        public int PairCount;
        public int ResultCount;
        public int NotPlayedCount;
        public string Title;
        public List<Match> Matches = new List<Match>();
    }

    /// <summary>
    /// One pair of the session: PairNumber is the pair number, Rank its rank, Seats the number of
    /// results it played, Section and Side the section and the side, Percent its percentage.
    /// </summary>
    public class Match
    {
        public int PairNumber;
        public int Rank;
        public int Seats;
        public string Section;
        public string Side;
        public double Percent;
        public List<MatchNote> Notes = new List<MatchNote>();
    }

    /// <summary>
    /// One player of a pair: Kind is the seat letter, Text the name and Source the player number.
    /// </summary>
    public class MatchNote
    {
        public string Kind;
        public string Text;
        public string Source;
    }

    /// <summary>
    /// Sort key of a report row: the board, the order within the board, and the row itself.
    /// </summary>
    public class SortKey<T1, T2, T3>
    {
        public T1 Board;
        public T2 Sira;
        public T3 Row;

        public SortKey(T1 board, T2 sira, T3 row)
        {
            Board = board;
            Sira = sira;
            Row = row;
        }
    }
}
