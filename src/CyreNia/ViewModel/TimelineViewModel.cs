using GalaSoft.MvvmLight.Command;
using LightningChartLib.WPF.Charting.SeriesXY;
using log4net;
using CyreNia.Localization;
using CyreNia.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace CyreNia.ViewModel
{
    // The zoom bar that follows the create chart's time axis, with its cursor,
    // and the pane settings of the charts.
    public class TimelineViewModel : MyViewModelBase
    {
        // The height of the zoom bar.
        public const double BarHeight = 70;

        private static readonly ILog Log = LogManager.GetLogger(typeof(TimelineViewModel));

        private readonly CreateChartManager charts;
        private readonly DispatcherTimer timer;
        private TimeZoomBar bar;
        private System.Windows.FrameworkElement barElement;
        private bool barShown;
        private long barSignature;
        private long lastSignature;
        private string showingText;

        public TimelineViewModel(IDataService dataService, IDialogService dialogService,
            CreateChartManager charts) : base(dataService, dialogService)
        {
            if (charts == null) throw new ArgumentNullException("charts");
            this.charts = charts;
            this.FitAllCommand = new RelayCommand(this.FitAll);

            // Every handler added here is removed in Cleanup. Until then, charts and dataService
            // hold a reference to this view model.
            charts.CursorMoved += this.Charts_CursorMoved;
            charts.WindowChanged += this.Charts_WindowChanged;
            charts.PropertyChanged += this.Charts_PropertyChanged;
            dataService.PropertyChanged += this.DataService_PropertyChanged;

            // Polled: the chart's series can change without an event.
            this.timer = new DispatcherTimer(DispatcherPriority.Background);
            // At Background priority the poll waits behind input and rendering, once every 250 ms.
            this.timer.Interval = TimeSpan.FromMilliseconds(250);
            this.timer.Tick += this.Timer_Tick;
            this.timer.Start();

            // These run after the handlers are in place, so the first text and bar match the
            // current state.
            this.UpdateShowingText();
            this.UpdateShown();
        }

        // The bar's element.
        public FrameworkElement Bar
        {
            get { return this.barElement; }
            private set { this.Set(ref this.barElement, value, "Bar"); }
        }

        // Whether the bar is wanted in the current mode.
        public bool BarShown
        {
            get { return this.barShown; }
            private set { this.Set(ref this.barShown, value, "BarShown"); }
        }

        // The start, end and length of what is on screen.
        public string ShowingText
        {
            get { return this.showingText; }
            private set { this.Set(ref this.showingText, value, "ShowingText"); }
        }

        // Shows the whole recording.
        public RelayCommand FitAllCommand { get; private set; }

        // Where the charts' cursor is, in seconds.
        public double CursorSeconds { get { return this.charts.CursorSeconds; } }

        // The pane settings are shown in Create mode only.
        public bool PanesShown { get { return this.dataService.Mode == Modes.Create; } }
        // A pane can be switched only where ChartPanes allows it with the
        // edit that is in progress.
        public bool ShowPosition
        {
            get { return ChartPanes.ShowsPosition(charts.PositionPane, charts.SpeedPane, EditingSpeed); }
            set
            {
                if (value != charts.PositionPane && ChartPanes.CanChangePosition(charts.SpeedPane, EditingSpeed))
                    charts.SetPanes(value, charts.SpeedPane);
                // This is raised even when the change is refused, so a checkbox flipped in the
                // view goes back to what the charts have.
                this.RaisePanes();
            }
        }
        public bool ShowSpeed
        {
            get { return ChartPanes.ShowsSpeed(charts.PositionPane, charts.SpeedPane, EditingSpeed); }
            set
            {
                if (value != charts.SpeedPane && ChartPanes.CanChangeSpeed(charts.PositionPane, EditingSpeed))
                    charts.SetPanes(charts.PositionPane, value);
                this.RaisePanes();
            }
        }

        // Whether charts of the same unit share a scale.
        public bool SameScale
        {
            get { return charts.SameScale; }
            set { charts.SameScale = value;  RaisePropertyChanged("SameScale"); }
        }

        public bool CanChangePosition { get { return ChartPanes.CanChangePosition(charts.SpeedPane, EditingSpeed); } }
        public bool CanChangeSpeed { get { return ChartPanes.CanChangeSpeed(charts.PositionPane, EditingSpeed); } }
        // Whether an edit is in progress in either pane.
        public bool IsEditingPane { get { return EditingSpeed.HasValue; } }

        private bool? EditingSpeed
        {
            // Null when there is no create chart, or when its EditingSpeed is null.
            get { return charts.CreateChart == null ? null : charts.CreateChart.EditingSpeed; }
        }

        private void RaisePanes()
        {
            // These names must match the property names, or their bindings do not update.
            foreach (string name in new[] { "PanesShown", "ShowPosition", "ShowSpeed",
                "CanChangePosition", "CanChangeSpeed", "IsEditingPane" }) RaisePropertyChanged(name);
        }

        public static bool BarWanted(Modes mode, CreateModes createMode)
        {
            return mode == Modes.Create && createMode != CreateModes.Record;
        }

        // The start, end and length of the visible window, in seconds.
        public static string ShowingTextFor(double start, double end, double length)
        {
            // Negative times show as 0.0, with one decimal in the user's culture.
            Func<double, string> seconds = v => Math.Max(0.0, v).ToString("0.0", CultureInfo.CurrentCulture);
            return string.Format(CultureInfo.CurrentCulture, UIStrings.PathZoomShowing,
                seconds(start), seconds(end), seconds(length));
        }

        // A hash of the time axis's revert range and of each series, its data
        // array, length and colour, so a change shows without comparing the data.
        public static long SignatureOf(LightningChartLib.WPF.Charting.LightningChart chart)
        {
            long hash = 17;
            var x = chart.ViewXY.XAxes[0];
            // XAxes[0] must exist. The long arithmetic wraps on overflow in the default unchecked
            // context.
            hash = hash * 31 + x.RangeRevertMinimum.GetHashCode();
            hash = hash * 31 + x.RangeRevertMaximum.GetHashCode();
            foreach (var series in chart.ViewXY.SampleDataSeries)
            {
                var samples = series.SamplesDouble;
                // RuntimeHelpers.GetHashCode is the identity hash. A new series or array changes
                // the signature; values written into the same array of the same length do not.
                hash = hash * 31 + RuntimeHelpers.GetHashCode(series);
                hash = hash * 31 + (samples == null ? 0 : RuntimeHelpers.GetHashCode(samples));
                hash = hash * 31 + (samples == null ? 0 : samples.Length);
                hash = hash * 31 + series.LineStyle.Color.GetHashCode();
            }
            return hash;
        }

        // ----- the cursor and the charts -----

        private void Charts_CursorMoved(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("CursorSeconds");
            // Until the bar exists, only the property is raised.
            if (this.bar == null) return;
            double t0 = TimingBurst.NowMs();
            this.bar.MoveCursor(this.charts.CursorSeconds);
            TimingBurst.TimeCursor.Add("zoom bar", TimingBurst.NowMs() - t0);
        }

        private void Charts_WindowChanged(object sender, EventArgs e)
        {
            this.UpdateShowingText();
            if (this.bar != null) this.bar.PlaceGrips(this.charts.WindowStart, this.charts.WindowEnd);
        }

        private void Charts_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CreateChart")
            {
                this.UpdateShown();
                this.RaisePanes();
            }
        }

        private void DataService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CreateMode") this.UpdateShown();
            if (e.PropertyName == "InEdit") this.RaisePanes();
        }

        protected override void ModeChanged()
        {
            this.UpdateShown();
            this.RaisePanes();
        }

        protected override void SelectedShowChanged() { this.RefreshSoon(); }

        protected override void SelectedProfileChanged() { this.RefreshSoon(); }

        private void RefreshSoon()
        {
            // The poll is queued rather than run now, so it runs after the current change handling
            // has returned.
            var ignored = Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                (Action)this.Poll);
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            this.Poll();
            TimingBurst.FlushIdle();
        }

        // The chart the bar follows.
        private LightningChartLib.WPF.Charting.LightningChart ShowsChart
        {
            get { return this.charts.CreateChart == null ? null : this.charts.CreateChart.Chart; }
        }

        // ----- the bar -----

        private void UpdateShown()
        {
            this.BarShown = BarWanted(this.dataService.Mode, this.dataService.CreateMode);
            // A failure to make the bar is logged, so the text and the poll still run.
            try
            {
                if (this.BarShown) this.EnsureBar();
            }
            catch (Exception error) { Log.Error("TimelineViewModel: making the zoom bar", error); }
            this.UpdateShowingText();
            this.Poll();
        }

        private void EnsureBar()
        {
            LightningChartLib.WPF.Charting.LightningChart chart = this.ShowsChart;
            // The bar is made again only for a different chart.
            if (chart == null || (this.bar != null && ReferenceEquals(this.bar.Chart, chart))) return;
            this.Replace(chart);
            // Zero makes the next Poll refresh the new bar, unless a signature happens to be zero.
            this.barSignature = 0;
        }

        private void Replace(LightningChartLib.WPF.Charting.LightningChart chart)
        {
            // The new bar is shown and published before the old one is dropped, so Bar never goes
            // null between them.
            TimeZoomBar old = this.bar;
            this.bar = new TimeZoomBar(chart);
            this.bar.Show(this.IsTake);
            this.bar.MoveCursor(this.charts.CursorSeconds);
            this.bar.CursorDragged += this.Bar_CursorDragged;
            this.bar.CursorReleased += this.Bar_CursorReleased;
            this.Bar = this.bar.Element;
            if (old != null) this.Drop(old);
        }

        private void Drop(TimeZoomBar old)
        {
            // The handlers come off before Dispose, and a Dispose failure is logged rather than
            // thrown.
            old.CursorDragged -= this.Bar_CursorDragged;
            old.CursorReleased -= this.Bar_CursorReleased;
            try { old.Dispose(); }
            catch (Exception error) { Log.Warn("TimelineViewModel: disposing the old zoom bar", error); }
        }

        // Whether the series belongs to a take of the create chart.
        private bool IsTake(SampleDataSeries series)
        {
            RecordChart chart = charts.CreateChart;
            return chart != null && chart.TakeAxisOf(series).HasValue;
        }

        // The cursor can be moved from the bar only while creating.
        private bool CanMoveCursor
        {
            get { return dataService.Mode == Modes.Create && dataService.CreateMode == CreateModes.Create; }
        }

        // A drag on the bar moves the charts' cursor with it.
        private void Bar_CursorDragged(object sender, double seconds)
        {
            if (CanMoveCursor) charts.MoveCursorTo(seconds);
        }

        // The end of a drag puts the cursor where the bar left it.
        private void Bar_CursorReleased(object sender, EventArgs e)
        {
            var zoom = sender as TimeZoomBar;
            if (!CanMoveCursor || zoom == null) return;
            // The release uses the bar's own CursorSeconds, not the last dragged value.
            charts.MoveCursorTo(zoom.CursorSeconds);
        }

        private void FitAll() { this.charts.FitAll(); }

        private void UpdateShowingText()
        {
            this.ShowingText = ShowingTextFor(this.charts.WindowStart, this.charts.WindowEnd,
                this.charts.Length);
        }

        // ----- keeping up with the charts -----

        private void Poll()
        {
            LightningChartLib.WPF.Charting.LightningChart chart = this.ShowsChart;
            if (chart == null) return;
            // Which pane an edit is in, for the pane checkboxes.
            bool? editing = EditingSpeed;
            // The pane properties are raised only when the edit pane changes.
            if (editing != lastEditingSpeed) { lastEditingSpeed = editing; RaisePanes(); }

            try
            {
                long signature = SignatureOf(chart);
                // True when the signature is the same as at the last poll.
                bool moved = signature == this.lastSignature;
                this.lastSignature = signature;
                // During an edit the bar waits until the chart has stopped changing.
                if (dataService.InEdit && !moved) return;
                // A changed signature refreshes the bar, or makes it again when
                // it cannot refresh.
                if (this.BarShown && this.bar != null && ReferenceEquals(this.bar.Chart, chart))
                {
                    if (signature != this.barSignature)
                    {
                        // The signature is stored before refreshing, so a refresh that throws is
                        // not tried again until the chart changes.
                        this.barSignature = signature;
                        // Replace leaves barSignature as it is, so the new bar counts as current.
                        if (!TryRefresh(this.bar)) this.Replace(chart);
                        // This runs after either a refresh or a new bar.
                        if (!this.bar.WindowInStep) Resync(chart);
                    }
                }
            }
            catch (Exception error) { Log.Error("TimelineViewModel: refreshing the zoom bar", error); }
        }

        // Nudges the chart's time axis and puts it back, so its range change
        // comes once more and the bar gets back in step.
        private static void Resync(LightningChartLib.WPF.Charting.LightningChart chart)
        {
            var axis = chart.ViewXY.XAxes[0];
            double min = axis.Minimum, max = axis.Maximum;
            // An empty or inverted range is left alone.
            if (max <= min) return;
            // The nudge is a millionth of the width, so 0..100 goes to 0..100.0001 and back.
            axis.SetRange(min, max + (max - min) * 1e-6);
            axis.SetRange(min, max);
        }

        // False, so the bar is made again, when it cannot refresh or its
        // refresh throws.
        private static bool TryRefresh(TimeZoomBar bar)
        {
            if (!bar.CanRefresh) return false;
            // Only ArgumentOutOfRangeException leads to a new bar. Other exceptions reach the
            // catch in Poll.
            try { bar.Refresh(); return true; }
            catch (ArgumentOutOfRangeException error)
            {
                Log.Warn("TimelineViewModel: a zoom bar refresh threw, making it again", error);
                return false;
            }
        }

        public override void Cleanup()
        {
            // The timer stops first, so no Poll runs while the rest is being taken down.
            this.timer.Stop();
            this.timer.Tick -= this.Timer_Tick;
            this.charts.CursorMoved -= this.Charts_CursorMoved;
            this.charts.WindowChanged -= this.Charts_WindowChanged;
            this.charts.PropertyChanged -= this.Charts_PropertyChanged;
            this.dataService.PropertyChanged -= this.DataService_PropertyChanged;
            // The view lets go of the element before the bar is disposed.
            this.Bar = null;
            if (this.bar != null) this.Drop(this.bar);
            this.bar = null;
            base.Cleanup();
        }

        private bool? lastEditingSpeed;
    }
}
