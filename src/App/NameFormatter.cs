/*
 * Formats personal names for display with a fixed en-GB culture, so the output does not depend on
 * the machine's culture. First names become title case word by word, and each hyphen-separated
 * piece is capitalised. The surname is upper-cased. NormalizeFullName treats the last
 * space-separated word as the surname and the rest as first names, and passes both to JoinNames.
 */
using System.Globalization;
using System.Linq;

namespace App
{
    public static class NameFormatter
    {
        private static readonly CultureInfo culture = new CultureInfo("en-GB");

        public static string ToTitleCase(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            string[] parts = s.Trim().Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts.Select(CapitalizeWord));
        }

        public static string ToUpperCase(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            return s.Trim().ToUpper(culture);
        }

        public static string JoinNames(string firstNames, string lastName)
        {
            // Trim drops the joining space when either side is empty, so a lone surname gives
            // "SMITH" with no leading space.
            return (ToTitleCase(firstNames) + " " + ToUpperCase(lastName)).Trim();
        }

        public static string NormalizeFullName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            string[] parts = s.Trim().Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            if (parts.Length == 1) return parts[0].ToUpper(culture);
            // For "anne-marie  smith jones" the parts are anne-marie, smith and jones, which gives
            // "Anne-Marie Smith JONES".
            return JoinNames(string.Join(" ", parts.Take(parts.Length - 1)), parts[parts.Length - 1]);
        }

        private static string CapitalizeWord(string word)
        {
            if (string.IsNullOrEmpty(word)) return word;
            // Each hyphen-separated piece goes back through this method, so "jean-LUC" becomes
            // "Jean-Luc". An empty piece, as from a trailing hyphen, is returned unchanged by the
            // check above.
            if (word.Contains("-"))
                return string.Join("-", word.Split('-').Select(CapitalizeWord));
            string lower = word.ToLower(culture);
            return char.ToUpper(lower[0], culture).ToString() + lower.Substring(1);
        }
    }
}
