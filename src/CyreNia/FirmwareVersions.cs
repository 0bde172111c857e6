using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyreNia
{
    /// <summary>
    /// Firmware versions as motors and the embedded firmware give them ("3.20", "V3.2.1"): numbers
    /// separated by dots, compared number by number.
    /// </summary>
    public static class FirmwareVersions
    {
        private static readonly Regex Numbers = new Regex(@"\d+(?:\.\d+)*", RegexOptions.CultureInvariant);

        /// <summary>
        /// Whether the motor's version is older than ours; null when either has no version in it.
        /// </summary>
        public static bool? IsOlder(string motor, string ours)
        {
            int[] theirs = Parse(motor);
            int[] mine = Parse(ours);
            if (theirs == null || mine == null)
            {
                return null;
            }
            for (int i = 0; i < Math.Max(theirs.Length, mine.Length); i++)
            {
                int a = i < theirs.Length ? theirs[i] : 0;
                int b = i < mine.Length ? mine[i] : 0;
                if (a != b)
                {
                    return a < b;
                }
            }
            return false;
        }

        private static int[] Parse(string version)
        {
            Match found = version == null ? Match.Empty : Numbers.Match(version);
            if (!found.Success)
            {
                return null;
            }
            int[] parts = found.Value.Split('.')
                .Select(p => { int n; return int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : -1; })
                .ToArray();
            return parts.Any(n => n < 0) ? null : parts;
        }
    }
}
