using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace CyreNia.Generate.ModelBuilder
{
    /// <summary>A mate drive of the assembly: its range, the axes that drive it, and the parts it moves.</summary>
    public sealed class MateDriveSummary
    {
        public MateDriveSummary(string key, string name, string type, bool isAngle, double minimum, double maximum,
                                double offset, IList<KeyValuePair<string, double>> axes, IList<string> movedKeys)
        {
            Key = key ?? "";
            // A blank or whitespace name falls back to the key. Any other name is trimmed.
            Name = string.IsNullOrWhiteSpace(name) ? Key : name.Trim();
            Type = type ?? "";
            IsAngle = isAngle;
            Minimum = minimum;
            Maximum = maximum;
            Offset = offset;
            // Null lists become empty ones, so callers can enumerate Axes and MovedKeys without
            // null checks.
            Axes = axes ?? new List<KeyValuePair<string, double>>();
            MovedKeys = movedKeys ?? new List<string>();
        }

        /// <summary>The mate's own key.</summary>
        public string Key
        {
            get;
            private set;
        }

        /// <summary>The mate's name. Equal to <see cref="Key"/> when the mate has no name.</summary>
        public string Name
        {
            get;
            private set;
        }

        public string Type
        {
            get;
            private set;
        }

        /// <summary>True when the values are in degrees.</summary>
        public bool IsAngle
        {
            get;
            private set;
        }

        public double Minimum
        {
            get;
            private set;
        }

        public double Maximum
        {
            get;
            private set;
        }

        public double Offset
        {
            get;
            private set;
        }

        /// <summary>Axis keys that drive this mate, with their scale.</summary>
        public IList<KeyValuePair<string, double>> Axes
        {
            get;
            private set;
        }

        /// <summary>Parts (and sub-assemblies) this mate moves.</summary>
        public IList<string> MovedKeys
        {
            get;
            private set;
        }

        /// <summary>
        /// Degrees for angle mates, millimetres for the rest. Minimum, Maximum and Offset are read
        /// in this unit.
        /// </summary>
        public string Unit
        {
            get
            {
                return IsAngle ? "deg" : "mm";
            }
        }
    }

    /// <summary>A limit mate: the range the assembly allows between two parts, and its value as the
    /// model is posed.</summary>
    public sealed class LimitMateSummary
    {
        /// <summary>
        /// Key and Type become "" when null, so the JSON and text never print a null mate key.
        /// </summary>
        public LimitMateSummary(string key, string type, bool isAngle, double minimum, double maximum, double now,
                                string partA, string partB)
        {
            Key = key ?? "";
            Type = type ?? "";
            IsAngle = isAngle;
            Minimum = minimum;
            Maximum = maximum;
            Now = now;
            // PartA and PartB are not defaulted and may be null. The output then shows null in
            // JSON or "the assembly" in text.
            PartA = partA;
            PartB = partB;
        }

        public string Key
        {
            get;
            private set;
        }

        public string Type
        {
            get;
            private set;
        }

        public bool IsAngle
        {
            get;
            private set;
        }

        public double Minimum
        {
            get;
            private set;
        }

        public double Maximum
        {
            get;
            private set;
        }

        /// <summary>Its value as the model is posed.</summary>
        public double Now
        {
            get;
            private set;
        }

        /// <summary>The two parts (and sub-assemblies) it stops between, as relation keys.</summary>
        public string PartA
        {
            get;
            private set;
        }

        public string PartB
        {
            get;
            private set;
        }

        public string Unit
        {
            get
            {
                return IsAngle ? "deg" : "mm";
            }
        }
    }

    /// <summary>The model's SolidWorks mates: the drives that move parts when the mates are in use,
    /// or the limits between parts when they are not.</summary>
    public sealed class ModelMates
    {
        /// <summary>
        /// Drives are reported only when the mates are in use, so InUse starts true and Limits
        /// stays empty.
        /// </summary>
        public ModelMates(int count, IList<MateDriveSummary> drives)
        {
            Count = count;
            Drives = drives ?? new List<MateDriveSummary>();
            Limits = new List<LimitMateSummary>();
            InUse = true;
        }

        /// <summary>
        /// InUse is left at its default of false. This constructor is reached only through
        /// NotInUse.
        /// </summary>
        private ModelMates(int count, IList<LimitMateSummary> limits)
        {
            Count = count;
            Drives = new List<MateDriveSummary>();
            Limits = limits ?? new List<LimitMateSummary>();
        }

        /// <summary>The mates file is beside the model but the rig doesn't use it; only its limit
        /// mates are reported.</summary>
        public static ModelMates NotInUse(int count, IList<LimitMateSummary> limits)
        {
            return new ModelMates(count, limits);
        }

        /// <summary>False when the rig doesn't use the assembly's mates.</summary>
        public bool InUse
        {
            get;
            private set;
        }

        /// <summary>Every mate in the file.</summary>
        public int Count
        {
            get;
            private set;
        }

        public IList<MateDriveSummary> Drives
        {
            get;
            private set;
        }

        /// <summary>Limit mates, only when the mates are not in use.</summary>
        public IList<LimitMateSummary> Limits
        {
            get;
            private set;
        }

        /// <summary>The mate drive that moves the part this key names, or null when none does.</summary>
        public MateDriveSummary MoverOf(string key)
        {
            // When several drives move the same key, the first drive in list order wins.
            return Drives.FirstOrDefault(d => d.MovedKeys.Contains(key));
        }

        /// <summary>The facts for rig.json's "modelMates": the drives with the parts they move as this
        /// rig's ids, or the limits with the parts they stop between.</summary>
        public JsonObject ToJson(IDictionary<string, int> idOf)
        {
            // The two shapes carry different keys: "limits" when not in use, "drives" when in use,
            // never both.
            if (!InUse)
            {
                return new JsonObject
                {
                    ["inUse"] = false,
                    ["count"] = Count,
                    ["limits"] = new JsonArray(Limits.Select(l => (JsonNode)new JsonObject
                    {
                        ["mate"] = l.Key,
                        ["type"] = l.Type,
                        ["unit"] = l.Unit,
                        ["range"] = new JsonArray(Limit(l.Minimum), Limit(l.Maximum)),
                        ["now"] = Limit(l.Now),
                        ["between"] = new JsonArray(IdOf(l.PartA, idOf), IdOf(l.PartB, idOf))
                    }).ToArray())
                };
            }

            return new JsonObject
            {
                ["inUse"] = true,
                ["count"] = Count,
                ["drives"] = new JsonArray(Drives.Select(d => (JsonNode)new JsonObject
                {
                    ["name"] = d.Name,
                    ["mate"] = d.Key,
                    ["type"] = d.Type,
                    ["unit"] = d.Unit,
                    ["range"] = new JsonArray(Limit(d.Minimum), Limit(d.Maximum)),
                    ["offset"] = Math.Round(d.Offset, 4),
                    ["axes"] = new JsonArray(d.Axes.Select(a => (JsonNode)new JsonObject
                    {
                        // Scale keeps 6 decimals, finer than the ranges, because a small ratio
                        // such as 0.0025 would lose its meaning at 4.
                        ["axis"] = a.Key,
                        ["scale"] = Math.Round(a.Value, 6)
                    }).ToArray()),
                    ["moves"] = new JsonArray(Ids(d, idOf).Select(i => (JsonNode)i).ToArray())
                }).ToArray())
            };
        }

        /// <summary>The same facts as <see cref="ToJson"/>, as text.</summary>
        public string Text(IDictionary<string, int> idOf)
        {
            if (!InUse)
            {
                return LimitsText(idOf);
            }

            var lines = new List<string>
            {
                string.Format(Inv,
                    "The assembly's SolidWorks mates are in use too ({0} mates). Contours solves them with your rig: they hold the parts they join, and these mate drives move them. You can't change the mates or their ranges, but you can set what drives each mate drive in rig.json's mateDrives:",
                    Count)
            };
            foreach (var d in Drives)
            {
                // "no range" is used only when both ends are infinite. A range open at one end
                // still prints both ends.
                var range = double.IsInfinity(d.Minimum) && double.IsInfinity(d.Maximum)
                    ? "no range"
                    : SceneSummary.Num(d.Minimum, 2) + " to " + SceneSummary.Num(d.Maximum, 2) + " " + d.Unit;
                var what = d.Axes.Count == 0
                    ? "no axis: free within its range"
                    : "driven by " + string.Join(" + ", d.Axes.Select(a => a.Key + " x " + SceneSummary.Num(a.Value, 4)));
                // An offset is printed only when axes drive the mate, and only when it is above
                // 1e-9, so rounding noise does not show as "offset 0".
                if (d.Axes.Count > 0 && Math.Abs(d.Offset) > 1e-9)
                {
                    what += ", offset " + SceneSummary.Num(d.Offset, 3);
                }

                // Uses the same filtered, sorted ids as ToJson so the text and the JSON name the
                // same parts.
                var moves = Ids(d, idOf);
                lines.Add(string.Format(Inv, "- {0}{1} ({2}, {3}; {4}): moves {5}",
                    d.Name, d.Name != d.Key ? " (mate " + d.Key + ")" : "", d.Type, range, what,
                    moves.Count > 0 ? "parts " + string.Join(", ", moves) : "no part"));
            }

            lines.Add(
                "A part a mate drive moves can't be in a body of yours. Rig only what the mates leave out, and don't add a joint that repeats a mate: the two fight.");
            lines.Add(
                "The user can turn the mates off in the Model window's Mates card (\"Use the assembly's mates\"); then the whole rig is yours to make.");
            // Lines are joined with "\n" rather than the platform newline, so the text is the same
            // on every system.
            return string.Join("\n", lines);
        }

        private string LimitsText(IDictionary<string, int> idOf)
        {
            var lines = new List<string>
            {
                string.Format(Inv,
                    "The assembly's SolidWorks mates file is beside the model ({0} mates), but the rig doesn't use it, so the rig is yours to make. Its limit mates measure the real assembly: the range each allows, and its value now, as the model is posed. Use them for an actuator's stroke or a joint's range:",
                    Count)
            };
            foreach (var l in Limits)
            {
                var range = double.IsInfinity(l.Minimum) && double.IsInfinity(l.Maximum)
                    ? "no range"
                    : SceneSummary.Num(l.Minimum, 3) + " to " + SceneSummary.Num(l.Maximum, 3) + " " + l.Unit;
                lines.Add(string.Format(Inv, "- {0} ({1}, {2}, now {3} {4}): between {5} and {6}",
                    l.Key, l.Type, range, SceneSummary.Num(l.Now, 3), l.Unit, PartText(l.PartA, idOf), PartText(l.PartB, idOf)));
            }

            return string.Join("\n", lines);
        }

        /// <summary>The id of a mate's part, or null when it has none.</summary>
        private static JsonNode IdOf(string key, IDictionary<string, int> idOf)
        {
            // A null key and a key missing from idOf both give JSON null, so "between" always
            // holds two entries.
            return key != null && idOf.TryGetValue(key, out var id) ? JsonValue.Create(id) : null;
        }

        private static string PartText(string key, IDictionary<string, int> idOf)
        {
            // A null or unknown key is reported as the assembly itself rather than as a part.
            return key != null && idOf.TryGetValue(key, out var id)
                ? "part " + id.ToString(Inv)
                : "the assembly";
        }

        private static List<int> Ids(MateDriveSummary d, IDictionary<string, int> idOf)
        {
            // Moved keys with no id in this rig are dropped, and the ids are sorted ascending so
            // the output stays in a stable order. Duplicate keys give duplicate ids.
            return d.MovedKeys.Where(idOf.ContainsKey).Select(k => idOf[k]).OrderBy(i => i).ToList();
        }

        private static JsonNode Limit(double v)
        {
            // JSON has no number for infinity or NaN, so an open or undefined end becomes null.
            // Finite values are rounded to 4 decimals, e.g. 12.345678 becomes 12.3457.
            return double.IsInfinity(v) || double.IsNaN(v) ? (JsonNode)null : Math.Round(v, 4);
        }

        /// <summary>
        /// Numbers and counts are formatted with the invariant culture so the decimal separator is
        /// always '.' whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
