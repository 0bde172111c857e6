using System.Collections.Generic;
using CyreNia.Model;

namespace CyreNia.Generate {
    /// <summary>What a conversation starts from: the axes and interval, the takes, the script, the earlier history and the saved versions.</summary>
    public sealed class ConversationSetup {

        /// <summary>
        /// The lists start empty rather than null. TakesCsv, Script, ShowName, Model and Rows stay
        /// null until set.
        /// </summary>
        public ConversationSetup(IList<GenerateAxis> axes, int intervalMs) {
            Axes = axes;
            IntervalMs = intervalMs;
            AxesWithoutTake = new List<string>();
            Earlier = new List<AiHistoryEntry>();
            Saved = new List<ShowVersion>();
        }

        public IList<GenerateAxis> Axes { get; private set; }
        public int IntervalMs { get; private set; }
        public string TakesCsv { get; set; }
        public IList<string> AxesWithoutTake { get; set; }
        public string Script { get; set; }

        /// <summary>The earlier history entries, oldest first.</summary>
        public IList<AiHistoryEntry> Earlier { get; set; }

        /// <summary>The saved versions, oldest first.</summary>
        public IList<ShowVersion> Saved { get; set; }

        /// <summary>The show's name.</summary>
        public string ShowName { get; set; }

        /// <summary>The number of rows asked for; null when not set.</summary>
        public int? Rows { get; set; }

        public string Model { get; set; }

        /// <summary>
        /// Only the axes and model change; the interval, takes, script and history stay as they
        /// were.
        /// </summary>
        internal void Refresh(IList<GenerateAxis> axes, string model) {
            Axes = axes;
            Model = model;
        }
    }
}
