using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyreNia.Import;
using CyreNia.Model;

namespace CyreNia.Generate {
    /// <summary>One version of a show in a conversation: the request that made it, the show, the version before it, and its columns read at an interval.</summary>
    public sealed class ShowVersion {

        private readonly string summary;
        /// <summary>
        /// The fields from here to unreadable are caches; columns is filled once, and Read fills
        /// the rest for one interval at a time.
        /// </summary>
        private IList<string> columns;
        private int fullIntervalMs;
        private IList<KeyValuePair<string, double[]>> own;
        private IList<KeyValuePair<string, double[]>> full;
        private IList<string> unreadable;

        internal int Asked { get; set; }

        public ShowVersion(int number, string request, GeneratedShow show, ShowVersion parent, int intervalMs = 0, string summary = null) {
            Number = number;
            Request = request;
            Show = show;
            Parent = parent;
            IntervalMs = intervalMs;
            this.summary = summary;
        }

        /// <summary>The history's saved versions as versions, oldest first, each the parent of the next.</summary>
        public static IList<ShowVersion> Saved(AiHistory history, string showName) {
            List<ShowVersion> versions = new List<ShowVersion>();
            if (history == null) {
                return versions;
            }
            IList<AiHistoryEntry> entries = history.Entries;
            ShowVersion parent = null;
            // Only the last VersionCount entries are versions; they are numbered from 1, each the
            // parent of the next.
            for (int i = entries.Count - history.VersionCount; i < entries.Count; i++) {
                AiHistoryEntry entry = entries[i];
                GeneratedShow show = new GeneratedShow(entry.Takes, showName ?? "Generated show", null,
                    new List<string>(), new ModelUsage(), 0, System.TimeSpan.Zero, 0, entry.Script);
                // A null summary is passed as "" so Summary never falls back to Show.Reply.
                parent = new ShowVersion(versions.Count + 1, entry.Request, show, parent, entry.IntervalMs, entry.Summary ?? "") { IsSaved = true };
                versions.Add(parent);
            }
            return versions;
        }

        public int Number { get; private set; }
        public string Request { get; private set; }
        public GeneratedShow Show { get; private set; }
        /// <summary>
        /// A summary given to the constructor wins, even when empty.
        /// </summary>
        public string Summary { get { return summary ?? (Show.Reply != null ? Show.Reply.Summary : ""); } }
        public ShowVersion Parent { get; private set; }

        /// <summary>The take interval this version was made at; 0 when not known.</summary>
        public int IntervalMs { get; private set; }

        /// <summary>Whether this version came from the saved history.</summary>
        public bool IsSaved { get; private set; }

        /// <summary>The version read in place of the parent when there is none.</summary>
        public ShowVersion Base { get; set; }

        /// <summary>The axis names in this version's CSV header.</summary>
        public IList<string> Columns {
            get { return columns ?? (columns = ColumnsOf(Show.CsvText)); }
        }

        /// <summary>This version's columns at <paramref name="intervalMs"/>, plus those of the version before it (or <see cref="Base"/>) that this one doesn't carry. Version 0 reads only its own.</summary>
        public IList<KeyValuePair<string, double[]>> Full(int intervalMs) {
            Read(intervalMs);
            return full;
        }

        /// <summary>This version's own columns that can't be read back at that interval. Empty when the file reads.</summary>
        public IList<string> Unreadable(int intervalMs) {
            Read(intervalMs);
            return unreadable;
        }

        /// <summary>The columns of <see cref="Full"/> written as CSV at <paramref name="intervalMs"/>; the show's own text when there are none.</summary>
        public string FullCsv(int intervalMs) {
            IList<KeyValuePair<string, double[]>> all = Full(intervalMs);
            if (all.Count == 0) {
                return Show.CsvText;
            }
            IList<string> grid;
            return TakesCsv.Write(all.Select(c => new KeyValuePair<string, IList<double>>(c.Key, c.Value)).ToList(), intervalMs, out grid);
        }

        /// <summary>The names of this version's own axes that differ from the version before it; none on version 0.</summary>
        public IList<string> ChangedAxes(int intervalMs) {
            if (Number == 0) {
                return new List<string>();
            }
            Read(intervalMs);
            IList<KeyValuePair<string, double[]>> before = Parent != null ? Parent.Full(intervalMs) : new List<KeyValuePair<string, double[]>>();
            // An own column counts as changed unless the parent's full set has a same-named column
            // with the same values; with no parent, every own column counts.
            return own.Where(c => !before.Any(b => ColumnMatch.SameName(b.Key, c.Key) && ColumnMatch.Same(c.Value, b.Value))).Select(c => c.Key).ToList();
        }

        private void Read(int intervalMs) {
            // Only one interval is cached. Asking for another re-reads this file and, through
            // Full, every version before it.
            if (full != null && fullIntervalMs == intervalMs) {
                return;
            }
            List<string> unreadableColumns = new List<string>();
            IList<KeyValuePair<string, double[]>> mine = VersionWriter.Columns(Show.CsvText, intervalMs, unreadableColumns);
            List<KeyValuePair<string, double[]>> all = mine.ToList();
            // Version 0 reads only its own file; any other version reads its parent, or Base when
            // it has none.
            ShowVersion prior = Number != 0 ? Parent ?? Base : null;
            if (prior != null) {
                // A column of this version replaces the prior version's column of the same name.
                all.AddRange(prior.Full(intervalMs).Where(p => !mine.Any(m => ColumnMatch.SameName(m.Key, p.Key))));
            }
            own = mine;
            full = all;
            unreadable = unreadableColumns;
            fullIntervalMs = intervalMs;
        }

        /// <summary>The versions between the stem and this one, stem first.</summary>
        public IList<ShowVersion> Chain() {
            List<ShowVersion> versions = new List<ShowVersion>();
            for (ShowVersion at = this; at != null; at = at.Parent) {
                // Version 0 is left out of the chain.
                if (at.Number > 0) {
                    // Inserting at the front puts the stem first.
                    versions.Insert(0, at);
                }
            }
            return versions;
        }

        /// <summary>The request and summary of each version in the chain, stem first.</summary>
        public IList<AiHistoryEntry> Path() {
            return Chain().Select(v => new AiHistoryEntry(v.Request, v.Summary)).ToList();
        }

        private static IList<string> ColumnsOf(string csv) {
            try {
                MotionTable motion = MotionFileParser.ParseText(csv ?? "", "version", MotionFileParser.DetectText(csv ?? "", ','), System.Threading.CancellationToken.None);
                // Column 0 is time and is skipped; Max guards a table with no columns.
                return Enumerable.Range(1, System.Math.Max(0, motion.ColumnCount - 1)).Select(c => (motion.HeaderName(c) ?? "").Trim()).ToList();
            } catch (System.Exception) {
                // A file that doesn't parse has no columns.
                return new List<string>();
            }
        }
    }
}
