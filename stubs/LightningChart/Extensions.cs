// Stand-in for LightningChart (LightningChartLib.WPF.Charting.Extensions, Arction's chart renderer); not the real
// library. Written from how Contours calls it: the device-independent-unit to pixel conversion.
namespace LightningChartLib.WPF.Charting.Extensions
{
    public static class DpiExtensions
    {
        /// <summary>Pixels per device-independent unit, as the last chart drawn found it (1 until then).</summary>
        internal static double Scale { get; set; } = 1;

        /// <summary>Device-independent units to pixels, along the given direction.</summary>
        public static float DipToPx(this float dips, bool horizontal)
        {
            // The horizontal flag is ignored: one scale serves both directions.
            return (float)(dips * Scale);
        }
    }
}
