namespace CyreNia.ViewModel
{
    /// <summary>
    /// How a path is drawn: flat or in space, the titles and directions of its axes, its colours, the part of
    /// the show in the time window, and its markers.
    /// </summary>
    public class PathStyle
    {
        public PathStyle()
        {
            WindowStartMs = double.NaN;
            WindowEndMs = double.NaN;
        }

        public bool Is3D { get; set; }

        public string XTitle { get; set; }

        public string YTitle { get; set; }

        public string ZTitle { get; set; }

        public bool XReversed { get; set; }

        public bool YReversed { get; set; }

        public bool ZReversed { get; set; }

        /// <summary>Whether the directions share one scale.</summary>
        public bool SameScale { get; set; }

        /// <summary>What the colour of the line stands for.</summary>
        public PathColourBy ColourBy { get; set; }

        /// <summary>Whether the whole path is faded, as behind a path being taken live.</summary>
        public bool Faded { get; set; }

        /// <summary>The start of the time window in milliseconds, or NaN for no window.</summary>
        public double WindowStartMs { get; set; }

        /// <summary>The end of the time window in milliseconds, or NaN for no window.</summary>
        public double WindowEndMs { get; set; }

        public bool ShowStart { get; set; }

        public bool ShowEnd { get; set; }

        /// <summary>A dot every so many milliseconds along the path; 0 for none.</summary>
        public int MarkIntervalMs { get; set; }
    }
}
