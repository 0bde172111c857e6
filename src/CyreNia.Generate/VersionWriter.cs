using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using CyreNia.Import;
using CyreNia.Localization;
using CyreNia.Model;

namespace CyreNia.Generate
{
	/// <summary>
	/// Puts a version onto a show's axes: each axis that has in the version a column of its own gets
	///  that column as the take. An axis with no column in the version gets its own take back as it
	///  was when this writer came to the show, and an axis whose column carries the take that is
	///  already there is left alone. With no show, a new show is made from the version's columns.
	/// </summary>
	public sealed class VersionWriter : IVersionTarget
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(VersionWriter));

		/// <summary>
		/// One take taken whole - its rows, its sampling rate, and its two derived columns - so putting
		///  it back puts the axis back as it was.
		/// </summary>
		private sealed class TakeCopy
		{
			private readonly List<double> values;
			private readonly double interval;
			private readonly List<double> speed;
			private readonly double speedInterval;
			private readonly List<double> torque;
			private readonly double torqueInterval;
			private readonly bool showSpline;

			public TakeCopy(Profile profile)
			{
				var take = profile.RecordedSample;
				// ToList makes new lists, so later edits to the profile's take leave this copy as
				// it was.
				values = take.YValues.ToList();
				interval = take.Interval;
				speed = take.Speed.YValues.ToList();
				speedInterval = take.Speed.Interval;
				torque = take.Torque.YValues.ToList();
				torqueInterval = take.Torque.Interval;
				showSpline = profile.ShowSpline;
			}

			/// <summary>Whether the copied take holds any values at all.</summary>
			public bool HasTake { get { return values.Count > 0; } }

			/// <summary>The copied take in the file's sampling interval - the version's own.</summary>
			public double[] AtInterval(int intervalMs)
			{
				return ColumnMatch.AtInterval(values, PointTiming.IntervalMs(interval), intervalMs);
			}

			/// <summary>Whether the profile still holds exactly what this copies - rate, values and torque.</summary>
			public bool Matches(Profile profile)
			{
				var take = profile.RecordedSample;
				// Speed and the spline flag are not compared, and the interval must be exactly
				// equal.
				return take.Interval.Equals(interval) && take.YValues.SequenceEqual(values)
					&& take.Torque.YValues.SequenceEqual(torque);
			}

			/// <summary>
			/// Sets the profile back to what it was - the take's rate and values, with its derived
			///  columns at their own rates, in one update, and the spline's display flag.
			/// </summary>
			public void PutBack(Profile profile)
			{
				var take = profile.RecordedSample;
				// All three columns change inside one update. The copy hands out new lists, so it
				// stays whole for another put-back.
				take.BeginUpdate();
				take.Interval = interval;
				take.YValues = values.ToList();
				take.Speed.Interval = speedInterval;
				take.Speed.YValues = speed.ToList();
				take.Torque.Interval = torqueInterval;
				take.Torque.YValues = torque.ToList();
				take.EndUpdate();
				profile.ShowSpline = showSpline;
			}
		}

		/// <summary>The project the shows are in; a show made here is added to it.</summary>
		private readonly Project project;
		/// <summary>
		/// Runs a write that changes what the chart shows, on the thread the charts live on.
		/// </summary>
		private readonly Action<Action> inChartUpdate;

		/// <summary>
		/// Each profile's take - a copy of it whole - as it was when this writer came to the axis: the
		///  rows, their own sampling rate, and the derived columns.
		/// </summary>
		private readonly Dictionary<Guid, TakeCopy> asItWas = new Dictionary<Guid, TakeCopy>();

		public VersionWriter(Project project, Show show, Action<Action> inChartUpdate = null)
		{
			if (project == null)
				throw new ArgumentNullException("project");
			this.project = project;
			// Without a route, the write runs where it is - a test holds no chart.
			this.inChartUpdate = inChartUpdate ?? (write => write());
			if (show == null)
				return;
			// Record every profile's take at its own rate, derived columns with it.
			foreach (var profile in show.Profiles)
				asItWas[profile.AxisId] = new TakeCopy(profile);
		}

		/// <summary>
		/// Puts the version's axes onto the show at the given sampling rate. Returns the show the page
		///  should now be on: the same one, a new one when there was none, or null when nothing was
		///  put. Version nought puts every listed axis's own take back. Otherwise any axis the version
		///  leaves out gets its own take back, as recorded when this writer came to the show. The ids
		///  of the axes changed are added to written.
		/// </summary>
		public Show Put(ShowVersion version, Show show, IList<KeyValuePair<Guid, string>> axes, int intervalMs,
			IList<string> problems, ICollection<Guid> written = null)
		{
			if (version == null)
				throw new ArgumentNullException("version");
			// With no list given, problems are collected and dropped.
			problems = problems ?? new List<string>();
			written = written ?? new List<Guid>();
			// Version nought is the show as it was: every listed axis that changed gets its own take back.
			if (version.Number == 0)
			{
				if (show == null)
					return null;
				// Only listed axes that have a copy and differ from it are put back. The rest are
				// left untouched and not reported as written.
				var back = show.Profiles.Where(p => axes.Any(a => a.Key == p.AxisId)
					&& CopyOf(p) != null && !CopyOf(p).Matches(p)).ToList();
				inChartUpdate(() =>
				{
					foreach (var profile in back)
						CopyOf(profile).PutBack(profile);
				});
				// Ids are added after the chart update has been handed off, and only those that
				// were put back.
				foreach (var profile in back)
					written.Add(profile.AxisId);
				Log.Info("AI: put the takes back as they were in " + show.Name);
				return show;
			}
			var columns = version.Full(intervalMs);
			foreach (var unreadable in version.Unreadable(intervalMs))
				problems.Add(unreadable);
			var tracks = new Dictionary<Guid, ImportedTrack>();
			var putBack = new List<Profile>();
			var unchanged = new List<string>();
			foreach (var pair in axes)
			{
				// The profile on the axis, if the show has one:
				var profile = show != null
					? show.Profiles.FirstOrDefault(p => p.AxisId == pair.Key) : null;
				var before = profile != null ? CopyOf(profile) : null;
				// The column that lands on this axis:
				var picked = columns.Where(c => ColumnMatch.SameName(c.Key, pair.Value)).Select(c => c.Value).FirstOrDefault();
				if (picked == null)
				{
					// An axis the version carries no column for is put back to its take, unless it
					//  already holds it:
					if (before != null && !before.Matches(profile))
						putBack.Add(profile);
					continue;
				}
				// A column equal to the take the axis holds now leaves the axis alone:
				var take = profile != null ? profile.RecordedSample : null;
				// The current take is tested before the recorded copy. An axis already holding the
				// column is left alone, even when that column also equals its original.
				if (take != null && take.Count > 0
					&& ColumnMatch.Same(picked, ColumnMatch.AtInterval(take.YValues, PointTiming.IntervalMs(take.Interval), intervalMs)))
				{
					unchanged.Add(pair.Value);
					continue;
				}
				// A column equal to what the axis was when this writer came to it puts that take back:
				if (before != null && before.HasTake && ColumnMatch.Same(picked, before.AtInterval(intervalMs)))
				{
					// Putting back the whole copy restores the original rate and derived columns,
					// rather than writing the resampled column.
					putBack.Add(profile);
					continue;
				}
				tracks[pair.Key] = new ImportedTrack(intervalMs, picked,
					new Placement(0, (picked.Length - 1) * (double)intervalMs));
			}
			// The names of the project's other shows, which a new name must not repeat:
			var taken = project.Shows.Where(s => !ReferenceEquals(s, show)).Select(s => s.Name);
			if (show == null)
			{
				// Nothing picked onto an axis - there is no show to offer:
				if (tracks.Count == 0)
					return null;
				var name = ImportWriter.Unique(NameOf(version), taken);
				Show made = new Show(project, name);
				// The new show's profiles are recorded as they are before the tracks are written:
				foreach (var profile in made.Profiles)
					asItWas[profile.AxisId] = new TakeCopy(profile);
				ImportWriter.WriteAll(made, tracks);
				// The new show is written before it joins the project, outside the chart update.
				project.Shows.Add(made);
				foreach (var id in tracks.Keys)
					written.Add(id);
				Log.Info(string.Format(
					"AI: version {0} made the show {1}", version.Number, name));
				return made;
			}
			// No columns in the version - nothing is changed:
			if (columns.Count == 0)
				return null;
			// A show still under a name the app made for it, holding no recorded moves, takes the
			//  version's name:
			if (tracks.Count > 0 && IsDefaultName(show.Name)
				&& show.Profiles.All(p => p.RecordedSample.Count == 0))
			{
				show.Name = ImportWriter.Unique(NameOf(version), taken);
			}
			// The writing changes what the chart shows - on the thread the charts live on:
			inChartUpdate(() =>
			{
				ImportWriter.WriteAll(show, tracks);
				// The axes left out stand as they were when this writer came to the show:
				foreach (var profile in putBack)
					asItWas[profile.AxisId].PutBack(profile);
			});
			foreach (var id in tracks.Keys.Concat(putBack.Select(p => p.AxisId)))
				written.Add(id);
			Log.Info(string.Format(
				"AI: version {0} into {1}: {2} written; {3} as it was; {4} unchanged", version.Number, show.Name,
				Names(axes, tracks.Keys), Names(axes, putBack.Select(p => p.AxisId)),
				unchanged.Count > 0 ? string.Join(", ", unchanged) : "none"));
			return show;
		}

		/// <summary>
		/// A version's columns read back as takes' values: a first column of times from zero, every
		///  other column resampled to the given rate. A column named twice is read once; what cannot
		///  be read is noted among the problems and left out.
		/// </summary>
		internal static IList<KeyValuePair<string, double[]>> Columns(string csv, int intervalMs, IList<string> problems)
		{
			var columns = new List<KeyValuePair<string, double[]>>();
			if (string.IsNullOrEmpty(csv))
				return columns;
			MotionTable motions;
			try
			{
				motions = MotionFileParser.ParseText(csv, "version",
					MotionFileParser.DetectText(csv, ','),
					System.Threading.CancellationToken.None);
			}
			catch (Exception e)
			{
				problems.Add(string.Format(
					CultureInfo.CurrentCulture, UIStrings.GenerateVersionUnreadable, e.Message));
				return columns;
			}
			var timing = new FileTiming
			{
				TimeColumn = 0,
				Units = ImportTiming.UnitsFromHeader(ImportTiming.HeaderCells(motions, 0), TimeUnits.Seconds),
			};
			var times = ImportTiming.Times(motions, timing);
			if (!times.IsValid)
			{
				problems.Add(string.Format(
					CultureInfo.CurrentCulture, UIStrings.GenerateVersionUnreadable, times.Problem));
				return columns;
			}
			var placement = new Placement(0, times.DurationMs);
			// Times are shifted so the first row is at zero, whatever time the file starts at.
			var seconds = times.TimesMs.Select(t => t - times.FirstMs).ToArray();
			for (var col = 1; col < motions.ColumnCount; col += 1)
			{
				// A column without a header gets an empty name.
				var name = (motions.HeaderName(col) ?? "").Trim();
				// A column the file names twice is read only the first time:
				if (columns.Any(k => ColumnMatch.SameName(k.Key, name)))
					continue;
				// A column with cells that aren't numbers is noted and left out:
				if (motions.ErrorCounts[col] > 0 || motions.Columns[col].Any(double.IsNaN))
				{
					problems.Add(string.Format(CultureInfo.CurrentCulture,
						UIStrings.GenerateAxisNotWritten, name, UIStrings.GenerateAxisNotNumbers));
					continue;
				}
				var values = ImportTiming.Resample(seconds, motions.Columns[col], placement, intervalMs, System.Threading.CancellationToken.None);
				// A column that resamples to nothing is left out:
				if (values != null && values.Length > 0)
					columns.Add(new KeyValuePair<string, double[]>(name, values));
			}
			return columns;
		}

		/// <summary>
		/// This profile's take as it was when this writer came to it, or null for a profile that
		///  wasn't there then.
		/// </summary>
		private TakeCopy CopyOf(Profile profile)
		{
			TakeCopy take;
			return asItWas.TryGetValue(profile.AxisId, out take) ? take : null;
		}

		/// <summary>The axes' names, in their order, of those the ids name - for the log.</summary>
		private static string Names(IList<KeyValuePair<Guid, string>> axes, IEnumerable<Guid> ids)
		{
			var names = axes.Where(a => ids.Contains(a.Key)).Select(a => a.Value).ToList();
			return names.Count > 0 ? string.Join(", ", names) : "none";
		}

		/// <summary>The version's show name as the file told it, or a plain name.</summary>
		private static string NameOf(ShowVersion version)
		{
			var name = version.Show.ShowName;
			return !string.IsNullOrWhiteSpace(name) ? name.Trim() : "Generated show";
		}

		/// <summary>Whether the show is still just a name the app made for it.</summary>
		internal static bool IsDefaultName(string name)
		{
			// The default name is escaped so it matches literally. It must be followed by a space
			// and digits alone, so an added suffix no longer counts as the app's name.
			return name != null && Regex.IsMatch(name,
				"^" + Regex.Escape(UIStrings.DefaultShowPropertyName) + " [0-9]+$");
		}
	}
}
