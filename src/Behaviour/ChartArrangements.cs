using System.Windows;
using System.Windows.Controls;
using CyreNia.ViewModel;

namespace CyreNia.Behaviour
{
    /// <summary>
    /// What a child of the chart area is, so the arrangement finds it without
    /// naming it.
    /// </summary>
    public enum ChartPane
    {
        None,
        Time,
        Splitter,
        Path
    }

    /// <summary>
    /// One arrangement of the chart area: which child goes where, and how wide.
    /// </summary>
    public sealed class ChartArrangement
    {
        /// <summary>
        /// Always three entries each; Apply indexes 0 to 2 without checking the length.
        /// </summary>
        public GridLength[] Columns { get; set; }
        public GridLength[] Rows { get; set; }

        /// <summary>
        /// Any position left unset stays 0, the first row or column.
        /// </summary>
        public int TimeRow { get; set; }
        public int TimeColumn { get; set; }
        public int PathRow { get; set; }
        public int PathColumn { get; set; }

        public bool ShowsSplitter { get; set; }

        /// <summary>
        /// Whether the splitter separates the two rows rather than the two
        /// columns - true only in Stacked.
        /// </summary>
        public bool SplitsRows { get; set; }

        public bool ShowsTime { get; set; }
        public bool ShowsPath { get; set; }
    }
}
