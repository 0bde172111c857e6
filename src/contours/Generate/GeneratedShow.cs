using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyreNia.Localization;

namespace CyreNia.Generate
{
	/// <summary>
	/// A drafted set of takes: the platforms' CSV, plus what is needed to place it in a chart or a project and to talk about it afterwards.
	/// </summary>
	public sealed class GeneratedShow
	{
		public const string DefaultName = "Generated show";

		public GeneratedShow(string csvText, string showName, ShowReply reply, IList<string> problems, ModelUsage usage, double costUsd, TimeSpan elapsed, int turns, string script = null, byte[] trace = null)
		{
			TraceImage = trace;
			CsvText = csvText;
			ShowName = showName;
			Reply = reply;
			Problems = problems;
			Usage = usage;
			CostUsd = costUsd;
			Elapsed = elapsed;
			Turns = turns;
			Script = script;
		}

		/// <summary>The platforms' CSV.</summary>
		public string CsvText { get; private set; }

		/// <summary>The model's name for the show.</summary>
		public string ShowName { get; private set; }

		/// <summary>The model's reply.</summary>
		public ShowReply Reply { get; private set; }

		/// <summary>What Contours' own checks found.</summary>
		public IList<string> Problems { get; private set; }

		/// <summary>The script the show was drafted from, if any.</summary>
		public string Script { get; private set; }

		/// <summary>An image of the traces as drafted, if there is one.</summary>
		public byte[] TraceImage { get; private set; }

		public ModelUsage Usage { get; private set; }

		public double CostUsd { get; private set; }

		public TimeSpan Elapsed { get; private set; }

		public int Turns { get; private set; }

		/// <summary>The show's note: the model's summary, its assumptions, and Contours' own checks.</summary>
		public GeneratedNote Note()
		{
			// A missing reply contributes no summary, assumptions or warnings. Contours' own
			// problems are always appended, marked as its checks, so Problems must not be null.
			List<string> warnings = Reply != null ? Reply.Warnings.ToList() : new List<string>();
			warnings.AddRange(Problems.Select(p => "Contours' checks: " + p));
			return new GeneratedNote(Reply != null ? Reply.Summary : "", Reply != null ? Reply.Assumptions : new List<string>(), warnings);
		}
	}

	/// <summary>
	/// What a drafting conversation came back with, already in words the operator can read: the model's summary, its assumptions, and any warnings.
	/// </summary>
	public sealed class GeneratedNote
	{
		public GeneratedNote(string summary, IList<string> assumptions, IList<string> warnings)
		{
			// Nulls become empty values here, so HasAssumptions and HasWarnings never meet a null
			// list.
			Summary = summary ?? "";
			Assumptions = assumptions ?? new List<string>();
			Warnings = warnings ?? new List<string>();
		}

		/// <summary>What the model says it drafted, in a sentence or two.</summary>
		public string Summary { get; private set; }

		/// <summary>What the show is drawn from, one entry per thing assumed.</summary>
		public IList<string> Assumptions { get; private set; }

		/// <summary>Things worth a look before trusting the result.</summary>
		public IList<string> Warnings { get; private set; }

		public bool HasAssumptions
		{
			get { return Assumptions.Count > 0; }
		}

		public bool HasWarnings
		{
			get { return Warnings.Count > 0; }
		}
	}

	/// <summary>
	/// A failure with a ready-to-show reason: what it concerns, and what to do about it.
	/// </summary>
	public sealed class GenerateException : Exception
	{
		public GenerateException(string message) : base(message) { }
	}

	/// <summary>
	/// Putting a failure from the Anthropic or network libraries into something an operator can read.
	/// </summary>
	public static class GenerateErrors
	{
		/// <summary>What to say about a failure, naming the model where the failure is about it.</summary>
		public static string Describe(Exception ex, string modelId)
		{
			// Only API failures with a model id get model-specific text. Everything else, and any
			// API failure not about the model, falls through to the general wording.
			if (!string.IsNullOrWhiteSpace(modelId) && ex is Anthropic.Exceptions.AnthropicApiException)
			{
				string name = AiModels.NameOf(modelId);
				// Retention is tested first because IsAboutTheModel is also true for a retention
				// refusal, and that case needs its own message.
				if (IsAboutRetention(ex))
				{
					return name + " needs 30-day data retention on your Anthropic organization, and this key's organization doesn't have it. Choose another model.";
				}
				if (IsAboutTheModel(ex))
				{
					return "This API key can't use " + name + ". Choose another model.";
				}
			}
			return Describe(ex);
		}

		/// <summary>True when Anthropic refuses a request as a bad request whose message mentions data retention.</summary>
		internal static bool IsAboutRetention(Exception ex)
		{
			return ex is Anthropic.Exceptions.AnthropicBadRequestException && MessageOf(ex).IndexOf("retention", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>True when the failure is about the model: a retention refusal, or a not-found or forbidden failure whose message names a model and not a container or a file.</summary>
		internal static bool IsAboutTheModel(Exception ex)
		{
			if (IsAboutRetention(ex))
			{
				return true;
			}
			if (!(ex is Anthropic.Exceptions.AnthropicNotFoundException || ex is Anthropic.Exceptions.AnthropicForbiddenException))
			{
				return false;
			}
			string lower = MessageOf(ex);
			// A not-found or forbidden failure counts as the model's only when its message
			// mentions a model and mentions neither a container nor a file.
			return lower.IndexOf("model", StringComparison.OrdinalIgnoreCase) >= 0 && lower.IndexOf("container", StringComparison.OrdinalIgnoreCase) < 0 && lower.IndexOf("file", StringComparison.OrdinalIgnoreCase) < 0;
		}

		public static string Describe(Exception ex)
		{
			if (ex is GenerateException)
			{
				return ex.Message;
			}
			// The specific Anthropic failures are tested before the general API branch below,
			// which would otherwise take any of them that derive from it.
			if (ex is Anthropic.Exceptions.AnthropicUnauthorizedException)
			{
				return "Anthropic refused the API key. Check it in Options, under AI.";
			}
			if (ex is Anthropic.Exceptions.AnthropicRateLimitException)
			{
				return "Too many requests just now. Wait a minute and try again.";
			}
			if (ex is Anthropic.Exceptions.Anthropic5xxException)
			{
				return "Anthropic's service had a problem. Try again in a moment.";
			}
			if (ex is Anthropic.Exceptions.AnthropicApiException)
			{
				return "Anthropic couldn't take the request: " + FirstLine(MessageOf(ex));
			}
			if (ex is Anthropic.Exceptions.AnthropicIOException || ex is System.Net.Http.HttpRequestException || ex is System.Threading.Tasks.TaskCanceledException)
			{
				return "Couldn't reach Anthropic. Check the internet connection and try again.";
			}
			return "The request failed: " + FirstLine(MessageOf(ex));
		}

		internal static string MessageOf(Exception ex)
		{
			// Reading Message can itself throw, so the type name is shown instead.
			try
			{
				return ex.Message ?? "";
			}
			catch (Exception)
			{
				return ex.GetType().Name;
			}
		}

		private static string FirstLine(string text)
		{
			string line = (text ?? "").Split('\n')[0].Trim();
			// Only the first line is kept, capped at 300 characters with "..." added.
			return line.Length <= 300 ? line : line.Substring(0, 300) + "...";
		}
	}

	/// <summary>
	/// Writing takes as the CSV the rest of Contours reads: a time column in seconds, then one column per take, its axis's name at the head.
	/// </summary>
	public static class TakesCsv
	{
		/// <summary>The takes as CSV text. Takes with different numbers of points are written at the largest count, holding their last value; padded names the takes that were.</summary>
		public static string Write(IList<KeyValuePair<string, IList<double>>> columns, int intervalMs, out IList<string> padded)
		{
			// An empty list, a take without points or a non-positive interval would give no rows
			// or a division by zero, so each is refused up front.
			if (columns == null || columns.Count == 0)
			{
				throw new ArgumentException("No takes to write.", "columns");
			}
			if (columns.Any(c => c.Value == null || c.Value.Count == 0))
			{
				throw new ArgumentException("A take to write has no points.", "columns");
			}
			if (intervalMs <= 0)
			{
				throw new ArgumentOutOfRangeException("intervalMs");
			}
			// Every column is written out to the longest take. In a shorter take, each row past
			// its end repeats its last value, so takes of 3 and 5 points give 5 rows, with rows 4
			// and 5 of the short one holding its third value.
			int rows = columns.Max(c => c.Value.Count);
			padded = columns.Where(c => c.Value.Count < rows).Select(c => c.Key).ToList();
			StringBuilder csv = new StringBuilder();
			csv.Append("Time (s)");
			foreach (KeyValuePair<string, IList<double>> column in columns)
			{
				csv.Append(',').Append(Cell(column.Key));
			}
			csv.Append('\n');
			for (int i = 0; i < rows; i++)
			{
				// Seconds rounded to milliseconds, trailing zeros dropped, culture-invariant.
				csv.Append(Math.Round(i * intervalMs / 1000.0, 3).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
				foreach (KeyValuePair<string, IList<double>> column in columns)
				{
					// Values go out at up to six decimals, culture-invariant, so a comma decimal
					// separator can never split a cell.
					csv.Append(',').Append(column.Value[Math.Min(i, column.Value.Count - 1)].ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
				}
				csv.Append('\n');
			}
			return csv.ToString();
		}

		/// <summary>Quoting a column name only when it needs it - a comma or quote in one would otherwise shift every column after it.</summary>
		private static string Cell(string text)
		{
			text = text ?? "";
			return text.IndexOfAny(new char[] { ',', '"', '\n', '\r' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
		}
	}

	/// <summary>
	/// One axis of an edit: the axis, its take, and the range it opens at.
	/// </summary>
	public sealed class EditAxis
	{
		public EditAxis(Model.Axis axis, string note, IList<double> take, int takeIntervalMs, IList<double> takeAtInterval, Tuple<double, double> defaultRange)
		{
			Axis = axis;
			Note = note;
			Take = take;
			TakeIntervalMs = takeIntervalMs;
			TakeAtInterval = takeAtInterval;
			DefaultRange = defaultRange;
		}

		public Model.Axis Axis { get; private set; }

		public Guid Id
		{
			get { return Axis.Id; }
		}

		public string Name
		{
			get { return Axis.Name; }
		}

		/// <summary>A note on this axis's take, such as its being at another interval than the chart's; null where there is nothing to say.</summary>
		public string Note { get; private set; }

		/// <summary>This axis's take from the one show in this chart, or null where there is none.</summary>
		public IList<double> Take { get; private set; }

		public bool HasTake
		{
			get { return Take != null && Take.Count > 0; }
		}

		/// <summary>The take's point interval in ms.</summary>
		public int TakeIntervalMs { get; private set; }

		/// <summary>The take resampled to the one interval the rows go out at. Null where there is no take.</summary>
		public IList<double> TakeAtInterval { get; private set; }

		/// <summary>What the window opens at, in units: the chart range widened over the take's values.</summary>
		public Tuple<double, double> DefaultRange { get; private set; }
	}

	/// <summary>
	/// One chart, resolved to the one interval its rows go out at and to its axes and their takes, read from the project it is open over.
	/// </summary>
	public sealed class EditScope
	{
		/// <summary>
		/// The constructor is private, so a scope is only built by For.
		/// </summary>
		EditScope()
		{
		}

		/// <summary>The show in this chart, or null where there is none.</summary>
		public Model.Show Show { get; private set; }

		/// <summary>Set when the chart is one profile's.</summary>
		public Model.Profile OnlyProfile { get; private set; }

		/// <summary>The one interval the axes here share - the most common of their takes', the first seen on a tie.</summary>
		public int IntervalMs { get; private set; }

		/// <summary>In axis order.</summary>
		public IList<EditAxis> Axes { get; private set; }

		/// <summary>The reason this chart cannot be edited at all, or null.</summary>
		public string Refusal { get; private set; }

		/// <summary>The project's axis groups.</summary>
		public IList<Model.AxisGroup> Groups { get; private set; }

		/// <summary>What the chart itself is drawn between.</summary>
		public Tuple<double, double> ChartRange { get; private set; }

		public static Tuple<double, double> OptionsChartRange()
		{
			Properties.Settings settings = Properties.Settings.Default;
			return Tuple.Create(settings.ChartMinPosition, settings.ChartMaxPosition);
		}

		public static EditScope For(Model.Project project, Model.Show show, Model.Profile onlyProfile, Tuple<double, double> chartRange)
		{
			if (project == null)
			{
				throw new ArgumentNullException("project");
			}
			if (chartRange == null)
			{
				throw new ArgumentNullException("chartRange");
			}
			if (onlyProfile != null && show == null)
			{
				// A profile's chart with no show given takes the profile's associated show.
				show = onlyProfile.AssociatedShow;
			}
			// A profile's chart holds only the axis it is drawn over.
			List<Model.Axis> axes = onlyProfile != null ? project.Axes.Where(a => a.Id == onlyProfile.AxisId).ToList() : project.Axes.ToList();
			List<Model.RecordedSample> takes = axes.Select(a => TakeOf(show, a.Id)).ToList();
			List<int> intervals = takes.Where(t => t != null).Select(t => PointTiming.IntervalMs(t.Interval)).ToList();
			// The shared interval is the one most takes use, with ties going to whichever appeared
			// first in axis order, and 100 ms when no axis has a take. For takes at 50, 100, 50
			// and 100 ms, both counts are 2 and 50 was seen first, so 50 wins.
			int intervalMs = intervals.Count == 0 ? 100 : intervals.GroupBy(ms => ms).OrderByDescending(g => g.Count()).ThenBy(g => intervals.IndexOf(g.Key)).First().Key;
			EditScope scope = new EditScope
			{
				Show = show,
				OnlyProfile = onlyProfile,
				IntervalMs = intervalMs,
				Axes = new List<EditAxis>(),
				Groups = project.AxisGroups.ToList(),
				ChartRange = chartRange
			};
			for (int i = 0; i < axes.Count; i++)
			{
				Model.Axis axis = axes[i];
				Model.RecordedSample take = takes[i];
				IList<double> takeValues = take != null ? take.YValues.ToList() : (IList<double>) null;
				int takeIntervalMs = take != null ? PointTiming.IntervalMs(take.Interval) : 0;
				// This is null exactly when the axis has no take.
				double[] atInterval = takeValues != null ? ColumnMatch.AtInterval(takeValues, takeIntervalMs, intervalMs) : null;
				string note = null;
				// A note is made only for an axis that has a take at another interval than the
				// chart's.
				if (take != null && takeIntervalMs != intervalMs)
				{
					note = string.Format(System.Globalization.CultureInfo.CurrentCulture, UIStrings.GenerateOtherInterval, axis.Name, takeIntervalMs, intervalMs);
				}
				Tuple<double, double> defaultRange = chartRange;
				if (takeValues != null)
				{
					// The window opens wide enough to show the whole take even where it runs past
					// the chart range.
					defaultRange = Tuple.Create(Math.Min(chartRange.Item1, takeValues.Min()), Math.Max(chartRange.Item2, takeValues.Max()));
				}
				scope.Axes.Add(new EditAxis(axis, note, takeValues, takeIntervalMs, atInterval, defaultRange));
			}
			// Names are compared trimmed and ignoring case, so "Tilt" and " tilt " clash. Only the
			// first clashing name found goes into the refusal. The scope is still returned with
			// all its axes.
			IGrouping<string, EditAxis> duplicate = scope.Axes.GroupBy(a => (a.Name ?? "").Trim(), StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
			if (duplicate != null)
			{
				scope.Refusal = string.Format(System.Globalization.CultureInfo.CurrentCulture, UIStrings.GenerateDuplicateAxisNames, duplicate.Key);
			}
			return scope;
		}

		/// <summary>The take of an axis in one show, from its profile there; null where there is none.</summary>
		private static Model.RecordedSample TakeOf(Model.Show show, Guid axisId)
		{
			if (show == null)
			{
				return null;
			}
			Model.Profile profile = show.Profiles.FirstOrDefault(p => p.AxisId == axisId);
			// A recorded sample with no points counts as no take. This keeps Min and Max further
			// on from ever seeing an empty list.
			return profile != null && profile.RecordedSample != null && profile.RecordedSample.Count > 0 ? profile.RecordedSample : null;
		}
	}

	/// <summary>
	/// One axis as a model is told about it: id, name, unit, description, travel, top speed and motor rows.
	/// </summary>
	public sealed class AskAxis
	{
		public AskAxis(Guid id, string name, string unit, Tuple<double, double> travel, double? topSpeed, int? motorRows = null, string description = null)
		{
			Description = (description ?? "").Trim();
			Id = id;
			Name = name ?? "";
			// A blank unit becomes "units", so the unit always has a name.
			Unit = string.IsNullOrWhiteSpace(unit) ? "units" : unit.Trim();
			Travel = travel;
			TopSpeed = topSpeed;
			MotorRows = motorRows;
		}

		public static AskAxis Of(Model.Axis axis, Tuple<double, double> chartRange)
		{
			if (axis == null)
			{
				throw new ArgumentNullException("axis");
			}
			if (chartRange == null)
			{
				throw new ArgumentNullException("chartRange");
			}
			Model.AxisProperties properties = axis.AxisProperties;
			string unit = properties != null ? properties.UnitName : null;
			// Travel is the chart range, the same for every axis.
			Tuple<double, double> travel = chartRange;
			// The top speed is null where the axis has no properties.
			double? topSpeed = properties != null ? Import.ImportChecks.SpeedLimit(properties.PositionMultiple) : (double?) null;
			return new AskAxis(axis.Id, axis.Name, unit, travel, topSpeed, GenerateAxis.MotorRowsOf(axis), axis.Description);
		}

		public string Description { get; private set; }

		public Guid Id { get; private set; }

		public string Name { get; private set; }

		/// <summary>The axis's unit name, or "units" where it has none.</summary>
		public string Unit { get; private set; }

		/// <summary>The range the axis may be asked for, in the unit above.</summary>
		public Tuple<double, double> Travel { get; private set; }

		/// <summary>The fastest the axis's gearing lets it go, in the unit above per second; null where there is none.</summary>
		public double? TopSpeed { get; private set; }

		public int? MotorRows { get; private set; }

		/// <summary>This axis as a draft entry for a take: its travel widened over the take, and its top speed raised to the take's own fastest move.</summary>
		public GenerateAxis For(IList<double> take, int intervalMs, ShowModelInfo model = null)
		{
			// The model's own travel for this axis where it gives one, the declared one otherwise.
			Tuple<double, double> supplied = model != null ? model.TravelOf(Id) : null;
			Tuple<double, double> travel = supplied ?? Travel;
			// The take must have at least one point, since Min and Max throw on an empty list. The
			// travel only ever widens here, never narrows.
			double low = Math.Min(travel.Item1, take.Min());
			double high = Math.Max(travel.Item2, take.Max());
			// A take that already moves faster than the top speed raises it to its own fastest step.
			double? topSpeed = TopSpeed;
			// Where the axis declares no top speed, none is made up from the take; it stays null.
			if (topSpeed.HasValue)
			{
				double maximum = 0;
				for (int i = 1; i < take.Count; i++)
				{
					maximum = Math.Max(maximum, Math.Abs(take[i] - take[i - 1]));
				}
				// This turns the largest step per row into units per second. A step of 2 at 50 ms
				// gives 2 * 1000 / 50 = 40. The 1e-9 margin keeps the raised limit from landing a
				// rounding error below the take's own fastest step.
				maximum = maximum * 1000.0 / intervalMs * (1 + 1e-9);
				if (maximum > topSpeed.Value)
				{
					topSpeed = maximum;
				}
			}
			return new GenerateAxis(Id, Name, Unit, low, high, topSpeed, MotorRows, supplied, Description, model != null ? model.MeaningOf(Id) : null);
		}
	}

	/// <summary>
	/// The points an edit may move, as indices into the take being edited: the ticked ones, or the whole take where none were ticked.
	/// </summary>
	public sealed class AskScope
	{
		public AskScope(IList<int> ticked, int count, int intervalMs)
		{
			// Both a positive count and a positive interval are needed. The count guarantees
			// Indices has a first entry, and the interval is divided into when times are written.
			if (count <= 0)
			{
				throw new ArgumentOutOfRangeException("count");
			}
			if (intervalMs <= 0)
			{
				throw new ArgumentOutOfRangeException("intervalMs");
			}
			IntervalMs = intervalMs;
			// Ticks outside 0..count-1 are dropped, repeats are removed, and the rest are sorted.
			// If none remain, the whole take is in scope.
			List<int> ordered = (ticked ?? new List<int>()).Where(i => i >= 0 && i < count).Distinct().OrderBy(i => i).ToList();
			WholeTake = ordered.Count == 0;
			Indices = WholeTake ? Enumerable.Range(0, count).ToList() : ordered;
			Runs = new List<Tuple<int, int>>();
			// Indices always has at least one entry here, because count is above zero and an empty
			// tick list falls back to the whole take.
			int start = Indices[0];
			// The loop runs one past the end so the last run gets closed. For indices 2, 3, 4, 7
			// and 9 the runs are (2,4), (7,7) and (9,9).
			for (int i = 1; i <= Indices.Count; i++)
			{
				if (i >= Indices.Count || Indices[i] != Indices[i - 1] + 1)
				{
					Runs.Add(Tuple.Create(start, Indices[i - 1]));
					if (i < Indices.Count)
					{
						start = Indices[i];
					}
				}
			}
		}

		/// <summary>What may be reached, in order - every row, where nothing was ticked.</summary>
		public IList<int> Indices { get; private set; }

		/// <summary>True where nothing was ticked - the whole take is what may be moved.</summary>
		public bool WholeTake { get; private set; }

		/// <summary>The ticks grouped into runs of consecutive rows, as (first, last).</summary>
		public IList<Tuple<int, int>> Runs { get; private set; }

		/// <summary>The one interval every point here goes out at.</summary>
		public int IntervalMs { get; private set; }

		/// <summary>The request for an edit: over the whole take the words as asked; otherwise the span named in seconds and every row outside it kept.</summary>
		public string Request(string axisName, string words)
		{
			words = (words ?? "").Trim();
			if (WholeTake)
			{
				return words;
			}
			// A single-row run is named as one time and a longer run as "from to". At 100 ms, runs
			// (2,4) and (7,7) read "0.2 s to 0.4 s and 0.7 s".
			List<string> bounds = Runs.Select(r => r.Item1 == r.Item2 ? Seconds(r.Item1) + " s" : Seconds(r.Item1) + " s to " + Seconds(r.Item2) + " s").ToList();
			string span = bounds.Count == 1 ? bounds[0] : string.Join(", ", bounds.Take(bounds.Count - 1)) + " and " + bounds[bounds.Count - 1];
			Tuple<int, int> first = Runs[0];
			// The "at" or "from" wording follows the first run only. The text is built
			// culture-invariant because it goes to the model, not to the operator.
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} (change only {1} {2} {3}, {4} {5}; keep every row outside {6} exactly as it is)", words, axisName, first.Item1 == first.Item2 ? "at" : "from", span, Indices.Count, Indices.Count == 1 ? "row" : "rows", Indices.Count == 1 ? "it" : "them");
		}

		/// <summary>How far an edit reaches, in words: the whole take, or the span in seconds, with its count of points.</summary>
		public string Describe(System.Globalization.CultureInfo culture)
		{
			string count = Indices.Count == 1 ? "1 point" : string.Format(culture, "{0} points", Indices.Count);
			if (WholeTake)
			{
				return "the whole take, " + count;
			}
			// Past two runs the wording would grow long, so only the point count, run count and
			// outer bounds are given.
			if (Runs.Count > 2)
			{
				return string.Format(culture, "{0} in {1} runs, {2} to {3} s", count, Runs.Count, Seconds(Runs[0].Item1, culture), Seconds(Runs[Runs.Count - 1].Item2, culture));
			}
			IEnumerable<string> parts = Runs.Select(r => r.Item1 == r.Item2 ? "at " + Seconds(r.Item1, culture) + " s" : Seconds(r.Item1, culture) + " to " + Seconds(r.Item2, culture) + " s");
			return string.Join(" and ", parts) + ", " + count;
		}

		/// <summary>A row number in seconds, at this scope's own rate.</summary>
		private string Seconds(int index, System.Globalization.CultureInfo culture = null)
		{
			// Decimals come from the interval's finest digit. At 1000 ms there are none, at 100 ms
			// there is one (row 7 reads "0.7"), and at 250 ms there are two (row 3 reads "0.75").
			int decimals = IntervalMs % 1000 == 0 ? 0 : IntervalMs % 100 == 0 ? 1 : IntervalMs % 10 == 0 ? 2 : 3;
			double seconds = index * IntervalMs / 1000.0;
			return seconds.ToString("F" + decimals.ToString(), culture ?? System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// What an edit came back with: its outcome, the moved points and their values, and the model's words on it.
	/// </summary>
	public sealed class AskResult
	{
		public AskResult(AskOutcome outcome, IList<int> indices, IList<double> values, string summary, IList<string> assumptions, IList<string> warnings)
		{
			Outcome = outcome;
			Indices = indices ?? new List<int>();
			Values = values ?? new List<double>();
			Summary = summary ?? "";
			Assumptions = assumptions ?? new List<string>();
			Warnings = warnings ?? new List<string>();
		}

		public AskOutcome Outcome { get; private set; }

		/// <summary>The moved points, in order. Empty where none moved.</summary>
		public IList<int> Indices { get; private set; }

		/// <summary>The value each of Indices moved to. Empty where none moved.</summary>
		public IList<double> Values { get; private set; }

		/// <summary>What the model describes the edit as, in its own words.</summary>
		public string Summary { get; private set; }

		/// <summary>What the model assumed in making the edit.</summary>
		public IList<string> Assumptions { get; private set; }

		public IList<string> Warnings { get; private set; }

		/// <summary>A line on what this edit cost; null until set.</summary>
		public string CostLine { get; internal set; }
	}
}
