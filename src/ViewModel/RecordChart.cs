/*
 * Extends EditChart with live recording: it clears a profile's position, speed and torque series
 * before a take, appends each feedback report's samples, fits Y axes to them and moves the X axis
 * with elapsed take time. Elapsed time comes from a RecordTimeGlide fed by reports, and a 33 ms
 * DispatcherTimer advances it between reports, holding FineClock through timeClock while it runs.
 * Fit mode and the scroll window pick the shown span through RecordTimeView.For. Take ranges are
 * stored per profile id so ResetView can apply them again, and ReplaceTakeFrom splices conformed
 * samples into existing series.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Threading;
using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.Views.ViewXY;
using LightningChartLib.WPF.Charting.SeriesXY;
using CyreNia.Model;
using System.Windows;

namespace CyreNia.ViewModel
{
    public class RecordChart : EditChart
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(RecordChart));

        // The X axis shows what part of the take the chart displays
        // (Fit settings); the takes themselves are always recorded in
        // full. The timer advances the chart during a recording: its
        // own clock, separate from the recorder's, animating between
        // feedback reports. A ramp, not leaps: chasing each report
        // would jump the axis every tick.
        private FitTypes fit;
        /// <summary>
        /// Length in seconds of the span shown in Scroll mode, never below 1, seeded from the
        /// ChartTime setting.
        /// </summary>
        private double scrollWindow;
        /// <summary>
        /// Elapsed take time in seconds as the glide currently shows it; 0 means no report yet,
        /// which Fit and ScrollWindow use to skip redrawing.
        /// </summary>
        private double takeSeconds;
        private RecordTimeGlide timeGlide;
        private DispatcherTimer timeTimer;
        /// <summary>
        /// Token passed to FineClock.Hold and Release to identify this chart's hold; exposed
        /// through TimeClockHolder.
        /// </summary>
        private readonly object timeClock = new object();

        // The take being recorded (its profile and what it is aimed at),
        // for the title and the takes list beside the chart.
        private readonly Dictionary<Guid, RecordTakeRange> takeRanges =
            new Dictionary<Guid, RecordTakeRange>();

        public RecordChart()
        {
            this.fit = FitTypes.Fit;
            // A zero or negative saved setting still gives a usable window: ChartTime 0 becomes 1
            // second.
            this.scrollWindow = Math.Max(1, Properties.Settings.Default.ChartTime);
        }

        public FitTypes Fit
        {
            get { return this.fit; }
            set
            {
                if (this.fit == value)
                {
                    return;
                }

                this.fit = value;

                // Before the first report takeSeconds is 0, so a mode change is only stored and
                // the next report applies it.
                if (this.takeSeconds > 0)
                {
                    this.ShowTime(false, overlays: true);
                }
            }
        }

        public double ScrollWindow
        {
            get { return this.scrollWindow; }
            set
            {
                // Clamped as in the constructor, so 0.5 stores 1; comparing after clamping means a
                // value that clamps to the current window causes no redraw.
                double window = Math.Max(1, value);

                if (window == this.scrollWindow)
                {
                    return;
                }

                this.scrollWindow = window;

                // The window length matters only while following the run
                if (this.takeSeconds > 0 && this.fit == FitTypes.Scroll)
                {
                    this.ShowTime(false, overlays: true);
                }
            }
        }

        // The chart's time window follows its mode; the recorded data
        // is untouched.
        private void ShowTime(bool reset, bool overlays = true)
        {
            AxisX x = this.View.XAxes[0];

            double start;
            double end;
            // For derives the span from mode, elapsed seconds, window length and the axis's revert
            // maximum; a false result leaves the axis unchanged.
            if (!RecordTimeView.For(
                this.fit, this.takeSeconds, this.scrollWindow,
                x.RangeRevertMaximum, reset, out start, out end))
            {
                return;
            }

            x.SetRange(start, end);

            // Timer ticks pass false so the glide only moves the axis and overlays wait for the
            // next full update.
            if (overlays)
            {
                this.PlaceOverlays();
            }
        }

        // The clock runs only while recorded data lies outside the window:
        // an idle timer would ask for a redraw it has nothing to show.
        private void StartTimeGlide()
        {
            if (this.timeTimer == null)
            {
                // 33 ms gives about 30 ticks a second.
                this.timeTimer = new DispatcherTimer(DispatcherPriority.Normal)
                {
                    Interval = TimeSpan.FromMilliseconds(33)
                };
                this.timeTimer.Tick += this.TimeTimer_Tick;
            }

            // Hold is taken only when the timer goes from stopped to running, so a call from each
            // report takes no further hold while it runs.
            if (!this.timeTimer.IsEnabled)
            {
                FineClock.Hold(this.timeClock);
                this.timeTimer.Start();
            }
        }

        private void StopTimeGlide()
        {
            if (this.timeTimer != null)
            {
                this.timeTimer.Stop();
            }

            // Release runs whether or not a timer exists or was running.
            FineClock.Release(this.timeClock);
        }

        private void TimeTimer_Tick(object sender, EventArgs e)
        {
            // The tick stops itself when there is no glide, Fit mode already shows the whole take,
            // or the chart is gone.
            if (this.timeGlide == null
                || this.fit == FitTypes.Fit
                || this.chart == null)
            {
                this.StopTimeGlide();
                return;
            }

            double now = TimingBurst.NowMs();

            // Advance returns true when the shown time moved; only then is takeSeconds updated and
            // the axis redrawn, with Updating set around the range change.
            if (this.timeGlide.Advance(now))
            {
                this.takeSeconds = this.timeGlide.Shown;
                this.Updating = true;
                this.ShowTime(false, overlays: false);
                this.Updating = false;
            }

            // Once the glide is idle, timer and FineClock hold are released until the next report
            // restarts them.
            if (this.timeGlide.Idle(now))
            {
                this.StopTimeGlide();
            }
        }

        internal bool TimeGliding
        {
            get { return this.timeTimer != null && this.timeTimer.IsEnabled; }
        }

        internal object TimeClockHolder
        {
            get { return this.timeClock; }
        }

        protected override void Dispose(bool disposing)
        {
            // The tick handler is detached only when disposing; the FineClock release below runs
            // on both paths.
            if (disposing && this.timeTimer != null)
            {
                this.StopTimeGlide();
                this.timeTimer.Tick -= this.TimeTimer_Tick;
            }

            FineClock.Release(this.timeClock);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Reapplies stored take ranges for the ticked profiles and resets the X axis, all under
        /// Updating, then places overlays once at the end.
        /// </summary>
        public void ResetView(IEnumerable<Profile> ticked)
        {
            this.Updating = true;

            // Ticked profiles show their takes' ranges again
            foreach (Profile profile in ticked)
            {
                RecordTakeRange range;
                // Null profiles and profiles with no stored range are skipped.
                if (profile != null && this.takeRanges.TryGetValue(profile.Id, out range))
                {
                    this.ApplyTakeRange(profile.Id, range);
                }
            }

            this.ShowTime(reset: true);

            this.Updating = false;
            this.PlaceOverlays();
        }

        /// <summary>
        /// Prepares a profile's series for a new take; interval is the sample period in
        /// milliseconds, so 10 ms gives 100 Hz. A profile without a recorded series is ignored.
        /// </summary>
        public void CreateRecordingGraphs(Profile profile, double interval)
        {
            Guid id = profile.Id;

            if (!this.recordedSeries.ContainsKey(id))
            {
                return;
            }

            double frequency = 1000.0 / interval;

            // Elapsed time restarts at zero with a fresh glide, and a running timer stops so the
            // old take's ramp cannot move the new axis.
            this.takeSeconds = 0;
            this.timeGlide = new RecordTimeGlide(interval);
            this.StopTimeGlide();

            this.Updating = true;

            this.recordedSeries[id].Clear();
            this.recordedSeries[id].SamplingFrequency = frequency;

            // The spline series is cleared but gets no frequency; speed and torque are handled
            // only where they exist for this profile.
            if (this.splineSeries.ContainsKey(id))
            {
                this.splineSeries[id].Clear();
            }

            if (this.speedSeries.ContainsKey(id))
            {
                this.speedSeries[id].Clear();
                this.speedSeries[id].SamplingFrequency = frequency;
            }

            if (this.torqueSeries.ContainsKey(id))
            {
                this.torqueSeries[id].Clear();
                this.torqueSeries[id].SamplingFrequency = frequency;
            }

            this.Updating = false;
        }

        /// <summary>
        /// Turns on hover titles for the profile's speed and torque series;
        /// DetachRecordedTitleEvents undoes it. Attaching twice subscribes each handler twice, so
        /// one detach would leave one subscription.
        /// </summary>
        public void AttachRecordedTitleEvents(Guid id)
        {
            if (speedSeries.ContainsKey(id))
            {
                speedSeries[id].AllowUserInteraction = true;
                speedSeries[id].MouseOverOn += RecordingSeries_MouseOverOn;
                speedSeries[id].MouseOverOff += RecordingSeries_MouseOverOff;
            }

            if (torqueSeries.ContainsKey(id))
            {
                torqueSeries[id].AllowUserInteraction = true;
                torqueSeries[id].MouseOverOn += RecordingSeries_MouseOverOn;
                torqueSeries[id].MouseOverOff += RecordingSeries_MouseOverOff;
            }
        }

        public void DetachRecordedTitleEvents(Guid id)
        {
            if (speedSeries.ContainsKey(id))
            {
                speedSeries[id].AllowUserInteraction = false;
                speedSeries[id].MouseOverOn -= RecordingSeries_MouseOverOn;
                speedSeries[id].MouseOverOff -= RecordingSeries_MouseOverOff;
            }

            if (torqueSeries.ContainsKey(id))
            {
                torqueSeries[id].AllowUserInteraction = false;
                torqueSeries[id].MouseOverOn -= RecordingSeries_MouseOverOn;
                torqueSeries[id].MouseOverOff -= RecordingSeries_MouseOverOff;
            }
        }

        private void RecordingSeries_MouseOverOn(object sender, MouseEventArgs e)
        {
            var series = sender as SampleDataSeries;

            if (sender == null)
            {
                return;
            }

            // Shows the hovered series' title; the Off handler hides it again.
            series.Title.Visible = true;
        }

        private void RecordingSeries_MouseOverOff(object sender, MouseEventArgs e)
        {
            var series = sender as SampleDataSeries;

            if (sender == null)
            {
                return;
            }

            series.Title.Visible = false;
        }

        /// <summary>
        /// Sets the alpha of the recorded and spline line colors through Utilities.SetTransparency;
        /// speed and torque lines are not touched.
        /// </summary>
        public void FadeBackgroundGraphs(byte alpha, Guid id)
        {
            if (recordedSeries.ContainsKey(id))
            {
                recordedSeries[id].LineStyle.Color = Utilities.SetTransparency(alpha, recordedSeries[id].LineStyle.Color);
            }

            if (splineSeries.ContainsKey(id))
            {
                splineSeries[id].LineStyle.Color = Utilities.SetTransparency(alpha, splineSeries[id].LineStyle.Color);
            }
        }

        // Show the take's range instead of the machine's full travel.
        public void ShowTakeRange(Profile profile, RecordTakeRange range)
        {
            if (profile == null || range == null || !this.recordedSeries.ContainsKey(profile.Id))
            {
                return;
            }

            // Stored before applying so ResetView can restore it; a newer range replaces the older
            // one for the same profile.
            this.takeRanges[profile.Id] = range;

            this.Updating = true;
            this.ApplyTakeRange(profile.Id, range);
            this.Updating = false;
            this.PlaceOverlays();
        }

        private void ApplyTakeRange(Guid id, RecordTakeRange range)
        {
            if (!this.recordedSeries.ContainsKey(id))
            {
                return;
            }

            // Each Y axis changes only when both of its bounds are set, and only the axis assigned
            // to that series through AssignYAxisIndex; torque gets no range here.
            if (range.PositionFrom != null && range.PositionTo != null)
            {
                this.View.YAxes[this.recordedSeries[id].AssignYAxisIndex]
                    .SetRange(range.PositionFrom.Value, range.PositionTo.Value);
            }

            if (range.SpeedFrom != null && range.SpeedTo != null
                && this.speedSeries.ContainsKey(id))
            {
                this.View.YAxes[this.speedSeries[id].AssignYAxisIndex]
                    .SetRange(range.SpeedFrom.Value, range.SpeedTo.Value);
            }
        }

        /// <summary>
        /// The cursor sits at 0 and is hidden while recording, then is shown at 0 again when it
        /// stops; StopRecording also halts the glide timer.
        /// </summary>
        public void StartRecording()
        {
            this.SetCursorPosition(0);
            this.ShowCursor(false);
        }

        public void StopRecording()
        {
            this.StopTimeGlide();
            this.SetCursorPosition(0);
            this.ShowCursor(true);
        }

        public bool CursorShown
        {
            get
            {
                // False when there is no view or no cursor, as well as when the cursor is hidden.
                return this.View != null
                    && this.View.LineSeriesCursors.Count > 0
                    && this.View.LineSeriesCursors[0].Visible;
            }
        }

        private void ShowCursor(bool shown)
        {
            if (this.View == null || this.View.LineSeriesCursors.Count == 0)
            {
                return;
            }

            this.Updating = true;
            this.View.LineSeriesCursors[0].Visible = shown;
            this.Updating = false;
        }

        /// <summary>
        /// Forwards to AddSamples; index is the take index of the last sample in the arrays.
        /// </summary>
        public void AddSample(Profile profile, double[] position, double[] speed, double[] torque, int index)
        {
            this.AddSamples(profile, position, speed, torque, index);
        }

        // A feedback report's samples in one push
        public void AddSamples(Profile profile, double[] positions, double[] speeds, double[] torques, int lastIndex)
        {
            // No data of any kind for this sample (a run that is not
            // recording): silence is not a number to draw as a point
            if (positions == null || positions.Length == 0 || !this.recordedSeries.ContainsKey(profile.Id))
            {
                return;
            }

            Guid id = profile.Id;

            this.Updating = true;

            this.recordedSeries[id].AddSamples(positions, false);

            if (this.speedSeries.ContainsKey(id))
            {
                this.speedSeries[id].AddSamples(speeds, false);
            }

            if (this.torqueSeries.ContainsKey(id))
            {
                this.torqueSeries[id].AddSamples(torques, false);
            }

            // The X axis faces the present (Fit settings). The report
            // proves how far the recorder's clock is: the timer animates
            // the ramp to it between reports
            double frequency = this.recordedSeries[id].SamplingFrequency;

            // A report can arrive before CreateRecordingGraphs set a glide; the period then comes
            // from the frequency, e.g. 100 Hz gives 10 ms, or 100 ms if no frequency is set.
            if (this.timeGlide == null)
            {
                this.timeGlide = new RecordTimeGlide(frequency > 0 ? 1000.0 / frequency : 100.0);
            }

            // Elapsed seconds are the last index over the frequency, e.g. index 250 at 100 Hz
            // reports 2.5 s; without a frequency 10 samples a second is assumed.
            this.timeGlide.Report(lastIndex / (frequency > 0 ? frequency : 1000.0 / 100.0), TimingBurst.NowMs());
            this.takeSeconds = this.timeGlide.Shown;

            // In Fit mode the axes stay as they are; otherwise each Y axis is given this report's
            // extremes, the X axis moves and the glide timer starts.
            if (this.fit != FitTypes.Fit)
            {
                this.FitRun(positions, this.View.YAxes[this.recordedSeries[id].AssignYAxisIndex]);

                if (this.speedSeries.ContainsKey(id))
                {
                    this.FitRun(speeds, this.View.YAxes[this.speedSeries[id].AssignYAxisIndex]);
                }

                if (this.torqueSeries.ContainsKey(id))
                {
                    this.FitRun(torques, this.View.YAxes[this.torqueSeries[id].AssignYAxisIndex]);
                }

                this.ShowTime(reset: false);
                this.StartTimeGlide();
            }

            this.Updating = false;
        }

        /// <summary>
        /// Only the batch's minimum and maximum reach FitValue.
        /// </summary>
        private void FitRun(double[] values, AxisY y)
        {
            this.FitValue(values.Min(), y);
            this.FitValue(values.Max(), y);
        }

   

        // A conform splices from the replaced point onward. Only the
        // curves' samples change, so nothing else on the chart moves.
        // Returns where the take ends now, -1 if those series are gone.
        public int ReplaceTakeFrom(Profile profile, int from, AlignedPiece piece)
        {
            Guid id = profile.Id;

            if (!this.recordedSeries.ContainsKey(id)
                || !this.speedSeries.ContainsKey(id)
                || !this.torqueSeries.ContainsKey(id))
            {
                return -1;
            }

            this.Updating = true;

            // All three series must exist; each is rebuilt as its samples before from followed by
            // the piece.
            this.recordedSeries[id].SamplesDouble = Spliced(this.recordedSeries[id].SamplesDouble, from, piece.Positions);
            this.speedSeries[id].SamplesDouble = Spliced(this.speedSeries[id].SamplesDouble, from, piece.Speeds);
            this.torqueSeries[id].SamplesDouble = Spliced(this.torqueSeries[id].SamplesDouble, from, piece.Torques);

            this.Updating = false;

            // The position series' count, e.g. 1000 samples spliced at 600 with a 300-sample piece
            // gives 900.
            return this.recordedSeries[id].PointCount;
        }

        private static double[] Spliced(double[] samples, int from, double[] piece)
        {
            // A from past the end keeps every sample and appends the piece; a negative from keeps
            // none, since Take returns nothing for counts below one.
            return samples
                .Take(Math.Min(from, samples.Length))
                .Concat(piece)
                .ToArray();
        }

        public void ClearRecordingGraphs(Guid id)
        {
        }
    }
}
