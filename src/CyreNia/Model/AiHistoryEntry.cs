using System.Runtime.Serialization;

namespace CyreNia.Model
{
	/// <summary>
	/// One request to the AI helper and what came of it: the request and the summary of the answer,
	/// and for a version kept whole, the takes it made (as CSV), its script and its interval.
	/// </summary>
	[DataContract(Namespace = "", Name = "CyreNiaAiHistoryEntryV1")]
	public sealed class AiHistoryEntry
	{
		[DataMember(Name = "q", IsRequired = false)]
		private string request;

		[DataMember(Name = "s", IsRequired = false)]
		private string summary;

		[DataMember(Name = "t", IsRequired = false, EmitDefaultValue = false)]
		private string takes;

		[DataMember(Name = "py", IsRequired = false, EmitDefaultValue = false)]
		private string script;

		[DataMember(Name = "i", IsRequired = false, EmitDefaultValue = false)]
		private int intervalMs;

		/// <summary>
		/// An entry of the request and the summary only.
		/// </summary>
		public AiHistoryEntry(string request, string summary)
			: this(request, summary, null, null, 0)
		{
		}

		/// <summary>
		/// An entry of a version kept whole.
		/// </summary>
		public AiHistoryEntry(string request, string summary, string takes, string script, int intervalMs)
		{
			this.request = request;
			this.summary = summary;
			this.takes = string.IsNullOrEmpty(takes) ? null : takes;
			this.script = string.IsNullOrEmpty(script) ? null : script;
			this.intervalMs = intervalMs;
		}

		/// <summary>
		/// Gets what was asked.
		/// </summary>
		public string Request
		{
			get { return request ?? string.Empty; }
		}

		/// <summary>
		/// Gets the summary of the answer.
		/// </summary>
		public string Summary
		{
			get { return summary ?? string.Empty; }
		}

		/// <summary>
		/// Gets the takes the version made, as CSV; empty for an entry of the request only.
		/// </summary>
		public string Takes
		{
			get { return takes ?? string.Empty; }
		}

		/// <summary>
		/// Gets the script the version was written by, or an empty string.
		/// </summary>
		public string Script
		{
			get { return script ?? string.Empty; }
		}

		/// <summary>
		/// Gets the interval of the takes, in milliseconds; 0 when not known.
		/// </summary>
		public int IntervalMs
		{
			get { return intervalMs; }
		}

		/// <summary>
		/// Gets whether the entry is a version kept whole, with its takes.
		/// </summary>
		internal bool IsVersion
		{
			get { return !string.IsNullOrEmpty(takes); }
		}

		/// <summary>
		/// The same entry without its takes and script.
		/// </summary>
		internal AiHistoryEntry Plain()
		{
			return new AiHistoryEntry(request, summary);
		}
	}
}
