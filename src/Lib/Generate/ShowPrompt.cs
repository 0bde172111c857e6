using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CyreNia.Generate
{
    /// <summary>
    /// One axis as the model sees it.
    /// </summary>
    public sealed class GenerateAxis
    {
        public GenerateAxis(Guid id, string name, string unit, double min, double max, double? topSpeed,
            int? motorRows = null, Tuple<double, double> travel = null,
            string description = null, string modelMeaning = null)
        {
            // Null becomes "" and the text is trimmed, so Meanings can test Length without a null
            // check.
            Description = (description ?? "").Trim();
            ModelMeaning = (modelMeaning ?? "").Trim();
            Id = id;
            Name = name;
            Unit = unit;
            Min = min;
            Max = max;
            TopSpeed = topSpeed;
            MotorRows = motorRows;
            Travel = travel;
        }

        /// <summary>The axis's travel as the rigged model has it, or null when there is no model, or the model has nothing for it.</summary>
        public Tuple<double, double> Travel { get; private set; }

        /// <summary>What the user wrote about this axis, or "" when they wrote nothing.</summary>
        public string Description { get; private set; }

        /// <summary>What the model builder said about it, or "" when there is nothing.</summary>
        public string ModelMeaning { get; private set; }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public string Unit { get; private set; }

        public double Min { get; private set; }

        public double Max { get; private set; }

        /// <summary>Units per second, when the axis has a designed top speed; null when it has none.</summary>
        public double? TopSpeed { get; private set; }

        /// <summary>The motor's memory for this axis, in points, or null when it is not known.</summary>
        public int? MotorRows { get; private set; }

        public static int MotorRowsOf(CyreNia.Model.Axis axis)
        {
            return MotorMemory.MaxPointsAlone(
                MotorMemory.RoomOf(axis));
        }

        /// <summary>
        /// One axis for a request: the default range, or, when the rigged model has travel for the axis, that travel widened to cover the take.
        /// </summary>
        public static GenerateAxis Of(CyreNia.Model.Axis axis, Tuple<double, double> defaultRange,
            IList<double> take, ShowModelInfo model)
        {
            // A null model gives no travel and no meaning. The axis then keeps the default range.
            if (axis == null) throw new ArgumentNullException("axis");
            var travel = model == null ? null : model.TravelOf(axis.Id);
            // Without travel from the model, the default range is used as given and the take is
            // ignored.
            var shown = defaultRange;
            // With a model, the range is the model's travel widened to cover what was taken.
            if (travel != null)
            {
                var low = travel.Item1;
                var high = travel.Item2;
                // NaN samples are dropped because Math.Min and Math.Max return NaN when either
                // argument is NaN, which would turn the whole range into NaN. A null take counts
                // as an empty one.
                var taken = take != null ? take.Where(v => !double.IsNaN(v)).ToList() : new List<double>();
                if (taken.Count > 0)
                {
                    // This only widens the travel, never narrows it. For example, travel (0, 100)
                    // with a take of [-5, 40, 120] shows as -5 to 120.
                    low = Math.Min(low, taken.Min());
                    high = Math.Max(high, taken.Max());
                }
                shown = Tuple.Create(low, high);
            }
            var unit = axis.AxisProperties?.UnitName;
            // With no axis properties, the top speed is null and the table shows it as "not
            // known".
            var topSpeed = axis.AxisProperties == null
                ? (double?)null
                : CyreNia.Import.ImportChecks.SpeedLimit(axis.AxisProperties.PositionMultiple);
            return new GenerateAxis(
                axis.Id,
                axis.Name,
                string.IsNullOrWhiteSpace(unit) ? "units" : unit.Trim(),
                shown.Item1,
                shown.Item2,
                topSpeed,
                MotorRowsOf(axis),
                travel,
                axis.Description,
                model == null ? null : model.MeaningOf(axis.Id));
        }
    }

    /// <summary>
    /// The text the model gets with its requests: the fixed system prompt and the messages built around each request.
    /// </summary>
    public static class ShowPrompt
    {
        private const string Resource = "CyreNia.Generate.SystemPrompt.md";

        public const int DefaultIntervalMs = 100;

        /// <summary>The instruction that points the model at the attached takes as the current show.</summary>
        public const string GoBackToTakes =
            "Current version: the takes I attached as current_takes.csv, not the last one you saved. Use them, exactly as attached, as the current show for this request.";

        public static string System { get { return PromptResource.Load(Resource); } }

        /// <summary>A request on its own, at the default interval, with nothing earlier and nothing attached.</summary>
        public static string Request(IList<GenerateAxis> axes, string request)
        {
            // Nothing earlier, no takes, no script and no files are sent, so only the axes,
            // interval and request appear.
            return FirstMessage(axes, DefaultIntervalMs, null, null, false, request, null, null);
        }

        /// <summary>
        /// A whole request as one message: the axes, the interval, the rigged model and what each axis means, the earlier requests of the conversation, what is attached, and then the request.
        /// </summary>
        public static string FirstMessage(IList<GenerateAxis> axes, int intervalMs, IList<CyreNia.Model.AiHistoryEntry> earlier, IList<string> takes, bool script, string request, IList<AttachedFile> files = null, string model = null)
        {
            var lines = new List<string>();
            lines.Add("Axes:");
            lines.Add("");
            lines.AddRange(AxesTable(axes));
            // For example, 100 ms gives "0.1" and 25 ms gives "0.025".
            var seconds = Number(intervalMs / 1000.0);
            lines.Add("Interval: " + seconds + " s (a row every " + seconds + " s; for check_show: interval = " + seconds + ")");
            if (!string.IsNullOrWhiteSpace(model))
            {
                lines.Add("");
                // CRLF is turned into LF so that the whole message uses only "\n", matching the
                // join below.
                lines.Add(model.Replace("\r\n", "\n"));
            }
            var meanings = Meanings(axes);
            if (meanings != null)
            {
                lines.Add("");
                lines.Add(meanings);
            }
            if (earlier != null && earlier.Count > 0)
            {
                lines.Add("");
                lines.Add("Earlier in this conversation:");
                for (var i = 0; i < earlier.Count; i++)
                {
                    // Earlier requests are numbered from 1, in the order given.
                    lines.Add((i + 1) + ". Request: \"" + OneLine(earlier[i].Request) + "\"");
                    lines.Add("   Result: " + (string.IsNullOrWhiteSpace(earlier[i].Summary) ? "not recorded" : OneLine(earlier[i].Summary)));
                }
            }
            var carried = new List<string>();
            if (takes != null)
            {
                // A null list means no current_takes.csv is attached. An empty list means every
                // axis has a take. Otherwise the list names the axes that have no take yet.
                carried.Add(takes.Count == 0
                    ? "- current_takes.csv: the current show's takes, in the format above."
                    : "- current_takes.csv: the current show's takes, in the format above, without " + Names(takes) + ", which " + (takes.Count == 1 ? "has" : "have") + " no take yet.");
            }
            if (script) carried.Add("- previous_show.py: the script that made the show.");
            // Any further files go after that, in the order they were given.
            if (files != null) carried.AddRange(files.Select(AttachedLine));
            if (carried.Count > 0)
            {
                lines.Add("");
                lines.Add("Attached:");
                lines.AddRange(carried);
            }
            lines.Add("");
            lines.Add("Request: " + OneLine(request));
            // The lines are joined with "\n" alone, with no trailing newline.
            return string.Join("\n", lines);
        }

        /// <summary>The axes as one markdown table, followed, when asked, by the line for check_show.</summary>
        internal static List<string> AxesTable(IList<GenerateAxis> axes, bool checkLine = true)
        {
            var lines = new List<string>();
            lines.Add("| Axis | Unit | Default range | Top speed | Motor holds |");
            lines.Add("|---|---|---|---|---|");
            foreach (var axis in axes)
            {
                var speed = axis.TopSpeed.HasValue
                    ? Number(axis.TopSpeed.Value) + " " + axis.Unit + "/s"
                    : "not known";
                var hold = axis.MotorRows.HasValue
                    ? axis.MotorRows.Value.ToString(CultureInfo.InvariantCulture) + " rows"
                    : "not known";
                lines.Add("| " + axis.Name + " | " + axis.Unit + " | " + Number(axis.Min) + " to " + Number(axis.Max)
                          + " | " + speed + " | " + hold + " |");
            }
            // With checkLine false, the table ends without the check_show line and the blank line
            // before it.
            if (!checkLine) return lines;
            lines.Add("");
            lines.Add(AxesLine(axes));
            return lines;
        }

        /// <summary>The current state of the model: the axes table, the rigged model and what each axis means.</summary>
        internal static string ModelState(IList<GenerateAxis> axes, string model)
        {
            // When Meanings returns null, concatenation adds nothing. The text then ends with the
            // two newlines, and a null model adds nothing either.
            return string.Join("\n", AxesTable(axes))
                   + "\n\n"
                   + (model ?? "").Replace("\r\n", "\n")
                   + "\n\n"
                   + Meanings(axes);
        }

        /// <summary>
        /// The note that tells the model the rigged model has changed, with the axes as they are now.
        /// </summary>
        public static string ModelChanged(IList<GenerateAxis> axes, string model)
        {
            var lines = new List<string>();
            lines.Add("The rigged model has changed since I last told you, so each axis's default range and what it moves may have too. Axes now:");
            lines.Add("");
            lines.AddRange(AxesTable(axes));
            lines.Add("");
            // The fallback sentence goes in only when the model text is null or whitespace.
            lines.Add(string.IsNullOrWhiteSpace(model) ? "There is no rigged model now: each axis's default range is the one above." : model.Replace("\r\n", "\n"));
            var meanings = Meanings(axes);
            if (meanings != null)
            {
                lines.Add("");
                lines.Add(meanings);
            }
            return string.Join("\n", lines);
        }

        /// <summary>What each axis is meant to do, one line an axis: the user's words first, then the model builder's after "From the model:"; null when neither said anything of any axis.</summary>
        internal static string Meanings(IList<GenerateAxis> axes)
        {
            var meaning = axes.Where(a => a.Description.Length > 0 || a.ModelMeaning.Length > 0).ToList();
            if (meaning.Count == 0) return null;
            var anyModel = meaning.Any(a => a.ModelMeaning.Length > 0);
            var lines = new List<string>();
            // The longer header, which gives the user's words priority, is only used when at least
            // one axis has words from the model builder.
            lines.Add(anyModel
                ? "What each axis means (the user's own words, then the model builder's after \"From the model:\"; where they differ, the user's win; left and right are the model's own):"
                : "What each axis means, in the user's own words:");
            foreach (var axis in meaning)
            {
                // The user's words first, the model builder's after, labelled.
                var line = OneLine(axis.Description);
                // The user's trailing periods are trimmed so the joined text never reads "..". For
                // example, "Lifts the lid." becomes "Lifts the lid. From the model: ...".
                if (axis.ModelMeaning.Length > 0) line = (line.Length > 0 ? line.TrimEnd('.') + ". " : "") + "From the model: " + OneLine(axis.ModelMeaning);
                lines.Add("- " + axis.Name + ": " + line);
            }
            return string.Join("\n", lines);
        }

        /// <summary>A later request within a generator's conversation.</summary>
        public static string FollowUp(string request) { return FollowUp(request, null); }

        /// <summary>A later request, led by an instruction saying which show is current.</summary>
        public static string FollowUp(string request, string goBack) { return FollowUp(request, goBack, null); }

        /// <summary>A later request with the files attached to it.</summary>
        public static string FollowUp(string request, string goBack, IList<AttachedFile> files) { return FollowUp(request, goBack, files, null); }

        /// <summary>A later request with the current state of the model, when there is one to send.</summary>
        public static string FollowUp(string request, string goBack, IList<AttachedFile> files, string modelNow)
        {
            var text = new StringBuilder();
            // This instruction always comes first, ahead of the model state and the attachments.
            if (goBack != null) text.Append(goBack).Append('\n');
            // A blank line separates the model state from the instruction above it. When there is
            // no instruction, nothing is added before the model state.
            if (modelNow != null) text.Append(goBack != null ? "\n" : "").Append(modelNow).Append("\n\n");
            if (files != null && files.Count > 0)
            {
                text.Append("Attached:\n");
                foreach (var attached in files) text.Append(AttachedLine(attached)).Append('\n');
                text.Append('\n');
            }
            return text.Append("Request: ").Append(OneLine(request)).ToString();
        }

        /// <summary>The axes as a Python list for check_show.</summary>
        internal static string AxesLine(IList<GenerateAxis> axes)
        {
            var entries = string.Join(", ", axes.Select(a =>
                "(\"" + PythonText(a.Name) + "\", "
                + Number(a.Min) + ", "
                + Number(a.Max) + ", "
                + (a.TopSpeed.HasValue ? Number(a.TopSpeed.Value) : "float(\"inf\")") + ", "
                + (a.MotorRows.HasValue ? a.MotorRows.Value.ToString(CultureInfo.InvariantCulture) : "float(\"inf\")") + ")"));
            return "For check_show: AXES = [" + entries + "]";
        }

        /// <summary>One line of the attached list, saying what the file is.</summary>
        internal static string AttachedLine(AttachedFile file)
        {
            switch (file.Kind)
            {
                case AttachedKind.Picture:
                    return Seen(file, "a picture");
                case AttachedKind.DrawingPicture:
                    return Seen(file, "a picture of the same drawing, for you to look at");
                case AttachedKind.DrawingPoints:
                    return InContainer(file, "the drawing's lines as Contours flattened them: stroke, closed, x, y in the SVG's units (y down)");
                case AttachedKind.Animation:
                    // The ".glb" check ignores case.
                    return InContainer(file, file.Name.EndsWith(".glb", StringComparison.OrdinalIgnoreCase) ? "a glTF (GLB) animation" : "a glTF animation");
                case AttachedKind.MotionCapture:
                    return InContainer(file, "a BVH motion capture");
                // Every kind not listed above is described as an OBJ path.
                default:
                    return InContainer(file, "an OBJ path");
            }
        }

        private static string Seen(AttachedFile file, string note)
        {
            return string.Format(CultureInfo.InvariantCulture, "- {0}: {1}, {2} x {3} px. You can see it, and it is in the container.",
                file.Name, note, file.Width, file.Height);
        }

        private static string InContainer(AttachedFile file, string note)
        {
            return string.Format(CultureInfo.InvariantCulture, "- {0}: {1}, in the container.", file.Name, note);
        }

        /// <summary>
        /// The instruction that points the model at the show it saved for an earlier request, naming how many times that request was asked when more than once.
        /// </summary>
        public static string GoBackTo(string request, int asked)
        {
            return "Current version: the one you saved for my request \"" + OneLine(request) + "\""
                   + (asked > 1 ? " (the " + Ordinal(asked) + " time I asked it)" : "")
                   + ", not the last one you saved. Use it, exactly as you saved it, as the current show for this request.";
        }

        private static string Ordinal(int n)
        {
            // 11, 12 and 13 (and 111, 212 and so on) take "th" despite their last digit. So 2
            // gives "2nd", 12 gives "12th" and 22 gives "22nd".
            var suffix = n % 100 >= 11 && n % 100 <= 13 ? "th"
                : n % 10 == 1 ? "st"
                : n % 10 == 2 ? "nd"
                : n % 10 == 3 ? "rd"
                : "th";
            return n.ToString(CultureInfo.InvariantCulture) + suffix;
        }

        /// <summary>The follow-up message when a written show.csv cannot be imported.</summary>
        public static string FixUp(IEnumerable<string> problems)
        {
            return "Contours checked show.csv and can't import it as it is:\n"
                   + string.Join("\n", problems.Select(p => "- " + p))
                   + "\n\nFix your script, save $OUTPUT_DIR/show.csv again, check it, and reply with the JSON again.";
        }

        /// <summary>A number the way a person writes one in a line of Python: "480", "0.025"; never an exponent.</summary>
        internal static string Number(double value)
        {
            // This rounds to at most six decimals in the invariant culture, so the decimal point
            // is always "." whatever the locale. For example, 0.025 gives "0.025", 480.0 gives
            // "480", and 0.0000001 gives "0".
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>Text made safe to write inside double quotes in Python.</summary>
        private static string PythonText(string text)
        {
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // added in front of each quote would be doubled too.
            return (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>Free text, made safe to put on one line of a prompt.</summary>
        internal static string OneLine(string text)
        {
            // Blank lines are dropped and each piece is trimmed, so "a\r\n\r\n b " becomes "a b"
            // and null becomes "". Only CR and LF are treated as line breaks.
            return string.Join(" ", (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0));
        }

        /// <summary>Names joined by commas, with "and" before the last.</summary>
        internal static string Names(IList<string> names)
        {
            // An empty list would index names[-1] and throw. The caller here only passes a list
            // after checking that its count is not zero. Two names give "a and b", and three give
            // "a, b and c".
            if (names.Count == 1) return names[0];
            return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        }
    }
}
