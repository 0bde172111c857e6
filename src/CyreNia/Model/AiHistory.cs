using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyreNia.Model
{
	/// <summary>
	/// What the AI helper was asked for a show, oldest first: the earlier requests with their
	/// summaries, then the versions kept whole, and the script of the last version with the axes
	/// it writes.
	/// </summary>
	[DataContract(Namespace = "", Name = "CyreNiaAiHistoryV1")]
	public sealed class AiHistory
	{
		/// <summary>How many versions are kept whole; the takes of older ones are dropped.</summary>
		public const int VersionsKept = 10;

		/// <summary>How many entries are kept in all; the oldest go first.</summary>
		public const int EntriesKept = 50;

		[DataMember(Name = "e", IsRequired = false)]
		private List<AiHistoryEntry> entries;

		[DataMember(Name = "py", IsRequired = false, EmitDefaultValue = false)]
		private string script;

		[DataMember(Name = "pa", IsRequired = false, EmitDefaultValue = false)]
		private List<string> scriptAxes;

		/// <summary>
		/// A history of the given entries, oldest first, and the last script with the axes it writes.
		/// </summary>
		public AiHistory(IEnumerable<AiHistoryEntry> entries, string script, IList<string> scriptAxes)
		{
			this.entries = (entries ?? Enumerable.Empty<AiHistoryEntry>()).Where(e => e != null).ToList();
			this.script = string.IsNullOrEmpty(script) ? null : script;
			this.scriptAxes = scriptAxes == null ? null : scriptAxes.ToList();
		}

		/// <summary>
		/// Gets every entry, oldest first.
		/// </summary>
		public IList<AiHistoryEntry> Entries
		{
			get { return (entries ?? new List<AiHistoryEntry>()).AsReadOnly(); }
		}

		/// <summary>
		/// Gets how many of the last entries are versions kept whole.
		/// </summary>
		public int VersionCount
		{
			get
			{
				IList<AiHistoryEntry> all = Entries;
				int count = 0;
				while (count < all.Count && all[all.Count - 1 - count].IsVersion)
					count++;
				return count;
			}
		}

		/// <summary>
		/// Gets the script of the last version, or an empty string.
		/// </summary>
		public string Script
		{
			get { return script ?? string.Empty; }
		}

		/// <summary>
		/// Gets the axes the script writes.
		/// </summary>
		public IList<string> ScriptAxes
		{
			get { return (scriptAxes ?? new List<string>()).AsReadOnly(); }
		}

		/// <summary>
		/// The entries before the versions kept whole.
		/// </summary>
		public IList<AiHistoryEntry> Older()
		{
			IList<AiHistoryEntry> all = Entries;
			return all.Take(all.Count - VersionCount).ToList();
		}

		/// <summary>
		/// Whether the script can be run again for these axes: there is one, and every axis it writes
		/// is among them.
		/// </summary>
		public bool ScriptFits(IEnumerable<string> axisNames)
		{
			if (string.IsNullOrEmpty(script) || scriptAxes == null || scriptAxes.Count == 0)
				return false;
			HashSet<string> names = new HashSet<string>((axisNames ?? Enumerable.Empty<string>())
				.Where(n => n != null).Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);
			return scriptAxes.All(a => a != null && names.Contains(a.Trim()));
		}

		/// <summary>
		/// The history as it is kept: the last <see cref="VersionsKept"/> versions whole, the earlier
		/// ones as their requests only, and no more than <see cref="EntriesKept"/> entries.
		/// </summary>
		public AiHistory Trimmed()
		{
			IList<AiHistoryEntry> all = Entries;
			int whole = Math.Min(VersionCount, VersionsKept);
			List<AiHistoryEntry> kept = all.Take(all.Count - whole).Select(e => e.IsVersion ? e.Plain() : e)
				.Concat(all.Skip(all.Count - whole)).ToList();
			kept = kept.Skip(Math.Max(0, kept.Count - EntriesKept)).ToList();
			return new AiHistory(kept, script, scriptAxes);
		}
	}
}
