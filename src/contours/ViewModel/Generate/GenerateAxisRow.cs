using CyreNia.Model;
using CyreNia.Generate;
using CyreNia.Import;
using CyreNia.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalaSoft.MvvmLight;

namespace CyreNia.ViewModel.Generate
{
    /// One axis as the panel sees it - its unit, its default range and a note on where that came
    /// from, and the take of a recent run.
    public class GenerateAxisRow : ObservableObject
    {
        private readonly Axis axis;
        private IList<double> take;
        private int takeIntervalMs;

        public GenerateAxisRow(EditAxis edit)
        {
            // A row cannot be built without an edit, so the axis and every value taken from the
            // edit are always set.
            if (edit == null) throw new ArgumentNullException("edit");
            this.axis = edit.Axis;
            this.Note = edit.Note;
            this.DefaultRange = edit.DefaultRange;
            this.take = edit.Take;
            this.takeIntervalMs = edit.TakeIntervalMs;
        }

        public Guid Id { get { return this.axis.Id; } }
        public Axis Axis { get { return this.axis; } }
        public string Name { get { return this.axis.Name; } }
        /// The unit it measures in; "units" when none is set.
        public string Unit
        {
            get
            {
                string unit = this.axis.AxisProperties == null ? null : this.axis.AxisProperties.UnitName;
                // A blank or whitespace-only unit name shows as "units". Any other name is shown
                // trimmed.
                return string.IsNullOrWhiteSpace(unit) ? "units" : unit.Trim();
            }
        }

        /// The top speed the axis's position multiple allows - or nothing, when there are no
        /// properties or no limit is known (see `ImportChecks.SpeedLimit`).
        public double? TopSpeed
        {
            get
            {
                if (this.axis.AxisProperties == null) return null;
                return ImportChecks.SpeedLimit(this.axis.AxisProperties.PositionMultiple);
            }
        }
        public string TopSpeedText
        {
            get
            {
                if (!this.TopSpeed.HasValue)
                    return UIStrings.GenerateTopSpeedUnknown;
                return string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateTopSpeed, Number(this.TopSpeed.Value), this.Unit);
            }
        }

        /// Where the default range came from.
        public string Note { get; private set; }
        public bool HasNote { get { return !string.IsNullOrEmpty(this.Note); } }

        /// The default range.
        public Tuple<double, double> DefaultRange { get; private set; }

        /// The take - where the axis went on every frame (null: none to show). `Refresh`
        /// replaces it.
        public IList<double> Take { get { return this.take; } }
        public bool HasTake { get { return this.take != null && this.take.Count > 0; } }
        public string TakeText
        {
            get
            {
                if (!this.HasTake) return UIStrings.GenerateNoTake;
                return string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateTakeRange,
                    Number(this.take.Min()), Number(this.take.Max()), this.Unit);
            }
        }

        /// How hard the take drove the axis - the fastest it asked for between two frames,
        /// converted to a unit per second. Null when there's no take, or when the interval it
        /// was taken at is unknown.
        public double? PeakSpeed
        {
            get
            {
                // An interval of zero or less means the rate is unknown, so no speed is given. A
                // take of one frame has no pairs and gives 0.
                if (!this.HasTake || this.takeIntervalMs <= 0) return null;
                double worst = 0;
                for (int i = 1; i < this.take.Count; i++)
                    worst = Math.Max(worst, Math.Abs(this.take[i] - this.take[i - 1]));
                // For example, frames 10, 12.5 and 11 taken 40 ms apart have a largest step of
                // 2.5, and 2.5 × 1000 / 40 = 62.5 units per second.
                return worst * 1000 / this.takeIntervalMs;
            }
        }
        public string PeakText
        {
            get
            {
                double? peak = this.PeakSpeed;
                return peak.HasValue
                    ? string.Format(CultureInfo.CurrentCulture, UIStrings.GenerateTakePeak, Number(peak.Value), this.Unit)
                    : null;
            }
        }
        /// Whether the take asked for more than the top speed. False when either number is
        /// unknown.
        public bool OverTop
        {
            get
            {
                var peak = this.PeakSpeed;
                // The comparison is strict, so a peak equal to the top speed is not over it.
                return peak.HasValue && this.TopSpeed.HasValue && peak.Value > this.TopSpeed.Value;
            }
        }

        /// A run just produced a fresher take - show it.
        public void Refresh(IList<double> now, int intervalMs)
        {
            // An empty list is kept as null so that `HasTake` and the texts agree. The interval is
            // zeroed with it, so `PeakSpeed` stays null until a real take arrives.
            this.take = now != null && now.Count > 0 ? now : null;
            this.takeIntervalMs = this.take != null ? intervalMs : 0;
            // Only the properties that depend on the take are raised. `Unit` and `TopSpeed` come
            // from the axis and don't change here.
            this.RaisePropertyChanged(nameof(this.Take));
            this.RaisePropertyChanged(nameof(this.HasTake));
            this.RaisePropertyChanged(nameof(this.TakeText));
            this.RaisePropertyChanged(nameof(this.PeakSpeed));
            this.RaisePropertyChanged(nameof(this.PeakText));
            this.RaisePropertyChanged(nameof(this.OverTop));
        }

        /// A generation request for this axis, at its default range and take, with the model.
        public GenerateAxis ToGenerateAxis(ShowModelInfo model = null)
        {
            // The take may be null here when there is none.
            return GenerateAxis.Of(this.axis, this.DefaultRange, this.take, model);
        }

        /// A number to two places at most.
        private static string Number(double value)
        {
            // Current-culture separators are used, and trailing zeros are dropped: 62.5 shows as
            // "62.5" and 3 as "3".
            return value.ToString("0.##", CultureInfo.CurrentCulture);
        }
    }
}
