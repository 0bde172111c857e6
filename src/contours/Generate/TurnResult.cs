using System.Collections.Generic;

namespace CyreNia.Generate {

    /// <summary>What one turn did: the request it was given, the version it left the show at, the reply and what it cost.</summary>
    public sealed class TurnResult {

        public TurnResult(int number, string request, ShowVersion version, ShowReply reply) {
            Number = number;
            Request = request;
            Version = version;
            Reply = reply;
        }

        public int Number { get; private set; }
        public string Request { get; private set; }
        public ShowVersion Version { get; private set; }
        /// <summary>
        /// Null when there is no version, and then MadeShow is false.
        /// </summary>
        public GeneratedShow Show { get { return Version == null ? null : Version.Show; } }
        /// <summary>The earlier version this one is the same as, if any.</summary>
        public ShowVersion SameAs { get; internal set; }
        /// <summary>Whether the turn was declined.</summary>
        public bool Declined { get; internal set; }
        public bool MadeShow { get { return Show != null; } }
        public ShowReply Reply { get; private set; }
        /// <summary>
        /// Empty rather than null when there is no reply.
        /// </summary>
        public string Summary { get { return Reply != null ? Reply.Summary : ""; } }

        /// <summary>The models that served the replies on this turn, and what they cost.</summary>
        public IList<string> Models { get; internal set; }
        public double CostUsd { get; internal set; }
        /// <summary>
        /// Built on each read from Models and CostUsd.
        /// </summary>
        public string CostLine { get { return AiModels.CostLine(Models, CostUsd); } }
    }
}
