using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalaSoft.MvvmLight;
using CyreNia.Import;
using CyreNia.Localization;

namespace CyreNia.ViewModel.Import
{
    /// <summary>
    /// One motion file inside the import window, and every editable part of the reading: which
    /// column holds the time, the time per sample, the format, and when it starts.
    ///
    /// Created and owned by <see cref="ImportViewModel"/>, which recomputes everything when the
    /// reading changes. The view binds to it directly.
    /// </summary>
    public class ImportFileViewModel : ObservableObject
    {
        private readonly ImportViewModel owner;

        #region Reading

        /// <summary>
        /// The parsed file. A different file or a different reading gives back a different one.
        /// </summary>
        public MotionTable Table { get { return table; } }
        private MotionTable table;

        /// <summary>Whether this file has the editor open right now.</summary>
        public bool IsSelected
        {
            get { return isSelected; }
            internal set { Set(ref isSelected, value); }
        }
        private bool isSelected;

        /// <summary>What is worked out about where its times are, and when it starts.</summary>
        internal FileTiming Timing { get; private set; }

        public string Name { get { return table.Name; } }

        /// <summary>The rows, as the list box shows them.</summary>
        public string RowsText { get { return string.Format(CultureInfo.CurrentCulture, UIStrings.ImportRows, table.RowCount); } }

        #endregion

        #region The format

        public IList<Choice<char>> DelimiterChoices { get { return Delimiters.All; } }

        public Choice<char> Delimiter
        {
            // Null when the table's delimiter is not one of the offered choices.
            get { return Delimiters.All.FirstOrDefault(d => d.Value == table.Format.Delimiter); }
            set
            {
                if (value == null || value.Value == table.Format.Delimiter) { return; }
                // The current table's format is not changed in place. A changed format only takes
                // effect through the owner's reread.
                MotionFormat format = table.Format.Clone();
                format.Delimiter = value.Value;
                format.DelimiterDetected = true;

                // Switching to commas as the delimiter switches the decimal comma off, since decimal
                // commas and comma delimiters cannot share a line.
                if (value.Value == ',') { format.DecimalComma = false; }

                owner.Reread(this, format);
            }
        }

        public IList<Choice<bool>> DecimalChoices { get { return DecimalChoiceList; } }

        public Choice<bool> Decimal
        {
            // First cannot fail: the two choices cover both values of DecimalComma.
            get { return DecimalChoiceList.First(c => c.Value == table.Format.DecimalComma); }
            set
            {
                if (value == null || value.Value == table.Format.DecimalComma) { return; }
                MotionFormat format = table.Format.Clone();
                format.DecimalComma = value.Value;
                owner.Reread(this, format);
            }
        }

        /// <summary>Decimal commas and the comma as delimiter cannot share a line.</summary>
        public bool CanChooseDecimal { get { return table.Format.Delimiter != ','; } }

        /// <summary>0 up to 10.</summary>
        public IList<int> HeaderRowChoices { get { return Enumerable.Range(0, 11).ToList(); } }

        public int HeaderRows
        {
            get { return table.Format.HeaderRows; }
            set
            {
                // Negative counts are ignored. Values above the 10 offered in HeaderRowChoices are
                // still accepted here.
                if (value == table.Format.HeaderRows || value < 0) { return; }
                MotionFormat format = table.Format.Clone();
                format.HeaderRows = value;
                owner.Reread(this, format);
            }
        }

        public string EncodingName { get { return table.Format.EncodingName; } }

        /// <summary>The first few lines exactly as they are in the file, numbers included.</summary>
        public IReadOnlyList<RawRow> FirstRows { get { return table.FirstRows; } }

        #endregion

        #region Time

        /// <summary>One tag for every column, as the rows show it: which one is the time column.</summary>
        public IList<string> ColumnTags
        {
            get
            {
                // Columns are numbered from 1 for display, while column indexes start at 0.
                return Enumerable.Range(0, table.ColumnCount)
                    .Select(c => string.Format(CultureInfo.CurrentCulture, UIStrings.ImportTimeColumnN, c + 1) + " · "
                        + (c == Timing.TimeColumn ? UIStrings.ImportTagTime : UIStrings.ImportTagValue))
                    .ToList();
            }
        }

        /// <summary>
        /// How many header rows the file has and where the data starts, or that there is no header.
        /// </summary>
        public string HeaderNote
        {
            get
            {
                // Also guards RowNumbers[0] below, which needs at least one data row.
                if (table.RowCount == 0) { return UIStrings.ImportNoDataRows; }
                if (table.Format.HeaderRows == 0) { return string.Format(CultureInfo.CurrentCulture, UIStrings.ImportNoHeader, table.RowNumbers[0]); }
                return string.Format(CultureInfo.CurrentCulture, UIStrings.ImportHeaderNote,
                    table.Format.HeaderRows, table.RowNumbers[0]);
            }
        }

        /// <summary>How many cells would not read as a number.</summary>
        public int ErrorCount { get { return table.ErrorCounts.Sum(); } }

        public IList<Choice<int>> TimeColumnChoices { get { return timeColumnChoices; } }
        private List<Choice<int>> timeColumnChoices;

        public Choice<int> TimeColumn
        {
            // Falls back to the last choice, which is always the "no time column" entry (-1),
            // because SetTable appends it after the columns.
            get { return timeColumnChoices.FirstOrDefault(c => c.Value == Timing.TimeColumn) ?? timeColumnChoices.Last(); }
            set
            {
                if (value == null || value.Value == Timing.TimeColumn) { return; }
                // The timing is changed directly, without a reread: the time column only affects
                // how times are worked out, not how the file is parsed.
                Timing.TimeColumn = value.Value;
                RaiseTimeColumnChanged();
                owner.FileTimingChanged(this, TiedField.TimeColumn);
            }
        }

        /// <summary>Units of the time column. Only shown when there is one.</summary>
        public IList<Choice<TimeUnits>> UnitsChoices { get { return UnitChoices; } }

        internal static readonly Choice<TimeUnits>[] UnitChoices =
        {
            new Choice<TimeUnits>(TimeUnits.Seconds, UIStrings.ImportUnitsSeconds),
            new Choice<TimeUnits>(TimeUnits.Milliseconds, UIStrings.ImportUnitsMilliseconds),
            new Choice<TimeUnits>(TimeUnits.Frames, UIStrings.ImportUnitsFrames)
        };

        public Choice<TimeUnits> Units
        {
            get { return UnitChoices.First(c => c.Value == Timing.Units); }
            set
            {
                if (value == null || value.Value == Timing.Units) { return; }
                Timing.Units = value.Value;
                RaisePropertyChanged("Units");
                RaisePropertyChanged("ShowsFrameRate");
                owner.FileTimingChanged(this, TiedField.Units);
            }
        }

        /// <summary>Frames per second, when the times are counted in frames.</summary>
        public double FrameRate
        {
            get { return Timing.FrameRate; }
            set
            {
                // Zero and negative rates are ignored; a frame length comes from a positive rate.
                if (value.Equals(Timing.FrameRate) || value <= 0) { return; }
                Timing.FrameRate = value;
                RaisePropertyChanged("FrameRate");
                // Reported as Units, so tied files take the frame rate whenever they take the
                // units.
                owner.FileTimingChanged(this, TiedField.Units);
            }
        }

        /// <summary>Milliseconds per sample, when there is no time column.</summary>
        public double IntervalMs
        {
            get { return Timing.IntervalMs; }
            set
            {
                // Zero and negative intervals are ignored.
                if (value.Equals(Timing.IntervalMs) || value <= 0) { return; }
                Timing.IntervalMs = value;
                RaisePropertyChanged("IntervalMs");
                // Reported as TimeColumn, not a field of its own, so tied files copy the interval
                // together with the column choice.
                owner.FileTimingChanged(this, TiedField.TimeColumn);
            }
        }

        /// <summary>
        /// -1 stands for no time column.
        /// </summary>
        public bool HasTimeColumn { get { return Timing.TimeColumn >= 0; } }

        /// <summary>Only counted-in-frames times have frames to ask for.</summary>
        public bool ShowsFrameRate { get { return HasTimeColumn && Timing.Units == TimeUnits.Frames; } }

        /// <summary>When the recording starts, as the author reads it.</summary>
        public double StartsAt
        {
            get { return startsAtMs / 1000.0; }
            set
            {
                // The author types seconds and the value is kept in ms (1.5 becomes 1500).
                // Anything below zero becomes 0.
                double ms = Math.Max(0, value * 1000);
                // Returns early only once the start is already chosen. Entering the same value as
                // the default still marks it chosen, so SetDefaultStart stops moving it from then
                // on.
                if (ms.Equals(startsAtMs) && startsAtChosen) { return; }

                startsAtMs = ms;
                startsAtChosen = true;
                RaisePropertyChanged("StartsAt");
                owner.FileTimingChanged(this, TiedField.None);
            }
        }
        private double startsAtMs;
        private bool startsAtChosen;
        internal double StartsAtMs { get { return startsAtMs; } }

        /// <summary>
        /// Whether the author chose <see cref="StartsAt"/> themselves. A non-chosen value follows
        /// the default each time the placement is computed.
        /// </summary>
        internal bool StartsAtChosen { get { return startsAtChosen; } }

        internal void SetDefaultStart(double ms)
        {
            // Unlike the setter, this does not mark the start as chosen and does not call back
            // into the owner. A chosen start is never overwritten here.
            if (startsAtChosen || ms.Equals(startsAtMs)) { return; }
            startsAtMs = ms;
            RaisePropertyChanged("StartsAt");
        }

        /// <summary>When the data becomes available, ms after the recording starts.</summary>
        public int ImportAtMs
        {
            get { return importAtMs; }
            set
            {
                int ms = Math.Max(10, value);
                // Raised even when nothing changed. A typed value below 10 is clamped, and may
                // land on the value already stored (typing 3 while it holds 10). Without this
                // event the box would keep showing 3.
                if (ms == importAtMs) { RaisePropertyChanged("ImportAtMs"); return; }
                importAtMs = ms;
                RaisePropertyChanged("ImportAtMs");
                owner.FileTimingChanged(this, TiedField.ImportAt);
            }
        }
        private int importAtMs;

        /// <summary>
        /// Re-reads "s" and "ms" out of the header names, where the files have them. Done whenever the
        /// reading changes, so the column being chosen is the one that decides.
        /// </summary>
        internal void UnitsFromHeader()
        {
            // The header cells of the current time column decide. When the units found equal the
            // current ones, nothing is raised.
            TimeUnits found = ImportTiming.UnitsFromHeader(ImportTiming.HeaderCells(table, Timing.TimeColumn), Timing.Units);
            if (found == Timing.Units) { return; }

            // Not reported to the owner, unlike the Units setter.
            Timing.Units = found;
            RaisePropertyChanged("Units");
            RaisePropertyChanged("ShowsFrameRate");
        }

        /// <summary>
        /// Same clamp as the ImportAtMs setter, but it neither notifies the owner nor leads tied
        /// files.
        /// </summary>
        internal void SetImportAt(int ms)
        {
            ms = Math.Max(10, ms);
            if (ms == importAtMs) { return; }
            importAtMs = ms;
            RaisePropertyChanged("ImportAtMs");
        }

        public bool IsLocked
        {
            get { return isLocked; }
            internal set { Set(ref isLocked, value); }
        }
        private bool isLocked;

        #endregion

        #region What the readings work out to

        /// <summary>The times and every problem with them.</summary>
        public FileTimes Times { get { return times; } }
        private FileTimes times;

        /// <summary>A message when the times do not make sense, otherwise empty.</summary>
        public string ProblemMessage { get { return ProblemText(times, Timing); } }

        public bool HasTimeProblem { get { return times != null && !times.IsValid; } }

        /// <summary>What one sample apart is, otherwise a dash.</summary>
        public string Every
        {
            // Up to two decimals, so a step of 8.3333 ms shows as "8.33 ms".
            get { return times == null || !times.IsValid ? "-" : times.StepMs.ToString("0.##", CultureInfo.CurrentCulture) + " ms"; }
        }

        /// <summary>When the data is over, in seconds.</summary>
        public string EndsAt { get { return endsText; } }
        private string endsText;

        public bool EndsEarly { get { return endsEarly; } }
        private bool endsEarly;

        internal Placement Placement { get { return placement; } }
        private Placement placement;

        #endregion

        #region Internals

        /// <summary>
        /// Timing must be set before SetTable, which reads it and may change its time column.
        /// </summary>
        internal ImportFileViewModel(ImportViewModel owner, MotionTable table, FileTiming timing)
        {
            this.owner = owner;
            this.Timing = timing;
            SetTable(table);
        }

        /// <summary>Columns that are not the time column.</summary>
        internal IEnumerable<int> ValueColumns
        {
            get { return Enumerable.Range(0, table.ColumnCount).Where(c => c != Timing.TimeColumn); }
        }

        internal string ColumnName(int column)
        {
            string named = table.HeaderName(column);
            if (named != null) { return named; }
            // With a single value column and no header name, the column takes the file's name.
            if (ValueColumns.Count() == 1) { return table.Name; }
            return string.Format(CultureInfo.CurrentCulture, UIStrings.ImportColumnName, column + 1);
        }

        internal void SetTable(MotionTable newTable)
        {
            // The order matters here. The time column is corrected against the new table first,
            // then the choices are built, then the times are recomputed with the corrected column.
            // Only then are the bound properties raised.
            table = newTable;

            // A reread can leave the time column past the end of the new table.
            if (Timing.TimeColumn >= table.ColumnCount) { Timing.TimeColumn = table.ColumnCount >= 2 ? 0 : -1; }

            // One choice per column, labelled with its header name when there is one, followed by
            // -1 for no time column.
            timeColumnChoices = Enumerable.Range(0, table.ColumnCount)
                .Select(c =>
                {
                    string header = table.HeaderName(c);
                    string column = string.Format(CultureInfo.CurrentCulture, UIStrings.ImportTimeColumnN, c + 1);
                    return new Choice<int>(c, header == null ? column : column + " · " + header);
                })
                .Concat(new[] { new Choice<int>(-1, UIStrings.ImportNoTimeColumn) })
                .ToList();

            RecomputeTimes();

            foreach (string property in new[] { "Table", "RowsText", "Delimiter", "Decimal", "CanChooseDecimal", "HeaderRows",
                "EncodingName", "FirstRows", "HeaderNote", "ErrorCount", "TimeColumnChoices" })
            {
                RaisePropertyChanged(property);
            }
            RaiseTimeColumnChanged();
        }

        internal void RecomputeTimes()
        {
            times = ImportTiming.Times(table, Timing);
            RaisePropertyChanged("Times");
            RaisePropertyChanged("HasTimeProblem");
            RaisePropertyChanged("ProblemMessage");
            RaisePropertyChanged("Every");
        }

        internal void SetPlacement(Placement value, bool early)
        {
            placement = value;
            // HasTimeProblem reads the times from the last RecomputeTimes, so that must run first.
            // EndMs 12345 shows as "12.345 s", with the culture's decimal separator.
            endsText = HasTimeProblem ? "-" : (value.EndMs / 1000.0).ToString("0.000", CultureInfo.CurrentCulture) + " s";
            endsEarly = early;
            RaisePropertyChanged("EndsAt");
            RaisePropertyChanged("EndsEarly");
        }

        private void RaiseTimeColumnChanged()
        {
            RaisePropertyChanged("ColumnTags");
            RaisePropertyChanged("TimeColumn");
            RaisePropertyChanged("HasTimeColumn");
            RaisePropertyChanged("ShowsFrameRate");
        }

        /// <summary>Takes the leading setting over from the file being edited.</summary>
        internal void CopyTiedFrom(ImportFileViewModel leader, TiedField field)
        {
            if (field == TiedField.TimeColumn || field == TiedField.All)
            {
                // A leader column that this table does not have becomes -1 (no time column). It is
                // not reset to column 0 as in SetTable.
                int column = leader.Timing.TimeColumn < table.ColumnCount ? leader.Timing.TimeColumn : -1;
                Timing.TimeColumn = column;
                // The interval travels with the time column. The IntervalMs setter reports
                // TiedField.TimeColumn, since the interval stands in for a missing time column.
                Timing.IntervalMs = leader.Timing.IntervalMs;
                RaiseTimeColumnChanged();
                RaisePropertyChanged("IntervalMs");
            }

            if (field == TiedField.Units || field == TiedField.All)
            {
                Timing.Units = leader.Timing.Units;
                Timing.FrameRate = leader.Timing.FrameRate;
                RaisePropertyChanged("Units");
                RaisePropertyChanged("FrameRate");
                RaisePropertyChanged("ShowsFrameRate");
            }

            if (field == TiedField.ImportAt || field == TiedField.All)
            {
                // Not the setter: that would lead the rows tied to this one, and two files could lead
                // each other around.
                SetImportAt(leader.importAtMs);
            }
        }

        internal static string ProblemText(FileTimes times, FileTiming timing)
        {
            // Empty for a file with no times yet, as well as for valid times.
            if (times == null || times.IsValid) { return string.Empty; }

            switch (times.Problem)
            {
                case TimeProblem.TooFewRows:
                    return UIStrings.ImportTimeTooFewRows;

                case TimeProblem.Missing:
                    // Frames with no rate: the file counts in frames, so something has to say how long a frame is
                    if (timing.Units == TimeUnits.Frames && timing.FrameRate <= 0)
                        return UIStrings.ImportTimeNoFrameRate;
                    return string.Format(CultureInfo.CurrentCulture, UIStrings.ImportTimeMissing, times.ProblemRow);

                case TimeProblem.NotIncreasing:
                    // Without a time column the times come from IntervalMs, so times that do not
                    // increase point at the interval rather than at a row.
                    if (timing.TimeColumn < 0) { return UIStrings.ImportTimeNoInterval; }
                    return string.Format(CultureInfo.CurrentCulture, UIStrings.ImportTimeNotIncreasing, times.ProblemRow);

                // Every other problem is reported as an uneven step. The found and expected steps
                // are shown in seconds with three decimals.
                default:
                    return string.Format(CultureInfo.CurrentCulture, UIStrings.ImportTimeUneven,
                        times.ProblemRow,
                        (times.FoundMs / 1000.0).ToString("0.000", CultureInfo.CurrentCulture),
                        (times.ExpectedMs / 1000.0).ToString("0.000", CultureInfo.CurrentCulture));
            }
        }

        private static readonly Choice<bool>[] DecimalChoiceList =
        {
            new Choice<bool>(false, UIStrings.ImportDecimalPoint),
            new Choice<bool>(true, UIStrings.ImportDecimalComma)
        };

        #endregion
    }
}
