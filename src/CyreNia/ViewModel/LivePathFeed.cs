using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The positions the motors report while a take is recorded or a show is test run, per profile, for the
    /// views that draw them as they come in. One is shared through the locator.
    /// </summary>
    public class LivePathFeed
    {
        private readonly object gate = new object();
        private readonly Dictionary<LiveSource, Dictionary<Guid, Stream>> streams = new Dictionary<LiveSource, Dictionary<Guid, Stream>>();
        private readonly Dictionary<LiveSource, int> generations = new Dictionary<LiveSource, int>();
        private int version;

        /// <summary>Goes up with every change, so a reader can tell whether anything came in.</summary>
        public int Version
        {
            get { return Volatile.Read(ref version); }
        }

        /// <summary>Whether the test run captures nothing from the motors.</summary>
        public bool TestCaptureOff { get; set; }

        /// <summary>Forgets what a source has fed; the source starts a new generation.</summary>
        public void Clear(LiveSource source)
        {
            lock (gate)
            {
                streams.Remove(source);
                int generation;
                generations.TryGetValue(source, out generation);
                generations[source] = generation + 1;
            }
            Interlocked.Increment(ref version);
        }

        /// <summary>A profile's positions will come in at an interval; what it had at another interval is dropped.</summary>
        public void Expect(LiveSource source, Guid profileId, int intervalMs)
        {
            lock (gate)
            {
                StreamOf(source, profileId, intervalMs);
            }
            Interlocked.Increment(ref version);
        }

        /// <summary>A position of a profile came in.</summary>
        public void Add(LiveSource source, Guid profileId, int intervalMs, double position)
        {
            lock (gate)
            {
                StreamOf(source, profileId, intervalMs).Samples.Add(position);
            }
            Interlocked.Increment(ref version);
        }

        /// <summary>The interval a profile's positions come in at, or nought when none are expected.</summary>
        public int IntervalMs(LiveSource source, Guid profileId)
        {
            lock (gate)
            {
                Stream stream = Find(source, profileId);
                return stream == null ? 0 : stream.IntervalMs;
            }
        }

        /// <summary>How many times the source has been cleared.</summary>
        public int Generation(LiveSource source)
        {
            lock (gate)
            {
                int generation;
                generations.TryGetValue(source, out generation);
                return generation;
            }
        }

        /// <summary>The positions of a profile that have come in so far, oldest first.</summary>
        public IList<double> Samples(LiveSource source, Guid profileId)
        {
            lock (gate)
            {
                Stream stream = Find(source, profileId);
                return stream == null ? new double[0] : stream.Samples.ToArray();
            }
        }

        private Stream Find(LiveSource source, Guid profileId)
        {
            Dictionary<Guid, Stream> profiles;
            Stream stream;
            return streams.TryGetValue(source, out profiles) && profiles.TryGetValue(profileId, out stream) ? stream : null;
        }

        private Stream StreamOf(LiveSource source, Guid profileId, int intervalMs)
        {
            Dictionary<Guid, Stream> profiles;
            if (!streams.TryGetValue(source, out profiles))
            {
                streams[source] = profiles = new Dictionary<Guid, Stream>();
            }
            Stream stream;
            if (!profiles.TryGetValue(profileId, out stream) || stream.IntervalMs != intervalMs)
            {
                profiles[profileId] = stream = new Stream(intervalMs);
            }
            return stream;
        }

        private sealed class Stream
        {
            public Stream(int intervalMs)
            {
                IntervalMs = intervalMs;
                Samples = new List<double>();
            }

            public int IntervalMs { get; private set; }

            public List<double> Samples { get; private set; }
        }
    }
}
