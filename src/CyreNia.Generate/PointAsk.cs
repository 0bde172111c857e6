using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using CyreNia.Import;
using CyreNia.Localization;
using CyreNia.Model;

namespace CyreNia.Generate
{
	/// <summary>
	/// Points changed by asking the assistant about them - the small-scale generate.
	///  The axis's take is written into a two-column file of its own (seconds and height), and the
	///  conversation is told which of its rows it may change. Its answer comes back as a file with
	///  the same two columns - the same points, any of them changed.
	/// 
	///  The conversation lives as long as the asking goes on. Asking again over the same points at
	///  the same sampling rate joins it. Different points or a different rate start a new
	///  conversation, and the old one is ended.
	/// </summary>
	public sealed class PointAsk
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(PointAsk));

		private readonly AskAxis axis;
		private readonly string showName;
		private readonly Func<IShowModel> modelFor;
		private readonly string costLog;
		private readonly FileJanitor janitor;
		/// <summary>
		/// Fetches the model's summary offered to the assistant. The fetch itself is not cancellable;
		///  only the wait for it is. Null where there is no summary to fetch.
		/// </summary>
		private readonly Func<CancellationToken, Task<ShowModelInfo>> modelInfo;

		/// <summary>
		/// Each version's values as read from its file, kept for the comparisons; cleared with the
		///  conversation.
		/// </summary>
		private readonly Dictionary<ShowVersion, double[]> columns = new Dictionary<ShowVersion, double[]>();

		private string modelKey;
		private ShowConversation conversation;

		public PointAsk(AskAxis axis, string showName, Func<IShowModel> modelFor, string costLog = null,
			FileJanitor janitor = null, Func<CancellationToken, Task<ShowModelInfo>> modelInfo = null)
		{
			if (axis == null)
				throw new ArgumentNullException("axis");
			if (modelFor == null)
				throw new ArgumentNullException("modelFor");
			this.axis = axis;
			this.showName = showName;
			this.modelFor = modelFor;
			this.costLog = costLog;
			this.janitor = janitor;
			this.modelInfo = modelInfo;
		}

		private async Task<ShowModelInfo> ModelFor(CancellationToken token)
		{
			if (modelInfo == null)
				return null;
			// The fetch is given CancellationToken.None, so cancelling never reaches it. A null
			// task counts as no summary.
			var task = modelInfo(CancellationToken.None) ?? Task.FromResult<ShowModelInfo>(null);
			// The fetch runs on regardless; cancelling only stops waiting for it.
			if (!task.IsCompleted)
			{
				// This task ends only through cancellation. WhenAny then returns on the first of
				// the two, and a cancel throws below while the fetch keeps running.
				var never = new TaskCompletionSource<bool>();
				using (token.Register(() => never.TrySetCanceled()))
					await Task.WhenAny(task, never.Task);
				token.ThrowIfCancellationRequested();
			}
			try
			{
				// A fetch that faulted or was itself cancelled is logged and treated as no
				// summary. It does not fail the ask.
				return await task;
			}
			catch (Exception e)
			{
				Log.Warn("Ask: the model couldn't be summed up: " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// The conversation the next ask will continue, or null - asked by whoever shows what an ask
		///  would cost to go on with, before it spends anything.
		/// </summary>
		internal ShowConversation Conversation { get { return conversation; } }

		/// <summary>
		/// Asks about the points - only those of them the ticks pick out, or all of them when they are
		///  none. The rest stay as they are: the assistant is given a take list of exactly those rows,
		///  and what it gives back is a height for each of them.
		/// </summary>
		public async Task<AskResult> Ask(string words, IList<double> take, IList<int> ticked, int intervalMs,
			CancellationToken token)
		{
			// An empty take list is refused before any model fetch or conversation is made.
			if (take == null || take.Count == 0)
				throw new ArgumentException("There are no points to ask about.", "take");

			var scope = new AskScope(ticked, take.Count, intervalMs);
			// The summary is fetched before Pick, so a new conversation or a model change is set
			// up with it.
			var model = await ModelFor(token);
			Pick(take, intervalMs, model);
			// The asked conversation is held here, and Read uses its setup. A conversation
			// replaced while Send awaits does not change how this answer is read.
			var asked = conversation;
			var result = await asked.Send(
				scope.Request(axis.Name, words), token).ConfigureAwait(false);
			var outcome = Read(result, scope, take, asked.Setup.Axes);
			outcome.CostLine = result.CostLine;
			return outcome;
		}

		/// <summary>
		/// Whether an ask with this take list and speed would join the conversation that is there -
		///  the check a window makes before asking what it would cost, so the figure it shows goes
		///  with the ask that follows.
		/// </summary>
		public bool Continues(IList<double> take, int intervalMs)
		{
			var open = conversation;
			// A different sampling rate never continues, whatever the points.
			if (open == null || take == null || open.Setup.IntervalMs != intervalMs)
				return false;
			// This checks the same versions Pick would join. It changes nothing, so the order of
			// the search does not matter here.
			return (open.LastSaved != null && Matches(take, open.LastSaved))
				|| open.Versions.Any(v => Matches(take, v));
		}

		/// <summary>
		/// Gives up on the conversation, and takes its files with it.
		/// </summary>
		public async Task End()
		{
			// The field is cleared before the await, so a Pick while the old one is ending starts
			// a new conversation.
			var gone = conversation;
			conversation = null;
			columns.Clear();
			if (gone != null)
				await gone.End().ConfigureAwait(false);
		}

		/// <summary>
		/// The conversation this axis's current points belong to - the one already open if it holds
		///  a version with exactly these points, armed for another ask, and otherwise a new one. A
		///  conversation whose points were changed elsewhere is ended first, and the new one is made
		///  from a file whose rows are the current points.
		/// </summary>
		private void Pick(IList<double> take, int intervalMs, ShowModelInfo model = null)
		{
			if (conversation != null)
			{
				ShowVersion installed = null;
				// Only a conversation at the same sampling rate can hold these points: the version
				//  last saved first, then any on the stack, latest first.
				if (conversation.Setup.IntervalMs == intervalMs)
				{
					var saved = conversation.LastSaved;
					installed = saved != null && Matches(take, saved)
						? saved
						: conversation.Versions.Reverse().FirstOrDefault(v => Matches(take, v));
				}
				if (installed != null)
				{
					conversation.Current = installed;
					Log.Info(string.Format(
						"Ask: {0}'s points are version {1} of conversation {2}; continuing",
						axis.Name, installed.Number, conversation.Id));
					// The model may have changed since the conversation was started.
					var key = model != null ? model.Key : null;
					// The summary is sent again only when the key differs. Having no summary both
					// times counts as the same, since both keys are null.
					if (key != modelKey)
					{
						conversation.UseModel(new List<GenerateAxis> { axis.For(take, intervalMs, model) },
							model != null ? model.Section : null);
						modelKey = key;
					}
					return;
				}
				Log.Info(string.Format(
					"Ask: {0}'s points have changed since conversation {1}; starting a new one",
					axis.Name, conversation.Id));
				var gone = conversation;
				conversation = null;
				// The cached columns belong to the ended conversation's versions. They must go
				// with it, or a stale entry could match the new one's versions.
				columns.Clear();
				gone.End();
			}

			string csv;
			IList<string> unreadable;
			csv = TakesCsv.Write(
				new List<KeyValuePair<string, IList<double>>> { new KeyValuePair<string, IList<double>>(axis.Name, take) },
				intervalMs, out unreadable);
			var axes = new List<GenerateAxis> { axis.For(take, intervalMs, model) };
			var setup = new ConversationSetup(axes, intervalMs)
			{
				TakesCsv = csv,
				ShowName = showName,
				Model = model != null ? model.Section : null,
				Rows = take.Count,
			};
			conversation = new ShowConversation(modelFor(), setup, costLog, janitor);
			// The key is recorded with the new conversation, so the next join sends the model
			// again only on a change.
			modelKey = model != null ? model.Key : null;
		}

		/// <summary>
		/// Whether these values are the ones a saved version holds - its value column, compared to
		///  rounding. A version that isn't a two-column take or has a different count is no match.
		/// </summary>
		private bool Matches(IList<double> take, ShowVersion version)
		{
			double[] saved;
			// Failed reads are cached too: a stored null is found and still means "no match", so a
			// version's text is parsed once.
			if (!columns.TryGetValue(version, out saved))
			{
				saved = ValuesOf(version.Show.CsvText);
				columns[version] = saved;
			}
			if (saved == null || saved.Length != take.Count)
				return false;
			for (var i = 0; i < take.Count; i += 1)
			{
				if (!Close(take[i], saved[i]))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the assistant's answer: which of the axis's points it changed, and to what. A point
		///  asked about with no row at its time fails the ask. Rows changed outside the asked points
		///  and rows past the end aren't written - they are named among the warnings, with any still
		///  failing checks and a move that is too fast.
		/// </summary>
		private AskResult Read(TurnResult result, AskScope scope, IList<double> take,
			IList<GenerateAxis> axes)
		{
			var reply = result.Reply;
			var summary = reply != null ? reply.Summary : "";
			var assumptions = reply != null ? reply.Assumptions : null;
			var warnings = reply != null ? reply.Warnings.ToList() : new List<string>();
			// Declined is checked first and carries no assumptions or warnings. SameAs and an
			// answer with no file both leave the points untouched.
			if (result.Declined)
				return new AskResult(AskOutcome.Declined, null, null, summary, null, null);
			if (result.SameAs != null)
				return new AskResult(AskOutcome.NoChange, null, null, summary, assumptions, warnings);
			if (!result.MadeShow)
				return new AskResult(AskOutcome.Answered, null, null, summary, assumptions, warnings);

			var rows = RowsOf(result.Show.CsvText, scope.IntervalMs);
			var values = new List<double>();
			var changed = false;
			// The asked indices are sample positions in the take. A missing one fails the whole
			// ask rather than leaving a gap.
			foreach (var second in scope.Indices)
			{
				double value;
				if (!rows.TryGetValue(second, out value))
				{
					// With no rows, -1 selects the missing-row message. If the rows stop before
					// this index, the answer ended early. For example, at 100 ms the last row 40
					// is reported as 4 s, against the take's last point.
					var lastRow = rows.Count > 0 ? rows.Keys.Max() : -1;
					throw new GenerateException(lastRow >= 0 && lastRow < second
						? string.Format(CultureInfo.CurrentCulture, UIStrings.PointAskEndsEarly,
							ShowPrompt.Number(lastRow * scope.IntervalMs / 1000.0),
							ShowPrompt.Number((take.Count - 1) * scope.IntervalMs / 1000.0))
						: string.Format(CultureInfo.CurrentCulture, UIStrings.PointAskMissingRow,
							ShowPrompt.Number(second * scope.IntervalMs / 1000.0)));
				}
				values.Add(value);
				if (!Close(take[second], value))
					changed = true;
			}
			if (result.Show.Problems.Count > 0)
				warnings.Add(string.Format(CultureInfo.CurrentCulture, UIStrings.PointAskStillFailing,
					string.Join("; ", result.Show.Problems)));
			// The resulting points are a copy of the take with the asked values put in, so the
			// speed check sees the whole axis. The take passed in is not changed.
			var resulting = take.ToArray();
			for (var k = 0; k < scope.Indices.Count; k += 1)
				resulting[scope.Indices[k]] = values[k];
			// The setup holds a single axis, so its first axis gives the top speed.
			var tooFast = ImportChecks.TooFastAtMs(resulting, scope.IntervalMs, axes[0].TopSpeed);
			if (tooFast != null)
				warnings.Add(GeneratedShowCheck.TooFastNote(axes[0], tooFast.Value));
			var asked = new HashSet<int>(scope.Indices);
			// Only in-range rows that really differ are counted. Those values are reported, never
			// applied.
			var outside = rows.Count(r => r.Key >= 0 && r.Key < take.Count && !asked.Contains(r.Key)
				&& !Close(take[r.Key], r.Value));
			if (outside > 0)
				warnings.Add(outside == 1 ? UIStrings.PointAskOutsideOne
					: string.Format(CultureInfo.CurrentCulture, UIStrings.PointAskOutsideMany, outside));
			if (rows.Keys.Any(k => k >= take.Count))
				warnings.Add(UIStrings.PointAskLonger);

			Log.Info(string.Format(
				"Ask: {0} on {1} of {2}'s points{3}{4}", changed ? "new values" : "no change",
				scope.Indices.Count, axis.Name,
				outside > 0 ? ", " + outside + " changed outside them and left as they were" : "",
				result.Show.Problems.Count > 0 ? ", still failing: " + string.Join("; ", result.Show.Problems) : ""));

			if (!changed)
				return new AskResult(AskOutcome.NoChange, null, null, summary, assumptions, warnings);
			// The indices and values are parallel lists in the order of the scope.
			return new AskResult(AskOutcome.Changed, scope.Indices.ToList(), values,
				summary, assumptions, warnings);
		}

		/// <summary>
		/// The value column of a two-column takes file. Null if the text isn't one.
		/// </summary>
		internal static double[] ValuesOf(string csv)
		{
			var motions = Parse(csv);
			// Anything but exactly two columns is no take file here.
			if (motions == null || motions.ColumnCount != 2)
				return null;
			return motions.Columns[1];
		}

		/// <summary>
		/// Every row of a takes file by the sample it lies on, at the given rate, with the second
		///  column's value unrounded. Rows whose time or value is not a number are skipped; of two
		///  rows on the same sample the first is kept.
		/// </summary>
		internal static Dictionary<int, double> RowsOf(string csv, int intervalMs)
		{
			var rows = new Dictionary<int, double>();
			var motions = Parse(csv);
			if (motions == null || motions.ColumnCount < 2)
				return rows;
			for (var r = 0; r < motions.RowCount; r += 1)
			{
				var time = motions.Columns[0][r];
				var value = motions.Columns[1][r];
				if (double.IsNaN(time) || double.IsNaN(value))
					continue;
				var sample = time * 1000.0 / intervalMs;
				// The sample is time × 1000 / interval: 1.25 s at 50 ms is sample 25. Math.Round
				// rounds halves to even, so 2.5 lands on 2 and 3.5 on 4.
				var second = (int)Math.Round(sample);
				if (Math.Abs(sample - second) > 0.5)
					continue;
				// A later row on the same sample never overwrites the first.
				if (!rows.ContainsKey(second))
					rows[second] = value;
			}
			return rows;
		}

		private static MotionTable Parse(string csv)
		{
			// Empty text and any parse failure both give null. Callers treat that as no match and
			// no rows, never as an error.
			if (string.IsNullOrEmpty(csv))
				return null;
			try
			{
				return MotionFileParser.ParseText(csv, "ask",
					MotionFileParser.DetectText(csv, ','),
					CancellationToken.None);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>The same point to rounding - text in a file is not exact.</summary>
		internal static bool Close(double a, double b)
		{
			// The tolerance scales with a only, at least 1e-6. At a = 0.5 it is 1e-6; at a = 2000
			// it is 0.002.
			return Math.Abs(a - b) <= 1e-6 * Math.Max(1.0, Math.Abs(a));
		}
	}
}
