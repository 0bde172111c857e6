using System.Collections.Generic;
using System.Text.Json;

namespace CyreNia.Generate
{
    /// <summary>
    /// The model's reply about the show: whether it made one or declined, what it is called, how
    /// long it runs, and what it assumed and warned about.
    /// </summary>
    public sealed class ShowReply
    {
        /// <summary>
        /// Parse replaces both lists with what ReplyJson.List returns. Instances exist only through
        /// Parse.
        /// </summary>
        private ShowReply() { Assumptions = new List<string>(); Warnings = new List<string>(); }

        /// <summary>
        /// Both flags are nullable; readers must handle null as well as true and false.
        /// </summary>
        public bool? MadeShow { get; private set; }
        public bool? Declined { get; private set; }
        public string ShowName { get; private set; }
        /// <summary>The model's own line under the title; empty when the model wrote none.</summary>
        public string Summary { get; private set; }
        /// <summary>How long the show runs, in seconds.</summary>
        public double DurationS { get; private set; }
        public IList<string> Assumptions { get; private set; }
        public IList<string> Warnings { get; private set; }

        /// <param name="text">The model's reply.</param>
        /// <param name="error">What was wrong with it, when nothing was read.</param>
        public static ShowReply Parse(string text, out string error)
        {
            return ReplyJson.Read(text, root => new ShowReply
            {
                MadeShow = ReplyJson.Flag(root, "madeShow"),
                Declined = ReplyJson.Flag(root, "declined"),
                ShowName = ReplyJson.Text(root, "showName"),
                Summary = ReplyJson.Text(root, "summary"),
                DurationS = ReplyJson.Number(root, "durationS"),
                Assumptions = ReplyJson.List(root, "assumptions"),
                Warnings = ReplyJson.List(root, "warnings"),
            }, out error);
        }
    }
}
