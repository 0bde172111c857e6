using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using log4net;

namespace CyreNia.Generate
{
	/// <summary>
	/// What Generate spent, line by line, in GenerateCosts.csv and in the log: one row per answer,
	/// so a run's costs can be totalled.
	/// </summary>
	public static class CostLog
	{
		public const string FileName = "GenerateCosts.csv";
		public const string OldFileName = "GenerateCosts (old).csv";
		static readonly ILog Log = LogManager.GetLogger(typeof(CostLog));

		/// <summary>The columns of the sheet, in the order a row is written.</summary>
		internal static readonly string[] Columns = {
			"Time", "Description", "Model", "Outcome", "Turns",
			"Input tokens", "Cache write tokens", "Cache read tokens", "Output tokens",
			"Input cost (USD)", "Output cost (USD)", "Total cost (USD)", "Seconds",
			"Show", "Conversation", "Request no."
		};

		public static string DefaultPath
			=> Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"Weldeto", "CyreNia", FileName);

		public static void Append(string path, CostEntry entry)
		{
			string row = Row(entry);
			Log.Info("Generate cost: " + row);
			// The row always goes to the log; a null or empty path means the log is the only
			// record and no sheet is written.
			if (string.IsNullOrEmpty(path))
				return;
			// A failure to write the sheet is only warned of, so a lost row never stops the answer
			// it belongs to.
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				// This must run before the header check below: a sheet moved aside no longer
				// exists, so the new one is begun with the current header.
				SetAsideOlderLog(path);
				StringBuilder text = new StringBuilder();
				// The header is written only into a missing or empty file, so appending never puts
				// a second header in the middle of a sheet.
				if (!File.Exists(path) || new FileInfo(path).Length == 0)
					text.Append(Line(Columns)).Append("\r\n");
				text.Append(row).Append("\r\n");
				// StreamWriter writes the byte order mark only at position zero, so an existing
				// sheet doesn't get a second one in the middle.
				File.AppendAllText(path, text.ToString(), new UTF8Encoding(true));
			}
			catch (Exception e)
			{
				Log.Warn("Generate: couldn't add to the cost log " + path + ": " + e.Message);
			}
		}

		/// <summary>
		/// Given a sheet whose header differs from these columns, it is kept under the next free old
		/// name and a new one is begun, so that no row is written under names that don't match it.
		/// </summary>
		private static void SetAsideOlderLog(string path)
		{
			if (!File.Exists(path) || new FileInfo(path).Length == 0)
				return;
			string header;
			// Detecting the byte order mark keeps it out of the header text, which would otherwise
			// never equal Line(Columns).
			using (StreamReader stream = new StreamReader(path, Encoding.UTF8, true))
				header = stream.ReadLine();
			if (header == Line(Columns))
				return;
			string directory = Path.GetDirectoryName(path);
			string sideways = Path.Combine(directory, OldFileName);
			// The first sheet set aside takes OldFileName, later ones "(old 2)", "(old 3)" and so
			// on, so no kept sheet is overwritten.
			for (int n = 2; File.Exists(sideways); n++)
				sideways = Path.Combine(directory, "GenerateCosts (old " + n + ").csv");
			File.Move(path, sideways);
			Log.Info("Generate: the cost log had an older header; it is now " + sideways);
		}

		internal static string Row(CostEntry entry)
		{
			// A missing usage writes zero for all four token counts.
			ModelUsage usage = entry.Usage ?? new ModelUsage();
			return Line(new[] {
				entry.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
				entry.Description ?? "",
				entry.Model ?? "",
				entry.Outcome ?? "",
				entry.Turns.ToString(CultureInfo.InvariantCulture),
				usage.InputTokens.ToString(CultureInfo.InvariantCulture),
				usage.CacheWriteTokens.ToString(CultureInfo.InvariantCulture),
				usage.CacheReadTokens.ToString(CultureInfo.InvariantCulture),
				usage.OutputTokens.ToString(CultureInfo.InvariantCulture),
				Dollars(entry.InputCostUsd),
				Dollars(entry.OutputCostUsd),
				Dollars(entry.InputCostUsd + entry.OutputCostUsd),
				entry.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture),
				entry.Show ?? "",
				entry.Conversation ?? "",
				entry.RequestNumber > 0 ? entry.RequestNumber.ToString(CultureInfo.InvariantCulture) : ""
			});
		}

		/// <summary>
		/// An unpriced model has NaN rates, so its costs come out as empty cells rather than "NaN".
		/// The total is NaN where either part is, so it is empty too.
		/// </summary>
		private static string Dollars(double usd)
			=> double.IsNaN(usd) || double.IsInfinity(usd) ? "" : usd.ToString("0.000000", CultureInfo.InvariantCulture);

		/// <summary>
		/// Fields are quoted as in CSV: a,b becomes "a,b", and say "hi" becomes "say ""hi""". Plain
		/// fields stay unquoted.
		/// </summary>
		private static string Line(IEnumerable<string> fields) => string.Join(",", fields.Select(f =>
			f.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f));
	}

	/// <summary>What a render cost, and the figures behind the cost.</summary>
	public sealed class CostEntry
	{
		public DateTime Time { get; set; }
		public string Description { get; set; }
		public string Model { get; set; }
		public string Outcome { get; set; }
		public int Turns { get; set; }
		public ModelUsage Usage { get; set; }
		public double InputCostUsd { get; set; }
		public double OutputCostUsd { get; set; }
		public TimeSpan Elapsed { get; set; }
		public string Show { get; set; }
		public string Conversation { get; set; }
		public int RequestNumber { get; set; }
	}
}
