/*
 * Checks a generated show's CSV text against what was asked for, and writes notes about it.
 * Problems decodes the bytes with Text, parses the CSV and reports a header fault, then one timing
 * fault, then cell faults per column; a bad header or too few rows stops it early. ShortOf and
 * Notes parse the text again on their own and report nothing when it doesn't parse. Notes uses
 * PastTravel and TooFastNote per axis, and takes an optional roomOf callback that maps an axis id
 * to its memory assignment for the length check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace CyreNia.Generate {

    /// <summary>Checks generated CSV text against the axes and row interval asked for: the header, the time column, a number in every cell, and the notes on speed, travel and length.</summary>
    public static class GeneratedShowCheck {

        public const string TimeHeader = "Time (s)";

        /// <summary>Everything wrong with the CSV for these axes, in reading order; none = fits what was asked.</summary>
        public static IList<string> Problems(byte[] csv, IList<GenerateAxis> axes, int intervalMs, CancellationToken token) {
            // A null or empty file gives one problem and is never parsed.
            if (csv == null || csv.Length == 0) {
                return new List<string> { "show.csv is empty" };
            }
            string text = Text(csv);
            return Problems(text, axes, intervalMs, token);
        }

        public static string Text(byte[] csv) {
            if (csv == null) {
                return null;
            }
            // The final true lets a byte-order mark choose the decoding; without a mark the bytes
            // are read as UTF-8.
            using (StreamReader reader = new StreamReader(new MemoryStream(csv), Encoding.UTF8, true)) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>The same checks over CSV text.</summary>
        public static IList<string> Problems(string text, IList<GenerateAxis> axes, int intervalMs, CancellationToken token) {
            List<string> problems = new List<string>();
            Import.MotionFormat format = Import.MotionFileParser.DetectText(text, ',');
            Import.MotionTable table = Import.MotionFileParser.ParseText(text, "show", format, token);
            List<string> cells = Enumerable.Range(0, table.ColumnCount).Select(c => table.HeaderName(c) ?? "").ToList();
            List<string> names = cells.Skip(1).ToList();
            // Any header fault returns at once, because the later checks read columns by header
            // position. Names are compared trimmed and case-blind, so "Pitch" and " pitch " count
            // as a duplicate.
            if (table.HeaderRows.Count == 0 || cells.Count < 2 || !ColumnMatch.SameName(cells[0], TimeHeader)
                || names.Any(n => !axes.Any(a => ColumnMatch.SameName(a.Name, n)))
                || names.GroupBy(n => n.Trim(), StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) {
                problems.Add($"header is {Quoted(cells)}, want 'Time (s)' then one or more of {Quoted(axes.Select(a => a.Name))}, each once");
                return problems;
            }
            if (table.RowCount < 2) {
                problems.Add("the file has fewer than two rows of data");
                return problems;
            }
            // The time unit comes from the time column's header and defaults to seconds, so "Time
            // (s)" reads as seconds.
            Import.FileTiming timing = new Import.FileTiming {
                TimeColumn = 0,
                Units = Import.ImportTiming.UnitsFromHeader(Import.ImportTiming.HeaderCells(table, 0), Import.TimeUnits.Seconds)
            };
            Import.FileTimes times = Import.ImportTiming.Times(table, timing);
            // The else-if chain reports at most one timing fault: an invalid time column first,
            // then the wrong step, then a nonzero start. Step and start pass within 0.5 ms, so a
            // step of 100.3 ms passes for intervalMs 100 but 101 ms is reported.
            if (!times.IsValid) {
                problems.Add(times.Problem == Import.TimeProblem.Uneven
                    ? $"row {times.ProblemRow}: time {Seconds(times.FoundMs)} s is out of step, want a row every {Seconds(intervalMs)} s from 0"
                    : $"row {times.ProblemRow}: the time column has a problem ({times.Problem})");
            } else if (Math.Abs(times.StepMs - intervalMs) > 0.5) {
                problems.Add($"rows are {ShowPrompt.Number(times.StepMs)} ms apart, want {intervalMs} ms");
            } else if (Math.Abs(times.FirstMs) > 0.5) {
                problems.Add($"the first row is at {Seconds(times.FirstMs)} s, want 0");
            }
            for (int c = 1; c < table.ColumnCount; c++) {
                string name = names[c - 1].Trim();
                double[] column = table.Columns[c];
                // A column with unparsable cells reports only their count and first row; a missing
                // value is looked for only when every cell parsed.
                if (table.ErrorCounts[c] > 0) {
                    Import.ImportError first = table.FirstErrors[c];
                    problems.Add($"{name}: {table.ErrorCounts[c]} cells aren't numbers, the first on row {(first != null ? first.Row : 0)}");
                } else {
                    int missing = Array.FindIndex(column, double.IsNaN);
                    if (missing >= 0) {
                        // RowNumbers maps a data index back to the row number to show, so the
                        // message names the file's row and not the position in the column.
                        problems.Add($"{name}: row {table.RowNumbers[missing]} has no value");
                    }
                }
            }
            return problems;
        }

        /// <summary>When csv has fewer than <paramref name="rows"/> rows: what it says, naming where it ends and how many rows are wanted. Null when it is as long as asked or doesn't parse.</summary>
        public static string ShortOf(byte[] csv, int rows, int intervalMs) {
            string text = Text(csv);
            // Null text, empty text or a nonpositive row count means there is nothing to compare,
            // so no message.
            if (string.IsNullOrEmpty(text) || rows <= 0) {
                return null;
            }
            Import.MotionTable table;
            try {
                table = Import.MotionFileParser.ParseText(text, "show", Import.MotionFileParser.DetectText(text, ','), CancellationToken.None);
            } catch (Exception) {
                return null;
            }
            if (table.ColumnCount < 1 || table.RowCount >= rows) {
                return null;
            }
            // The end time is the largest parsed time, not the last row's. For rows 601 at 100 ms
            // the message asks for 0 to 60 s, since (601 - 1) * 100 / 1000 is 60.
            List<double> time = table.Columns[0].Where(t => !double.IsNaN(t)).ToList();
            string ends = time.Count > 0 ? ShowPrompt.Number(time.Max()) + " s" : "no row";
            return string.Format(CultureInfo.InvariantCulture,
                "show.csv ends at {0} with {1} rows; want all {2} rows of the take, from 0 to {3} s", ends, table.RowCount, rows, ShowPrompt.Number((rows - 1) * intervalMs / 1000.0));
        }

        /// <summary>The notes on a show.csv for these axes: moving too fast, going past travel, and being too long for the room an axis is assigned. Empty when the text doesn't parse.</summary>
        public static IList<string> Notes(string text, IList<GenerateAxis> axes, int intervalMs, System.Func<Guid, int> roomOf) {
            List<string> notes = new List<string>();
            Import.MotionTable table;
            try {
                table = Import.MotionFileParser.ParseText(text ?? "", "show", Import.MotionFileParser.DetectText(text ?? "", ','), CancellationToken.None);
            } catch (Exception) {
                return notes;
            }
            List<KeyValuePair<string, int>> running = new List<KeyValuePair<string, int>>();
            foreach (GenerateAxis axis in axes) {
                int column = -1;
                // The loop does not stop at the first match, so if two headers carry the axis
                // name, the later column is checked.
                for (int c = 1; c < table.ColumnCount; c++) {
                    if (string.Equals((table.HeaderName(c) ?? "").Trim(), (axis.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) {
                        column = c;
                    }
                }
                // Axes with no column or with unparsable cells get no notes, since Problems
                // already reports them.
                if (column < 0 || table.ErrorCounts[column] > 0) {
                    continue;
                }
                // Missing cells are dropped before the checks, so speed is judged over the
                // remaining values as if they were consecutive.
                double[] values = table.Columns[column].Where(v => !double.IsNaN(v)).ToArray();
                double? tooFast = Import.ImportChecks.TooFastAtMs(values, intervalMs, axis.TopSpeed);
                if (tooFast != null) {
                    notes.Add(TooFastNote(axis, tooFast.Value));
                }
                string travel = PastTravel(axis, values);
                if (travel != null) {
                    notes.Add(travel);
                }
                if (roomOf != null) {
                    int assignment = roomOf(axis.Id);
                    if (!MotorMemory.FitsAlone(values.Length, assignment)) {
                        running.Add(new KeyValuePair<string, int>(axis.Name, assignment));
                    }
                }
            }
            // Axes that don't fit alone are grouped by their assignment, giving one note per
            // assignment that lists every axis on it and the minutes that assignment holds at this
            // interval.
            foreach (IGrouping<int, KeyValuePair<string, int>> body in running.GroupBy(a => a.Value)) {
                notes.Add(string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.GenerateNoteTooLong,
                    MotorMemory.MinutesAlone(body.Key, intervalMs).ToString("0.0", CultureInfo.CurrentCulture), intervalMs,
                    string.Join(", ", body.Select(a => a.Key))));
            }
            return notes;
        }

        internal static string PastTravel(GenerateAxis axis, IList<double> values) {
            if (axis.Travel == null || values.Count == 0) {
                return null;
            }
            double low = axis.Travel.Item1;
            double high = axis.Travel.Item2;
            // The margin is 0.5% of the travel span, with a floor of 1e-6. For travel 0 to 200 it
            // is 1, so a maximum of 200.8 passes and 201.5 is reported.
            double tolerance = Math.Max(1e-6, (high - low) * 0.005);
            double min = values.Min();
            double max = values.Max();
            double over = max - high;
            double under = low - min;
            if (over <= tolerance && under <= tolerance) {
                return null;
            }
            // Only the larger excursion is named; a tie goes to the maximum.
            double beyond = over >= under ? max : min;
            return string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.GenerateNotePastTravel,
                axis.Name, Shown(beyond), axis.Unit, Shown(low), Shown(high));
        }

        // Shows trim at two decimals so a float-rounding over the end prints as the number asked for.
        private static string Shown(double x) {
            return Math.Round(x, 2).ToString("0.##", CultureInfo.CurrentCulture);
        }

        internal static string TooFastNote(GenerateAxis axis, double atMs) {
            // An axis with no top speed prints 0, and the time is converted from ms to seconds.
            return string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.GenerateNoteTooFast,
                axis.Name, axis.TopSpeed ?? 0, axis.Unit, atMs / 1000.0);
        }

        private static string Seconds(double ms) {
            // Uses the invariant culture with up to three decimals, so 1250 ms prints as "1.25".
            return (ms / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string Quoted(IEnumerable<string> cells) {
            // Wraps each cell in single quotes inside brackets, e.g. ['Time (s)', 'Roll'], so
            // blank or padded names stay visible.
            return "[" + string.Join(", ", cells.Select(c => "'" + c + "'")) + "]";
        }
    }
}
