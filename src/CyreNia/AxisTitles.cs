using System.Globalization;
using CyreNia.Localization;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>
    /// The titles of an axis's scales on the charts: its name, with its unit where it has one.
    /// </summary>
    public static class AxisTitles
    {
        /// <summary>The title of the axis's position scale; empty for no axis.</summary>
        public static string Position(Axis axis)
        {
            return Title(axis, UIStrings.AxisTitlePosition);
        }

        /// <summary>The title of the axis's speed scale; empty for no axis.</summary>
        public static string Speed(Axis axis)
        {
            return Title(axis, UIStrings.AxisTitleSpeed);
        }

        private static string Title(Axis axis, string format)
        {
            if (axis == null)
            {
                return string.Empty;
            }
            string unit = axis.AxisProperties == null ? null : axis.AxisProperties.UnitName;
            return string.IsNullOrWhiteSpace(unit)
                ? axis.Name
                : string.Format(CultureInfo.CurrentCulture, format, axis.Name, unit.Trim());
        }
    }
}
