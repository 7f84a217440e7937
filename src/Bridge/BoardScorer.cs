using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Bridge
{
	/// <summary>
	/// One board of a board file: its number, dealer, vulnerability and the four hands as the file
	/// gives them.
	/// </summary>
	public class ReportSection
	{
		public int Number;
		public string Dealer = "";
		public string Vulnerability = "";
		public string North = "";
		public string East = "";
		public string South = "";
		public string West = "";

		/// <summary>A board counts as dealt when all four hands are known.</summary>
		public bool HasDeal => North.Length > 0 && East.Length > 0 && South.Length > 0 && West.Length > 0;
	}

	/// <summary>
	/// Reads board files (PBN event files and plain CSV board lists) and writes the log, the
	/// report and the JSON that the score server hands out.
	/// </summary>
	public static class BoardScorer
	{
		private static readonly Regex TagLine = new Regex("^\\[(\\w+)\\s+\"(.*)\"\\]\\s*$");

		private static readonly string[] Seats = { "N", "E", "S", "W" };

		/// <summary>
		/// Reads a PBN file: every Board tag starts a board, and the Dealer, Vulnerable and Deal
		/// tags after it fill that board. The first non-empty Event tag is the event title.
		/// </summary>
		public static List<ReportSection> ParseBoardFile(string path, out string eventTitle)
		{
			eventTitle = null;
			List<ReportSection> sections = new List<ReportSection>();
			ReportSection current = null;
			foreach (string line in File.ReadLines(path))
			{
				Match tag = TagLine.Match(line.Trim());
				if (!tag.Success)
					continue;
				string value = tag.Groups[2].Value.Trim();
				switch (tag.Groups[1].Value)
				{
					case "Event":
						if (string.IsNullOrEmpty(eventTitle) && value.Length > 0 && value != "?" && value != "#")
							eventTitle = value;
						break;
					case "Board":
						int number;
						current = new ReportSection { Number = int.TryParse(value, out number) ? number : sections.Count + 1 };
						sections.Add(current);
						break;
					case "Dealer":
						if (current != null) current.Dealer = value;
						break;
					case "Vulnerable":
						if (current != null) current.Vulnerability = value;
						break;
					case "Deal":
						if (current != null) SetDeal(current, value);
						break;
				}
			}
			return sections;
		}

		/// <summary>
		/// A PBN deal names the seat of its first hand ("N:" ...), then gives the hands clockwise.
		/// </summary>
		private static void SetDeal(ReportSection section, string deal)
		{
			int colon = deal.IndexOf(':');
			int first = colon > 0 ? Array.IndexOf(Seats, deal.Substring(0, colon).Trim().ToUpperInvariant()) : 0;
			string[] hands = deal.Substring(colon + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (first < 0 || hands.Length != 4)
				return;
			string[] bySeat = new string[4];
			for (int i = 0; i < 4; i++)
				bySeat[(first + i) % 4] = hands[i];
			section.North = bySeat[0];
			section.East = bySeat[1];
			section.South = bySeat[2];
			section.West = bySeat[3];
		}

		/// <summary>
		/// Reads a CSV board list, one board a line: number, dealer, vulnerability, then the North,
		/// East, South and West hands. Lines that do not start with a board number (a header) are
		/// skipped.
		/// </summary>
		public static List<ReportSection> LoadBoards(string path)
		{
			List<ReportSection> sections = new List<ReportSection>();
			foreach (string line in File.ReadLines(path))
			{
				string[] fields = line.Split(line.Contains(';') ? ';' : ',').Select(f => f.Trim().Trim('"')).ToArray();
				int number;
				if (fields.Length < 7 || !int.TryParse(fields[0], out number))
					continue;
				sections.Add(new ReportSection { Number = number, Dealer = fields[1], Vulnerability = fields[2], North = fields[3], East = fields[4], South = fields[5], West = fields[6] });
			}
			return sections;
		}

		/// <summary>Writes one line per board, with a heading naming the file.</summary>
		public static void WriteBoardLog(List<ReportSection> sections, string logPath, string baseName)
		{
			StringBuilder log = new StringBuilder();
			log.AppendLine(baseName + ": " + sections.Count + " boards read " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
			foreach (ReportSection section in sections)
				log.AppendLine("Board " + section.Number + ": dealer " + section.Dealer + ", vulnerable " + section.Vulnerability + (section.HasDeal ? "" : ", no deal"));
			File.WriteAllText(logPath, log.ToString());
		}

		/// <summary>Writes every board with its four hands as a plain text report.</summary>
		public static void WriteBoardReport(List<ReportSection> sections, string reportPath)
		{
			StringBuilder report = new StringBuilder();
			foreach (ReportSection section in sections)
			{
				report.AppendLine("Board " + section.Number + "   Dealer " + section.Dealer + "   Vulnerable " + section.Vulnerability);
				report.AppendLine("  North: " + section.North);
				report.AppendLine("  East:  " + section.East);
				report.AppendLine("  South: " + section.South);
				report.AppendLine("  West:  " + section.West);
				report.AppendLine();
			}
			File.WriteAllText(reportPath, report.ToString());
		}

		/// <summary>
		/// Writes the title and the dealt boards as JSON and returns how many boards it wrote;
		/// boards without all four hands are left out.
		/// </summary>
		public static int ExportBoardsJson(List<ReportSection> sections, string jsonPath, string title)
		{
			var boards = sections.Where(s => s.HasDeal).Select(s => new
			{
				board = s.Number,
				dealer = s.Dealer,
				vulnerable = s.Vulnerability,
				north = s.North,
				east = s.East,
				south = s.South,
				west = s.West
			}).ToList();
			File.WriteAllText(jsonPath, JsonConvert.SerializeObject(new { title = title, boards = boards }, Formatting.Indented));
			return boards.Count;
		}
	}
}
