/*
 * Mirrors a list of model axes as rows for a jog tab, keeps one chosen row, and passes the
 * slider's writes for that row to the owning model view model, which holds each axis's value and
 * jog state. Refresh brings the rows in line with a given list of axes and ranges by removing,
 * inserting and moving rows in place, so the bound collection keeps its row objects. While the
 * selection or the rows are being rebuilt, the changing flag makes Value ignore writes, so a
 * control that re-clamps itself to a new range does not jog the axis. Value is raised once more
 * after the flag drops. The owner pushes its own changes out through RaiseJog and RaiseNow, and
 * Release unhooks each row from its axis.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;
using Media = System.Windows.Media;

namespace CyreNia.ViewModel
{
    public sealed class AxisJogViewModel : ObservableObject
    {
        #region Fields

        private readonly ModelViewModel owner;
        private AxisJogRow chosen;
        /// <summary>
        /// True only inside Chosen's setter and Refresh. While it is set, Value's setter returns at
        /// once.
        /// </summary>
        private bool changing;

        #endregion

        #region Constructors

        internal AxisJogViewModel(ModelViewModel owner)
        {
            this.owner = owner;
            Axes = new ObservableCollection<AxisJogRow>();
            BackToShowCommand = new RelayCommand(BackToShow);
        }

        #endregion

        #region Properties

        public ObservableCollection<AxisJogRow> Axes { get; private set; }

        public bool HasAxes => Axes.Count > 0;

        public AxisJogRow Chosen
        {
            get { return chosen; }
            set
            {
                // An unselect asked by the control itself, while it judges relative
                // to the row it still holds selected: the bindings write null, the
                // control ignores the write, and it keeps showing the row.
                if (value == null && Axes.Count > 0) return;
                if (chosen == value) return;
                changing = true;
                try
                {
                    chosen = value;
                    RaisePropertyChanged();
                    RaiseValue();
                }
                finally { changing = false; }

                // After the flag is down, so the control's own writes get through.
                RaisePropertyChanged(nameof(Value));
            }
        }

        /// <summary>
        /// With no row chosen, the range is -1 to 1, and Value reads 0, inside that range.
        /// </summary>
        public double Minimum => chosen == null ? -1 : chosen.Minimum;
        public double Maximum => chosen == null ? 1 : chosen.Maximum;

        public double Value
        {
            // Clamps the owner's reading into the row's range. For example, an axis at 120 with a
            // range of 0 to 100 reads 100. ValueText still shows the unclamped 120.
            get { return chosen == null ? 0 : Math.Max(Minimum, Math.Min(Maximum, owner.AxisValue(chosen.Id))); }
            set
            {
                if (chosen == null || changing) return;

                // A dead hold keeps the axis's value, so a rest reading back is no
                // move; another axis's glide moves it and says so.
                if (!owner.IsAxisJogged(chosen.Id)
                    && Math.Abs(value - Value) < 1e-6) return;

                owner.JogAxis(chosen.Id, value);
            }
        }

        public string ValueText
        {
            get
            {
                if (chosen == null) return string.Empty;

                // Shows at most two decimals in the current culture, so 12.5 on an axis whose unit
                // is "mm" reads "12.5 mm".
                string v = owner.AxisValue(chosen.Id).ToString("0.##", CultureInfo.CurrentCulture);
                return string.IsNullOrEmpty(chosen.Unit) ? v : v + " " + chosen.Unit;
            }
        }

        public bool IsJogging => owner.AxisJogCount > 0;

        public RelayCommand BackToShowCommand { get; private set; }

        #endregion

        #region Methods

        private void BackToShow() => owner.EndAxisJogs();

        /// <summary>Keeps the rows in step with the model's axes, selection included.</summary>
        internal void Refresh(IList<Tuple<Axis, double, double>> axes)
        {
            // The flag stays up for the whole reconciliation, which raises many property changes.
            changing = true;
            try
            {
                var ids = new HashSet<Guid>(axes.Select(a => a.Item1.Id));

                // Walks backwards so that RemoveAt does not shift rows that have not been checked
                // yet. Each removed row is detached so its axis's events stop reaching it.
                for (int i = Axes.Count - 1; i >= 0; i--)
                {
                    if (!ids.Contains(Axes[i].Id))
                    {
                        Axes[i].Detach();
                        Axes.RemoveAt(i);
                    }
                }

                // Each entry is matched by Id. A new row is inserted at i, and an existing one is
                // moved to i, so afterwards the rows stand in the given order.
                for (int i = 0; i < axes.Count; i++)
                {
                    AxisJogRow row = Axes.FirstOrDefault(r => r.Id == axes[i].Item1.Id);

                    if (row == null)
                    {
                        row = new AxisJogRow(axes[i].Item1);
                        Axes.Insert(i, row);
                    }
                    else if (Axes.IndexOf(row) != i) Axes.Move(Axes.IndexOf(row), i);

                    // Item2 and Item3 are the row's minimum and maximum. SetRange raises nothing,
                    // so RaiseValue below announces the chosen row's new range.
                    row.SetRange(axes[i].Item2, axes[i].Item3);
                    row.RaiseAxis();
                }

                // Sets the field directly, bypassing Chosen's setter, which refuses null while
                // rows exist. A removed choice falls back to the first row, or to null when no
                // rows remain.
                if (chosen == null || !Axes.Contains(chosen))
                {
                    chosen = Axes.FirstOrDefault();
                    RaisePropertyChanged(nameof(Chosen));
                }

                RaisePropertyChanged(nameof(HasAxes));
                RaiseValue();
            }
            finally { changing = false; }

            // Raised after the flag is down, as in Chosen, so the control's own write-back gets
            // through.
            RaisePropertyChanged(nameof(Value));
        }

        internal void Release()
        {
            foreach (AxisJogRow row in Axes) row.Detach();
        }

        internal void RaiseJog()
        {
            RaisePropertyChanged(nameof(Value));
            RaisePropertyChanged(nameof(ValueText));
            RaisePropertyChanged(nameof(IsJogging));
        }

        internal void RaiseNow()
        {
            // Stays silent while the chosen axis is being jogged, so the slider is not refreshed
            // from the model mid-jog.
            if (chosen == null || owner.IsAxisJogged(chosen.Id)) return;

            RaisePropertyChanged(nameof(Value));
            RaisePropertyChanged(nameof(ValueText));
        }

        /// <summary>
        /// Announces everything that depends on which row is chosen.
        /// </summary>
        private void RaiseValue()
        {
            RaisePropertyChanged(nameof(Minimum));
            RaisePropertyChanged(nameof(Maximum));
            RaisePropertyChanged(nameof(Value));
            RaisePropertyChanged(nameof(ValueText));
            RaisePropertyChanged(nameof(IsJogging));
        }

        #endregion
    }

    /// <summary>
    /// One rigged axis in the 3-D view's Axes tab. The row listens for the axis's name and
    /// colour and says when they change, so a rigging done in the Axes tab shows in the jog
    /// tab at once.
    /// </summary>
    public sealed class AxisJogRow : ObservableObject
    {
        #region Constructors

        /// <summary>
        /// The subscription holds this row to its axis until Detach runs. Refresh and Release call
        /// Detach.
        /// </summary>
        internal AxisJogRow(Axis axis)
        {
            Axis = axis;
            axis.PropertyChanged += Axis_PropertyChanged;
        }

        private void Axis_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Axis.Color): RaisePropertyChanged(nameof(Dot)); break;
                case nameof(Axis.Name): RaisePropertyChanged(nameof(Name)); break;
            }
        }

        internal void Detach() => Axis.PropertyChanged -= Axis_PropertyChanged;

        #endregion

        #region Properties

        public Axis Axis { get; private set; }

        public Guid Id => Axis.Id;
        public string Name => Axis.Name;

        /// <summary>
        /// Builds a new brush on every read. Freezing it makes the brush read-only, so WPF can
        /// share it across threads.
        /// </summary>
        public Media.Brush Dot
        {
            get
            {
                var brush = new Media.SolidColorBrush(Axis.Color);
                brush.Freeze();
                return brush;
            }
        }

        /// <summary>
        /// Empty when the axis has no properties or no unit name.
        /// </summary>
        public string Unit => Axis.AxisProperties == null ? string.Empty
                                                          : Axis.AxisProperties.UnitName ?? string.Empty;

        public double Minimum { get; private set; }
        public double Maximum { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Raises no change itself, so the caller must announce the new range.
        /// </summary>
        internal void SetRange(double minimum, double maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        internal void RaiseAxis()
        {
            RaisePropertyChanged(nameof(Name));
            RaisePropertyChanged(nameof(Dot));
            RaisePropertyChanged(nameof(Unit));
        }

        public override string ToString() => Name;

        #endregion
    }
}
