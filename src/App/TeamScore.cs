using System.Collections.Generic;

namespace App
{
    /// <summary>
    /// One team's scores; Percentage is 50 when Possible is zero, e.g. 36 of 60 gives 60.
    /// </summary>
    public class TeamScore
    {
        public int Number;
        public double Earned;
        public double Possible;
        public int BoardsPlayed;
        public bool Bye;

        /// <summary>
        /// &amp;&amp; binds tighter than ||: a bye is always empty, otherwise no boards played with no
        /// contact counts as empty.
        /// </summary>
        public bool IsEmpty() => Bye || BoardsPlayed == 0 && string.IsNullOrWhiteSpace(Contact);

        public double Percentage() => Possible > 0d ? Earned / Possible * 100d : 50d;

        public string DisplayName() => !string.IsNullOrEmpty(Label)
            ? string.Format("{0}{1}", Label, Number)
            : Number.ToString();

        public string Label = "";
        public string Contact = "";
        public List<string> Members = new List<string>();
    }
}
