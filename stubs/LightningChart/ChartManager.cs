// Stand-in for LightningChart (LightningChartLib.WPF.Charting.ChartManager, Arction's chart renderer); not the real
// library. Written from how Contours calls it: a named list of the charts that share it.
using System;
using System.Collections.Generic;

namespace LightningChartLib.WPF.Charting.ChartManager
{
    public class ChartManager : IDisposable
    {
        public ChartManager()
        {
        }

        public string Name { get; set; } = string.Empty;

        /// <summary>Whether the charts' memory is collected as they go; the stand-in only keeps the choice.</summary>
        public bool MemoryGarbageCollecting { get; set; }

        /// <summary>The charts whose ChartManager is this one.</summary>
        public List<LightningChart> Charts { get; } = new List<LightningChart>();

        public void Dispose()
        {
            Charts.Clear();
        }
    }
}
