using System;

namespace CyreNia.Generate
{
	/// <summary>
	/// One moment of what a generate is doing, given to the caller as it happens: its kind, the
	///  step it is on, and whether it is part of a fix-up.
	/// </summary>
	public sealed class GenerateActivity
	{
		public GenerateActivity(GenerateActivityKind kind, int steps, bool fixingUp = false)
		{
			Kind = kind;
			Steps = steps;
			FixingUp = fixingUp;
		}

		public GenerateActivityKind Kind { get; private set; }
		public int Steps { get; private set; }
		public bool FixingUp { get; private set; }

		/// <summary>
		/// The same activity as part of a fix-up, its steps counted on from the steps before it.
		/// </summary>
		public GenerateActivity InFixUp(int before)
		{
			// Steps add up across the step counts: Steps 3 with before 5 gives step 8. The result
			// always has FixingUp set, whatever this activity had.
			return new GenerateActivity(Kind, Steps + before, true);
		}

		public override string ToString()
		{
			// A step count of zero or less leaves out the " step" part, so only positive steps are
			// shown.
			return Kind + (Steps > 0 ? " step " + Steps : "") + (FixingUp ? " (fix-up)" : "");
		}
	}

	/// <summary>
	/// Progress whose callback runs on the synchronization context the caller created it on, or
	///  straight away where there was none.
	/// </summary>
	public sealed class CallerProgress<T> : IProgress<T>
	{
		private readonly Action<T> report;
		private readonly System.Threading.SynchronizationContext context;

		public CallerProgress(Action<T> report)
		{
			if (report == null)
				throw new ArgumentNullException("report");
			this.report = report;
			// The context is the one current when this is constructed. A progress made on a thread
			// with no context calls back inline on whichever thread reports.
			context = System.Threading.SynchronizationContext.Current;
		}

		public void Report(T value)
		{
			if (context == null)
				report(value);
			else
				context.Post(state => report((T)state), value);
		}
	}

	/// <summary>
	/// Progress that hands every value straight to a callback, on whatever thread reports it.
	/// </summary>
	public sealed class RelayProgress<T> : IProgress<T>
	{
		private readonly Action<T> report;

		public RelayProgress(Action<T> report)
		{
			if (report == null)
				throw new ArgumentNullException("report");
			this.report = report;
		}

		public void Report(T value)
		{
			report(value);
		}
	}
}
