using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using log4net;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.Import;
using CyreNia.Localization;
using GalaSoft.MvvmLight;

namespace CyreNia.ViewModel.Import
{
	/// <summary>One step of the import wizard, as its step list shows it.</summary>
	public sealed class StepItem : GalaSoft.MvvmLight.ObservableObject
	{
		public StepItem(ImportStep step, string name)
		{
			Step = step;
			// The step's enum value plus one, so a step whose value is 0 shows as 1.
			Number = (int)step + 1;
			Name = name;
		}

		/// <summary>Which step this stands for.</summary>
		public ImportStep Step { get; private set; }

		/// <summary>Its ordinal, from 1.</summary>
		public int Number { get; private set; }

		/// <summary>What it's called.</summary>
		public string Name { get; private set; }

		/// <summary>The step the wizard is on.</summary>
		public bool IsCurrent { get { return isCurrent; } internal set { Set(ref isCurrent, value); } }
		private bool isCurrent;

		/// <summary>A step already past.</summary>
		public bool IsDone { get { return isDone; } internal set { Set(ref isDone, value); } }
		private bool isDone;
	}

	/// <summary>One entry of a choice list, with the text the program shows for it.</summary>
	public sealed class Choice<T>
	{
		/// <param name="value">What the program works with.</param>
		/// <param name="name">What the window shows for it.</param>
		public Choice(T value, string name) { Value = value; Name = name; }
		public T Value { get; private set; }
		public string Name { get; private set; }
		/// <summary>
		/// Lists that show the entry without a template show its name.
		/// </summary>
		public override string ToString() { return Name; }
	}

	/// <summary>One entry to assign a column to: an axis, or nothing - skipping the file's column
	/// altogether.</summary>
	public sealed class AxisChoice
	{
		public AxisChoice(Axis axis, string name) { Axis = axis; Name = name; }

		/// <summary>The axis it stands for, null for skipping the column.</summary>
		public Axis Axis { get; private set; }

		/// <summary>What the lists show for it: an axis's name, or the skip word.</summary>
		public string Name { get; private set; }

		/// <summary>Is choosing this entry to leave the column out.</summary>
		public bool IsSkip { get { return Axis == null; } }
		public override string ToString() { return Name; }
	}
}

namespace CyreNia.ViewModel.Import
{
	/// <summary>One line drawn in the preview: its values sampled at a fixed interval, with its color and
	/// where it first goes too fast.</summary>
	public sealed class PreviewSeries
	{
		/// <param name="name">What the line is called.</param>
		/// <param name="color">Its color on the graph, and on the line's button.</param>
		/// <param name="values">The values to draw, one per interval.</param>
		/// <param name="intervalMs">One interval's length, in ms.</param>
		/// <param name="fileEndMs">Where the source itself ends, in ms.</param>
		/// <param name="tooFastAtMs">Where the line goes past its speed limit, in ms; null when it
		/// doesn't.</param>
		public PreviewSeries(string name, Color color, double[] values, int intervalMs,
			double fileEndMs, double? tooFastAtMs)
		{
			Name = name;
			Color = color;
			Brush = new SolidColorBrush(color);
			// A frozen brush can't change and can be used from any thread.
			Brush.Freeze();
			Values = values;
			IntervalMs = intervalMs;
			FileEndMs = fileEndMs;
			TooFastAtMs = tooFastAtMs;
		}

		/// <summary>What the line is called.</summary>
		public string Name { get; private set; }

		/// <summary>Its color on the graph, and on the line's button.</summary>
		public Color Color { get; private set; }

		/// <summary>Its color's brush, frozen.</summary>
		public SolidColorBrush Brush { get; private set; }

		/// <summary>The values to draw, sampled at IntervalMs.</summary>
		public double[] Values { get; private set; }

		/// <summary>One interval's length, in ms.</summary>
		public int IntervalMs { get; private set; }

		/// <summary>Where the source itself ends, in ms.</summary>
		public double FileEndMs { get; private set; }

		/// <summary>Where the line goes past its speed limit, in ms; null when it doesn't.</summary>
		public double? TooFastAtMs { get; private set; }

		/// <summary>The line's end: the interval its last value starts at.</summary>
		public double EndMs
		{
			// Casting to double before multiplying keeps a long track from overflowing int. For
			// example, 5 values at 100 ms end at 400 ms; null or empty gives 0.
			get { return Values == null || Values.Length == 0 ? 0 : (Values.Length - 1) * (double)IntervalMs; }
		}
	}
}

namespace CyreNia.ViewModel.Import
{
	/// <summary>One interval's length and the counts its duration makes at that length.</summary>
	public sealed class PointCountRow
	{
		/// <param name="intervalMs">This row's interval length, in ms.</param>
		/// <param name="counts">The counts at this interval, as text.</param>
		/// <param name="suggested">Is it one of the suggested intervals.</param>
		public PointCountRow(int intervalMs, string counts, bool suggested)
		{
			IntervalMs = intervalMs;
			Counts = counts;
			Suggested = suggested;
		}

		/// <summary>This row's interval length, in ms.</summary>
		public int IntervalMs { get; private set; }

		/// <summary>The counts at this interval, as text.</summary>
		public string Counts { get; private set; }

		/// <summary>Is it one of the suggested intervals.</summary>
		public bool Suggested { get; private set; }
	}
}

namespace CyreNia.ViewModel.Import
{
	/// <summary>The separators the import window offers.</summary>
	internal static class Delimiters
	{
		/// <summary>Comma, semicolon and tab.</summary>
		internal static readonly Choice<char>[] All = new[]
		{
			new Choice<char>(',', UIStrings.ImportDelimiterComma),
			new Choice<char>(';', UIStrings.ImportDelimiterSemicolon),
			new Choice<char>('\t', UIStrings.ImportDelimiterTab)
		};
	}
}

namespace CyreNia.ViewModel.Import
{
	/// <summary>
	/// What dropping files onto the window means: a single project file opens, readable files are imported.
	/// Decided from the file names alone.
	/// </summary>
	public static class FileDropRule
	{
		/// <summary>The files readable as columns; anything else is passed over.</summary>
		public static readonly IList<string> ImportExtensions = new[] { ".csv", ".tsv", ".txt" };

		/// <summary>
		/// The files out-parameter is always set: an empty array for None, the single path for
		/// OpenProject, and the readable paths in drop order for Import. Duplicates are kept.
		/// </summary>
		public static FileDropKind Classify(
			IList<string> paths, string projectExtension, out IList<string> files)
		{
			files = new string[0];
			if (paths == null || paths.Count == 0) return FileDropKind.None;
			// A project file opens only when it is the sole path dropped. Among several paths it
			// is never opened, and it is imported only if its extension is also in
			// ImportExtensions.
			if (paths.Count == 1 && HasExtension(paths[0], projectExtension))
			{
				files = new[] { paths[0] };
				return FileDropKind.OpenProject;
			}

			var readable = paths.Where(p => ImportExtensions.Any(x => HasExtension(p, x))).ToList();
			if (readable.Count == 0) return FileDropKind.None;
			files = readable;
			return FileDropKind.Import;
		}

		/// <summary>Is the path the given extension, ignoring case; false for a null or empty path or
		/// extension, and for an invalid path.</summary>
		private static bool HasExtension(string path, string extension)
		{
			// A null or empty projectExtension therefore never opens a project.
			if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(extension)) return false;
			string actual;
			try
			{
				// GetExtension returns the dot with the extension, so ".csv" and "DATA.CSV" match.
				// On a path with invalid characters it can throw ArgumentException, which here
				// just means no match.
				actual = System.IO.Path.GetExtension(path);
			}
			catch (ArgumentException)
			{
				return false;
			}
			return string.Equals(actual, extension, StringComparison.OrdinalIgnoreCase);
		}
	}
}

namespace CyreNia.ViewModel.Import
{
	/// <summary>One column of an imported file, and the axis it goes to.</summary>
	public class ImportColumnViewModel : ObservableObject
	{
		private readonly ImportViewModel owner;

		private AxisChoice axis;
		private MatchKind match;
		private CheckKind checkKind;
		private string checkText;
		private string rangeText;

		internal ImportColumnViewModel(ImportViewModel owner, ImportFileViewModel file, int column)
		{
			this.owner = owner;
			File = file;
			Column = column;
			Name = file.ColumnName(column);

			var values = file.Table.Columns[column];
			// Range is taken once here and never recomputed. RangeText stays null until
			// UpdateRangeText runs.
			Range = ImportChecks.Range(values);
		}

		/// <summary>The file the column came from.</summary>
		public ImportFileViewModel File { get; private set; }

		/// <summary>The column's position in the file, from 0.</summary>
		public int Column { get; private set; }

		/// <summary>The column's name.</summary>
		public string Name { get; private set; }

		/// <summary>Where the column comes from: its number, plus the file's name when the column's name
		/// differs from it.</summary>
		public string Source
		{
			get
			{
				// Column is from 0 but shown from 1.
				string where = string.Format(CultureInfo.CurrentCulture, UIStrings.ImportColumnN, Column + 1);
				return Name == File.Name
					? where
					: string.Format(CultureInfo.CurrentCulture, UIStrings.ImportColumnOf, File.Name, where);
			}
		}

		/// <summary>The column's identity against the other files' columns - which file, and which
		/// column of it.</summary>
		internal string Key { get { return File.GetHashCode() + "/" + Column; } }

		/// <summary>The lists' content.</summary>
		public IList<AxisChoice> AxisChoices { get { return owner.AxisChoices; } }

		/// <summary>What the column becomes; writing it tells the owner the mapping changed.</summary>
		public AxisChoice Axis
		{
			get { return axis; }
			set
			{
				// Null is ignored, and so is the same entry (by reference), so the owner is told
				// only about real changes.
				if (value == null || value == axis) return;
				axis = value;
				// A hand-made choice is Matched, or None for skip. Both make MatchTag empty.
				match = value.IsSkip ? MatchKind.None : MatchKind.Matched;
				RaisePropertyChanged(nameof(Axis));
				RaisePropertyChanged(nameof(MatchTag));
				RaisePropertyChanged(nameof(IsMapped));
				// The owner is called last, so it sees the new axis, match and raised properties.
				owner.ColumnMappingChanged(this);
			}
		}

		/// <summary>How the column was assigned.</summary>
		internal MatchKind Match { get { return match; } }

		/// <summary>Sets what the column is and how it was assigned.</summary>
		internal void SetMatch(AxisChoice choice, MatchKind kind)
		{
			// Unlike the Axis setter, this neither skips a null or unchanged choice nor calls
			// owner.ColumnMappingChanged. The owner can assign columns through it without being
			// called back. A null choice leaves IsMapped false.
			axis = choice;
			match = kind;
			RaisePropertyChanged(nameof(Axis));
			RaisePropertyChanged(nameof(MatchTag));
			RaisePropertyChanged(nameof(IsMapped));
		}

		/// <summary>Does the column go on an axis.</summary>
		public bool IsMapped { get { return axis != null && !axis.IsSkip; } }

		/// <summary>How the column's axis was chosen - by name, by position, or empty otherwise.</summary>
		public string MatchTag
		{
			get
			{
				switch (match)
				{
					case MatchKind.ByName: return UIStrings.ImportByName;
					case MatchKind.ByPosition: return UIStrings.ImportByPosition;
					// Matched and None both show no tag.
					default: return string.Empty;
				}
			}
		}

		/// <summary>The values' low and high end, as they stand in the file.</summary>
		internal Tuple<double, double> Range { get; private set; }

		/// <summary>The values' range as text, or "-" when there is none.</summary>
		public string RangeText
		{
			get { return rangeText; }
			private set { Set(ref rangeText, value); }
		}

		/// <summary>The mark the column is drawn with.</summary>
		public CheckKind CheckKind { get { return checkKind; } private set { Set(ref checkKind, value); } }

		/// <summary>What the mark tells about the column.</summary>
		public string CheckText { get { return checkText; } private set { Set(ref checkText, value); } }

		/// <summary>The column's values along the chosen interval.</summary>
		internal ImportedTrack Track { get; set; }

		/// <summary>Where the column's values would make its axis go past its speed limit; null when they
		/// never do.</summary>
		internal double? TooFastAtMs { get; set; }

		/// <summary>Sets the mark and what it says.</summary>
		internal void SetCheck(CheckKind kind, string text)
		{
			CheckKind = kind;
			CheckText = text;
		}

		internal void UpdateRangeText()
		{
			// "0.##" keeps at most two decimals: 3.14159 shows as "3.14" and 2.0 as "2".
			RangeText = Range == null
				? "-"
				: string.Format(CultureInfo.CurrentCulture, UIStrings.ImportRangeText,
					Range.Item1.ToString("0.##", CultureInfo.CurrentCulture),
					Range.Item2.ToString("0.##", CultureInfo.CurrentCulture));
		}
	}
}
