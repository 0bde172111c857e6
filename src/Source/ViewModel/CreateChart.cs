/*
 * Draws motion profiles over time in three stacked panes: position, speed and torque. Each profile
 * gets one Y axis per pane and four series, kept in dictionaries keyed by the profile's id.
 * LoadShow, LoadProfile and LoadNoShow dispose and clear the Y axes, rebuild the axes and series,
 * and reapply the user's pane choices. They then set ranges, splitters and cursor legends while
 * Updating is raised. Hooks on each axis and its AxisProperties recolor, retitle or rescale the
 * affected profile. While a show plays, motor reports arrive off the UI thread and are collapsed
 * to the newest one. That report is dispatched to move the cursor, either at once or by a
 * timer-driven glide, and UnLoad detaches every hook and disposes the series.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using GalaSoft.MvvmLight.Messaging;

using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.Views.ViewXY;
using LightningChartLib.WPF.Charting.SeriesXY;

using log4net;

using CoolMuscle.Communication;

using CyreNia.Model;
using CyreNia.Properties;

#endregion

namespace CyreNia.ViewModel {
  /// <summary>
  /// The class is not partial, so members used here but not declared, such as chart, View,
  /// Updating, the segment indices, PlaceOverlays and Transparent, come from ChartBase.
  /// </summary>
  public class CreateChart : ChartBase	{
    /// <summary>
    /// The enum's ordinal picks a pair in paneDefaults. RangeOf reads entries (int)pane*2 and the
    /// one after, so Position uses 0 and 1, Speed uses 2 and 3, and Torque uses 4 and 5. This order
    /// must match the array built in LoadProfileBase.
    /// </summary>
    private enum Pane {
      Position,
      Speed,
      Torque
    }

    /// <summary>
    /// The show last given to LoadShow, and null after LoadNoShow. Only its first profile's motor
    /// is hooked, and ReportIntervalMs reads that profile's sample interval.
    /// </summary>
    private Show selectedShow;
    /// <summary>
    /// All four maps are keyed by profile id and filled together in LoadProfileBase. The spline and
    /// recorded series share the profile's position axis, while speed and torque each have their
    /// own axis.
    /// </summary>
    protected Dictionary<Guid,SampleDataSeries> recordedSeries;
    protected Dictionary<Guid,SampleDataSeries> splineSeries;
    protected Dictionary<Guid,SampleDataSeries> speedSeries;
    protected Dictionary<Guid,SampleDataSeries> torqueSeries;
    /// <summary>
    /// When false, Motor_receivedStream drops each report before storing it.
    /// </summary>
    public bool inCreate = true;
    protected bool inRecording;
    /// <summary>
    /// Records whether subscribeMotor has attached the motor handlers, so a repeated connect
    /// doesn't attach them twice.
    /// </summary>
    private bool mSubscribed;
    /// <summary>
    /// -1 means no report has been taken since streaming began or the cursor was set. The next
    /// report then makes the cursor's current place the start.
    /// </summary>
    protected int firstTime = -1;
    /// <summary>
    /// The cursor position, in seconds, that report times are added to. For example, a start of 2.0
    /// s and a report time of 1500 ms put the cursor at 3.5 s.
    /// </summary>
    private double cursorStartTime;
    private static readonly ILog Log = LogManager.GetLogger(typeof(CreateChart));
    /// <summary>
    /// Maps a profile id to the profile's AxisId, which TakeAxisOf returns.
    /// </summary>
    private readonly Dictionary<Guid,Guid> takeAxes = new();
    /// <summary>
    /// Maps a profile id to the profile's Axis object, which UnitOf reads to group pane ranges by
    /// unit.
    /// </summary>
    private readonly Dictionary<Guid,Axis> takeAxisObjects = new();
    /// <summary>
    /// Holds six defaults per profile, as position, speed and torque min/max pairs, taken from its
    /// RecordedSample.
    /// </summary>
    private readonly Dictionary<Guid,double[]> paneDefaults = new();

    public CreateChart() {
      recordedSeries = new Dictionary<Guid,SampleDataSeries>();
      splineSeries = new Dictionary<Guid,SampleDataSeries>();
      speedSeries = new Dictionary<Guid,SampleDataSeries>();
      torqueSeries = new Dictionary<Guid,SampleDataSeries>();
      // The torque pane starts hidden, and every load path hides it again after ApplyPanes.
      ShowTorqueAxis = false;
    }

    /// <summary>
    /// These properties cast the layout's segment. A segment of another type at that index throws
    /// InvalidCastException.
    /// </summary>
    private CreateSegment positionSegment { get { return (CreateSegment)View.AxisLayout.Segments[positionSegmentIndex]; } }
    private CreateSegment speedSegment { get { return (CreateSegment)View.AxisLayout.Segments[speedSegmentIndex]; } }
    private CreateSegment torqueSegment { get { return (CreateSegment)View.AxisLayout.Segments[torqueSegmentIndex]; } }

    /// <summary>
    /// The getter reads the segment's own flag. The setter shows or hides the segment through the
    /// base class.
    /// </summary>
    public bool ShowPositionAxis {
      get { return positionSegment.ShowSegment; }
      set { if (value) { ShowSegment(positionSegmentIndex); } else { HideSegment(positionSegmentIndex); } }
    }

    public bool ShowSpeedAxis {
      get { return speedSegment.ShowSegment; }
      set { if (value) { ShowSegment(speedSegmentIndex); } else { HideSegment(speedSegmentIndex); } }
    }

    public bool ShowTorqueAxis {
      get { return torqueSegment.ShowSegment; }
      set { if (value) { ShowSegment(torqueSegmentIndex); } else { HideSegment(torqueSegmentIndex); } }
    }

    // The user's chosen panes, stored so the panes can be applied again whenever the chart is rebuilt.
    private bool positionWanted = true;
    private bool speedWanted = true;
    /// <summary>
    /// Holds the axes whose PropertyChanged is hooked, so UnsubscribeAxes can detach each one.
    /// Entries are compared by reference, so one Axis is listed once.
    /// </summary>
    private readonly List<Axis> subscribedAxes = new();
    /// <summary>
    /// Pairs each axis with the AxisProperties object hooked for it. The axis may later swap that
    /// object, and unhooking must reach the one actually hooked.
    /// </summary>
    private readonly List<Tuple<Axis,AxisProperties>> subscribedUnits = new();

    // Sets the panes from the user's choices.
    public void SetPanes(bool position, bool speed) {
      positionWanted = position;
      speedWanted = speed;
      // ApplyPanes runs with Updating raised, and the splitters and legends are placed only after
      // it is lowered.
      Updating = true;
      ApplyPanes();
      Updating = false;
      UpdateSplitterPositions();
      UpdateCursorLegendPositions();
    }

    /// <summary>
    /// Always null in this class. ChartPanes receives it with the wanted flags, so an override can
    /// change which panes show.
    /// </summary>
    public virtual bool? EditingSpeed { get { return null; } }

    /// <summary>
    /// Recomputes both pane flags from the stored wishes, so any rebuild that calls this restores
    /// the user's choice. Torque is not touched here, which is why callers set ShowTorqueAxis to
    /// false after it.
    /// </summary>
    protected void ApplyPanes() {
      ShowPositionAxis = ChartPanes.ShowsPosition(positionWanted, speedWanted, EditingSpeed);
      ShowSpeedAxis = ChartPanes.ShowsSpeed(positionWanted, speedWanted, EditingSpeed);
    }

    protected override void Dispose(bool disposing) {
      // The glide timer is stopped first so FineClock is released, then its tick is detached.
      // UnLoad drops every series and hook before the base disposes.
      if (disposing) {
        if (glideTimer != null) {
          StopGlideTimer();
          glideTimer.Tick -= GlideTimer_Tick;
        }

        glide = null;
        UnLoad();
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// Rebuilds the chart for every profile of a show. Existing Y axes are disposed and cleared
    /// first. Each profile then gets its axes and series, its data and its axis hooks. An empty
    /// show gets generic axes instead.
    /// </summary>
    public void LoadShow(Show show) {
      selectedShow = show; ;
      SingleProfile = null;
      Updating = true;
      double? WhichTimeMin = null;
      double? WhichTimeMax = null;
      var yaxes = chart.ViewXY;
      foreach (var y in yaxes.YAxes) {
        y.Dispose();
      }

      yaxes.YAxes.Clear();
      chart.Title.Text = show.Name;
      foreach (Profile p in show.Profiles) {
        Guid profileId = p.Id;
        p.Axis.ProfileID = profileId;
        SubscribeAxis(p.Axis);
        LoadProfileBase(p);
        // Pane choices are reapplied after each profile's axes are added, and torque is hidden
        // again.
        ApplyPanes();
        ShowTorqueAxis = false;
        LoadProfileSplineData(p);
        splineSeries[profileId].Title.Text = p.Name;
        splineSeries[profileId].Title.Visible = false;
        splineSeries[profileId].LegendBoxIndex = 0;
        if (splineSeries[profileId].SamplesDouble.Length > 0) {
          WhichTimeMin = WhichTimeMin == null ? splineSeries[profileId].SamplesDouble.Min() : Math.Min((double) WhichTimeMin, splineSeries[profileId].SamplesDouble.Min());
          WhichTimeMax = WhichTimeMax == null ? splineSeries[profileId].SamplesDouble.Max() : Math.Max((double) WhichTimeMax, splineSeries[profileId].SamplesDouble.Max());
        } else {
          WhichTimeMin = WhichTimeMax = 0.0;
        }

        // LoadAllRecordedData loads the recorded, speed and torque data, and loads the spline
        // again too.
        LoadAllRecordedData(p);
      }

      if (show.Profiles.Count > 0) {
        // Only the first profile's motor is hooked. Its reports move the cursor, and its
        // SplineStreaming change resets the start.
        if (show.Profiles[0].Axis.Motor != null) {
          show.Profiles[0].Axis.Motor.receivedStream += Motor_receivedStream;
          show.Profiles[0].Axis.Motor.PropertyChanged += Motor_PropertyChanged;
        }
      } else {
        CreateGenericYAxes();
        ApplyPanes();
        ShowTorqueAxis = false;
      }

      CreateCursorLegends();
      // Two constant lines are bound to Y axes 0 and 1. When a profile is loaded, these are the
      // first profile's position and speed axes, the first two that LoadProfileBase adds.
      chart.ViewXY.ConstantLines[0].AssignYAxisIndex = 0;
      chart.ViewXY.ConstantLines[1].AssignYAxisIndex = 1;
      // The show overload fits each pane across all profiles together.
      SetRanges(show);
      UpdateSplitterPositions();
      // Cursor legends are refreshed at the cursor's current x before they are placed.
      UpdateCursor(chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis);
      UpdateCursorLegendPositions();
      Updating = false;
    }

    /// <summary>
    /// Unloads everything, then leaves only generic axes and the time span from settings.
    /// </summary>
    public void LoadNoShow() {
      UnLoad();
      selectedShow = null;
      SingleProfile = null;
      Updating = true;
      var yaxes = chart.ViewXY;
      foreach (var y in yaxes.YAxes) {
        y.Dispose();
      }

      yaxes.YAxes.Clear();
      chart.Title.Text = string.Empty;
      CreateGenericYAxes();
      ApplyPanes();
      ShowTorqueAxis = false;
      chart.ViewXY.ConstantLines[0].AssignYAxisIndex = 0;
      chart.ViewXY.ConstantLines[1].AssignYAxisIndex = 1;
      // A null show makes SetRanges take the X maximum from Settings.Default.ChartTime.
      SetRanges((Show) null);
      Updating = false;
      UpdateSplitterPositions();
      UpdateCursorLegendPositions();
    }

    /// <summary>
    /// Runs the same rebuild as LoadShow for a single profile, which becomes SingleProfile.
    /// selectedShow is left as it was, no motor is hooked, and each pane is fitted to this profile
    /// alone.
    /// </summary>
    public void LoadProfile(Profile profile) {
      Updating = true;
      double? WhichTimeMin = null;
      double? WhichTimeMax = null;
      var yaxes = chart.ViewXY;
      foreach (var y in yaxes.YAxes) {
        y.Dispose();
      }

      yaxes.YAxes.Clear();
      chart.Title.Text = profile.Name;
      SingleProfile = profile;
      Guid id = profile.Id;
      profile.Axis.ProfileID = id;
      SubscribeAxis(profile.Axis);
      LoadProfileBase(profile);
      ApplyPanes();
      ShowTorqueAxis = false;
      LoadProfileSplineData(profile);
      splineSeries[id].Title.Text = profile.Name;
      splineSeries[id].Title.Visible = false;
      splineSeries[id].LegendBoxIndex = 0;
      if (splineSeries[id].SamplesDouble.Length > 0) {
        WhichTimeMin = WhichTimeMin == null ? splineSeries[id].SamplesDouble.Min() : Math.Min((double) WhichTimeMin, splineSeries[id].SamplesDouble.Min());
        WhichTimeMax = WhichTimeMax == null ? splineSeries[id].SamplesDouble.Max() : Math.Max((double) WhichTimeMax, splineSeries[id].SamplesDouble.Max());
      } else {
        WhichTimeMin = WhichTimeMax = 0.0;
      }

      LoadAllRecordedData(profile);

      CreateCursorLegends();
      chart.ViewXY.ConstantLines[0].AssignYAxisIndex = 0;
      chart.ViewXY.ConstantLines[1].AssignYAxisIndex = 1;
      SetRanges(profile);
      UpdateSplitterPositions();
      UpdateCursor(chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis);
      UpdateCursorLegendPositions();
      Updating = false;
    }

    /// <summary>
    /// Removing the handler before adding it keeps one handler per axis, even when the same profile
    /// is loaded again. A null axis is ignored.
    /// </summary>
    private void SubscribeAxis(Axis axis) {
      if (axis == null) {
        return;
      }

      axis.PropertyChanged -= Axis_PropertyChanged;
      axis.PropertyChanged += Axis_PropertyChanged;
      if (!subscribedAxes.Any(a => ReferenceEquals(a,axis))) {
        subscribedAxes.Add(axis);
      }

      // The unit hook is renewed each time, because the axis's AxisProperties may have been
      // replaced since the last load.
      SubscribeUnit(axis);
    }

    private void SubscribeUnit(Axis axis) {
      // Any earlier pair for this axis is dropped first, so an axis never holds two unit hooks. A
      // null AxisProperties leaves the axis with none.
      UnsubscribeUnit(axis);
      if (axis.AxisProperties == null) {
        return;
      }

      axis.AxisProperties.PropertyChanged += AxisProperties_PropertyChanged;
      subscribedUnits.Add(Tuple.Create(axis,axis.AxisProperties));
    }

    private void UnsubscribeUnit(Axis axis) {
      // Detaches from the AxisProperties stored when subscribing, which may no longer be
      // axis.AxisProperties.
      foreach (Tuple<Axis,AxisProperties> u in subscribedUnits.Where(u => ReferenceEquals(u.Item1,axis))) {
        u.Item2.PropertyChanged -= AxisProperties_PropertyChanged;
      }

      subscribedUnits.RemoveAll(u => ReferenceEquals(u.Item1,axis));
    }

    private void AxisProperties_PropertyChanged(object sender,PropertyChangedEventArgs e) {
      // Only unit-name changes matter here. Every axis whose pair holds this same AxisProperties
      // object is retitled, so two axes sharing one unit object are both updated.
      if (e.PropertyName != "UnitName") {
        return;
      }

      // the unit appears in the axes' titles
      foreach (Tuple<Axis,AxisProperties> unit in subscribedUnits.Where(u => ReferenceEquals(u.Item2,sender)).ToList()) {
        SetTitles(unit.Item1);
      }

      // Ranges are grouped by unit, so with SameScale on, the position and speed panes are refit.
      // Torque is not refit here.
      if (sameScale) {
        Updating = true;
        SetPositionRange();
        SetSpeedRange();
        Updating = false;
        PlaceOverlays();
      }
    }

    private void UnsubscribeAxes() {
      // Detaches every recorded hook and forgets them, for UnLoad.
      foreach (Axis a in subscribedAxes) {
        a.PropertyChanged -= Axis_PropertyChanged;
      }

      subscribedAxes.Clear();
      foreach (Tuple<Axis,AxisProperties> u in subscribedUnits) {
        u.Item2.PropertyChanged -= AxisProperties_PropertyChanged;
      }

      subscribedUnits.Clear();
    }

    private void UnsubscribeAxis(Axis axis) {
      if (axis == null) {
        return;
      }

      // Detaches a single profile's axis and its unit hook, leaving other profiles hooked.
      axis.PropertyChanged -= Axis_PropertyChanged;
      subscribedAxes.RemoveAll(a => ReferenceEquals(a,axis));
      UnsubscribeUnit(axis);
    }

    private void Axis_PropertyChanged(object sender,PropertyChangedEventArgs e) {
      Axis axis = sender as Axis;
      // Each case maps a changed axis property to the refresh it needs. Other properties are
      // ignored.
      switch (e.PropertyName) {
        case "IsConnected": {
          // Only the first profile of the selected show has its motor hooked, so connection
          // changes on other axes are ignored.
          if (selectedShow != null && selectedShow.Profiles.Count > 0 && ReferenceEquals(axis,selectedShow.Profiles[0].Axis)) {
            subscribeMotor(axis);
          }
          break;
        }

        case "Color": {
          SetColors(axis);
          break;
        }

        case "Name": {
          SetTitles(axis);
          break;
        }

        case "AxisProperties": {
          // The axis's unit was replaced: track the new one and name it in the titles.
          if (axis != null) {
            SubscribeUnit(axis);
            SetTitles(axis);
          }

          break;
        }
      }
    }

    private void subscribeMotor(Axis axis) {
      // A disconnect detaches both handlers, and a connect attaches them only if they aren't
      // already attached. mSubscribed then follows the connection state. An axis without a motor
      // changes nothing.
      if (axis.Motor != null) {
        if (axis.IsConnected == false) {
          axis.Motor.receivedStream -= Motor_receivedStream;
          axis.Motor.PropertyChanged -= Motor_PropertyChanged;
        } else {
          if (!mSubscribed) {
            axis.Motor.receivedStream += Motor_receivedStream;
            axis.Motor.PropertyChanged += Motor_PropertyChanged;
          }
        }

        mSubscribed = axis.IsConnected;
      }
    }

    private void Motor_PropertyChanged(object sender,PropertyChangedEventArgs e) {
      // When streaming begins, firstTime is set to -1 so the next report starts playback from the
      // cursor's current x.
      if (e.PropertyName == "SplineStreaming") {
        if ((sender as MotorConnection).SplineStreaming == true) {
          firstTime = -1;
          cursorStartTime = chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis;
        }
      }
    }

    // The motor's reports arrive on their own thread. Each one overwrites the single held
    // report, and only one dispatch at a time is queued to take the latest onto the chart's
    // thread, so reports that were replaced in the meantime are never drawn.
    private readonly object reportGate = new();
    /// <summary>
    /// Holds position, speed, torque and time, in that order, guarded by reportGate. It becomes
    /// null once taken.
    /// </summary>
    private int[] latestReport;
    /// <summary>
    /// Set to 1 while a dispatch is pending and 0 otherwise. It is an int so Interlocked can swap
    /// it.
    /// </summary>
    private int reportQueued;

    internal void Motor_receivedStream(int time,int position,int speed,int torque,int id) {
      if (!inCreate) {
        return;
      }

      // Each report overwrites the held one. Only the caller that flips reportQueued from 0 to 1
      // queues a dispatch; the others return, and their report is either replaced or taken by the
      // pending dispatch.
      lock (reportGate) {
        latestReport = new[] { position,speed,torque,time };
      }

      // Exchange returns the old value, so a nonzero result means a dispatch is already queued.
      if (Interlocked.Exchange(ref reportQueued,1) != 0) {
        return;
      }

      try {
        // The dispatch is queued at Loaded priority, below Render, so drawing runs before reports
        // are applied.
        chart.Dispatcher.BeginInvoke((Action) TakeLatestReport,DispatcherPriority.Loaded);
      } catch (Exception x) {
        // The flag is reset so later reports can queue a new dispatch after a failure.
        Interlocked.Exchange(ref reportQueued,0);
        Log.Warn("The chart couldn't take a motor's report",x);
      }
    }

    private void TakeLatestReport() {
      // The flag is cleared before the report is taken. A report stored after this point then
      // queues a fresh dispatch instead of waiting for the next report.
      Interlocked.Exchange(ref reportQueued,0);
      int[] report;
      lock (reportGate) {
        report = latestReport;
        latestReport = null;
      }

      // Nothing is done when no report is held or the chart has no view.
      if (report == null || chart == null || chart.ViewXY == null) {
        return;
      }

      try {
        FeedNewDataToChart(report[0],report[1],report[2],report[3]);
      } catch (Exception x) {
        Log.Warn("The chart couldn't take a motor's report",x);
      }
    }

    /// <summary>
    /// Moves the cursor and makes that position the new playback start. Setting firstTime to -1
    /// lets the next report restart from it.
    /// </summary>
    protected void SetCursorPosition(double position) {
      Updating = true;
      chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis = cursorStartTime = position;
      firstTime = -1;
      Updating = false;
    }

    /// <summary>Where the cursor is, in seconds. <see cref="SetCursorPosition"/> sets it.</summary>
    public double CursorPosition { get { return chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis; } }

    /// <summary>Moves the cursor to the given second.</summary>
    public void MoveCursor(double seconds) { chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis = seconds; }

    private void FeedNewDataToChart(int position,int speed,int torque,int time) {
      // The first report after streaming starts takes the cursor's place as the start of playback.
      if (firstTime == -1) {
        firstTime = time;
        cursorStartTime = chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis;
        glide = null;

        // Announce that the show has started.
        Messenger.Default.Send(new ShowStartedMessage());
      }

      // The report time is treated as milliseconds. For example, 2500 ms becomes 2.5 s, and with a
      // start of 10 s the cursor aims at 12.5 s.
      double seconds = time / 1000.0;
      if (glideCursor) {
        // Aim the cursor at the report and let the glide timer move it there.
        if (glide == null) {
          // The glide is seeded with the start and the expected gap between reports.
          glide = new CursorGlide(cursorStartTime,ReportIntervalMs());
        }

        // Each target is stamped with TimingBurst.NowMs so the glide can pace its travel.
        // StartGlide does nothing if the timer already runs.
        glide.Report(cursorStartTime + seconds,TimingBurst.NowMs());
        StartGlide();
      } else {
        // Without gliding, the cursor jumps straight to the target.
        Updating = true;
        chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis = cursorStartTime + seconds;
        Updating = false;
      }
    }

    // While gliding, the cursor travels between the motor's reports on a timer instead of
    // jumping to each one.
    private CursorGlide glide;
    private DispatcherTimer glideTimer;
    private bool glideCursor;

    /// <summary>Glides the cursor to the motor's report rather than jumping to each one, while a show plays. Clearing it moves to the newest at once.</summary>
    public bool GlideCursor {
      get { return glideCursor; }
      set {
        if (glideCursor == value) {
          return;
        }

        glideCursor = value;
        if (value == false) {
          EndGlide();
        }
      }
    }

    /// <summary>Milliseconds between two of the motor's reports, 100 when the show doesn't say.</summary>
    private double ReportIntervalMs() {
      // For example, an Interval of 50 gives 50. An interval of 0 or less, no show, no profiles or
      // no RecordedSample give 100.
      double interval = selectedShow != null && selectedShow.Profiles.Count > 0 && selectedShow.Profiles[0].RecordedSample != null ? selectedShow.Profiles[0].RecordedSample.Interval : 0;
      return interval > 0 ? interval : 100;
    }

    private void StartGlide() {
      // The timer is made once and ticks every 33 ms, about 30 times a second. A running timer
      // returns early, so FineClock.Hold is called once per run.
      if (glideTimer == null) {
        glideTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(33) };
        glideTimer.Tick += GlideTimer_Tick;
      }

      if (glideTimer.IsEnabled) {
        return;
      }

      // The fine clock is held for as long as the glide timer runs.
      FineClock.Hold(this);
      glideTimer.Start();
    }

    // Every way the timer can be switched off goes through here, so the fine clock is always released.
    private void StopGlideTimer() {
      if (glideTimer != null) {
        glideTimer.Stop();
      }

      // Release runs whether or not the timer was running, for example when EndGlide is called
      // before any glide started.
      FineClock.Release(this);
    }

    /// <summary>Whether a glide is still travelling, so anything that would paint again can wait for it to land.</summary>
    internal bool Gliding { get { return glideTimer != null && glideTimer.IsEnabled; } }

    private void GlideTimer_Tick(object sender,EventArgs e) {
      // The timer stops itself when gliding was turned off or the glide was cleared.
      if (glide == null || !glideCursor) {
        StopGlideTimer();
        return;
      }

      double now = TimingBurst.NowMs();
      // A null result leaves the cursor where it is for this tick.
      double? seconds = glide.At(now);
      if (seconds != null) {
        Updating = true;
        chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis = seconds.Value;
        Updating = false;
      }

      // Once the glide reports idle, the timer stops and FineClock is released until the next
      // report.
      if (glide.Idle(now)) {
        StopGlideTimer();
      }
    }

    // Stops the glide at once and puts the cursor on the newest report. Used when gliding is switched off.
    private void EndGlide() {
      StopGlideTimer();
      if (glide != null) {
        if (glide.Newest != null && chart != null) {
          Updating = true;
          chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis = glide.Newest.Value;
          Updating = false;
        }
      }

      // The glide is cleared so the next report builds a fresh one from cursorStartTime.
      glide = null;
    }

    private void Title_MouseOverOff(object sender,MouseEventArgs e) {
      // Hides a series' title when the pointer leaves it. UnLoad detaches this pair of handlers
      // from the spline series.
      SampleDataSeries series = sender as SampleDataSeries;
      if (series == null) {
        return;
      }

      series.Title.Visible = false;
    }

    private void Title_MouseOverOn(object sender,MouseEventArgs e) {
      SampleDataSeries series = sender as SampleDataSeries;
      if (series == null) {
        return;
      }

      series.Title.Visible = true;
    }

    // The theme recolors every axis and title; the series follow their own axis, so restyle those too.
    protected override void ApplyTheme(ChartPalette from,ChartPalette to) {
      base.ApplyTheme(from,to);
      AxisYList yaxes = chart.ViewXY.YAxes;
      foreach (Dictionary<Guid,SampleDataSeries> all in new[] { splineSeries,speedSeries,torqueSeries }) {
        foreach (SampleDataSeries series in all.Values) {
          // The index check skips series whose axis is gone. Recorded series share the position
          // axis and are left out of this loop.
          if (series.AssignYAxisIndex >= 0 && series.AssignYAxisIndex < yaxes.Count) {
            AxisY axis = yaxes[series.AssignYAxisIndex];
            axis.AxisColor = series.LineStyle.Color;
            axis.Title.Color = axis.AxisColor;
          }
        }
      }
    }

    /// <summary>Applies the axis's own color to every series and Y axis of its profile, by its ProfileID.</summary>
    public void SetColors(Axis axis) {
      Guid id = axis.ProfileID;
      // Profiles that are not on the chart are ignored.
      if (!HasProfile(id)) {
        return;
      }

      Updating = true;
      UpdateColors(splineSeries[id],axis.Color);
      // The recorded line is made transparent so only the spline shows in the axis color.
      // ShowRecordedSeriesLine reverses this.
      UpdateColors(recordedSeries[id],Transparent);
      UpdateColors(speedSeries[id],axis.Color);
      UpdateColors(torqueSeries[id],axis.Color);
      // The recorded series needs no axis color of its own, because it shares the spline's
      // position axis.
      SetYAxisColor(splineSeries[id],axis.Color);
      SetYAxisColor(speedSeries[id],axis.Color);
      SetYAxisColor(torqueSeries[id],axis.Color);
      Updating = false;
    }

    public void SetTitles(Axis axis) {
      if (axis == null) {
        return;
      }

      Guid id = axis.ProfileID;
      if (!HasProfile(id)) {
        return;
      }

      Updating = true;
      // The position and speed axes take their titles from AxisTitles, and the torque axis takes
      // the plain name. Every series of the profile is then titled with the axis name.
      SetYAxisTitle(splineSeries[id],AxisTitles.Position(axis));
      SetYAxisTitle(speedSeries[id],AxisTitles.Speed(axis));
      if (torqueSeries.ContainsKey(id)) {
        SetYAxisTitle(torqueSeries[id],axis.Name);
      }

      foreach (Dictionary<Guid,SampleDataSeries> all in new[] { splineSeries,recordedSeries,speedSeries,torqueSeries }) {
        SampleDataSeries series;
        if (all.TryGetValue(id,out series)) {
          series.Title.Text = axis.Name;
        }
      }

      // In single-profile mode, the chart title follows the profile's axis name.
      if (SingleProfile != null) {
        if (SingleProfile.Id.Equals(id)) {
          chart.Title.Text = axis.Name;
        }
      }

      // Cursor legends are rebuilt at the cursor's current x and repositioned after the retitle.
      UpdateCursor(chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis);
      UpdateCursorLegendPositions();
      Updating = false;
    }

    private void SetYAxisTitle(SampleDataSeries s,string title) {
      int index = s.AssignYAxisIndex;
      // An index outside YAxes leaves the title unchanged.
      if (index >= 0 && index < chart.ViewXY.YAxes.Count) {
        chart.ViewXY.YAxes[index].Title.Text = title;
      }
    }

    /// <summary>True when the chart is showing this profile's axis.</summary>
    public bool HasProfile(Guid id) { return recordedSeries.ContainsKey(id) && splineSeries.ContainsKey(id); }

    /// <summary>The profiles whose axes are on the chart.</summary>
    public IEnumerable<Guid> LoadedProfileIds { get { return recordedSeries.Keys.ToList(); } }

    /// <summary>
    /// Set by LoadProfile. Cleared by LoadShow and LoadNoShow, and by either UnLoad overload when
    /// it removes this profile.
    /// </summary>
    public Profile SingleProfile { get; private set; }

    /// <summary>The axis a series belongs to, so a selection made on a chart's legend reaches every profile whose axis it is. Null for series the chart made itself.</summary>
    public Guid? TakeAxisOf(SampleDataSeries series) {
      // Only spline series are searched. A series from another map, or a profile with no takeAxes
      // entry, gives null.
      foreach (KeyValuePair<Guid,SampleDataSeries> pair in splineSeries) {
        if (ReferenceEquals(pair.Value,series)) {
          Guid axisId;
          return takeAxes.TryGetValue(pair.Key,out axisId) ? (Guid?) axisId : null;
        }
      }

      return null;
    }

    public void ShowRecordedSeriesLine(Profile profile) {
      if (!HasProfile(profile.Id)) {
        return;
      }

      // the smoothed line yields to the measured one while the recording has focus
      ReadOutInstead(splineSeries[profile.Id],recordedSeries[profile.Id]);
      // Reverses SetColors' choice: the spline becomes transparent and the recorded line takes the
      // axis color.
      UpdateColors(splineSeries[profile.Id],Transparent);
      UpdateColors(recordedSeries[profile.Id],profile.Axis.Color);

      TrackInstead(splineSeries[profile.Id],recordedSeries[profile.Id]);
    }

    private void SetYAxisColor(SampleDataSeries sds,Color color) {
      // This relies on the series' axis index being on the chart, as it is after LoadProfileBase.
      chart.ViewXY.YAxes[sds.AssignYAxisIndex].AxisColor = color;
    }

    public void SetRanges(Show show) {
      Updating = true;
      // X runs from 0 to the show's MaxX when any profile has data, and otherwise to
      // Settings.Default.ChartTime. Scroll returns to 0, and each pane is then fitted across all
      // profiles.
      chart.ViewXY.XAxes[0].RangeRevertMinimum = 0.0;
      chart.ViewXY.XAxes[0].RangeRevertMaximum = show != null && show.Profiles.Count(x => x.HasData()) > 0 ? show.MaxX : Settings.Default.ChartTime;
      chart.ViewXY.XAxes[0].SetRange(0,chart.ViewXY.XAxes[0].RangeRevertMaximum);
      chart.ViewXY.XAxes[0].ScrollPosition = 0.0;
      SetPositionRange();
      SetSpeedRange();
      SetTorqueRange();
      // With more than three Y axes, as when a second profile adds its three, the major grid is
      // hidden on every axis from index 2 on.
      if (chart.ViewXY.YAxes.Count > 3) {
        for (int i = 2; i < chart.ViewXY.YAxes.Count; i++) {
          chart.ViewXY.YAxes[i].MajorGrid.Visible = false;
        }
      }

      Updating = false;

      // Overlays are placed after Updating is lowered, so they see the new ranges.
      PlaceOverlays();
    }

    public void SetRanges(Profile profile) {
      Updating = true;
      chart.ViewXY.XAxes[0].RangeRevertMinimum = 0.0;
      // An empty profile that belongs to a show takes the show's MaxX, so its time axis spans the
      // whole show.
      chart.ViewXY.XAxes[0].RangeRevertMaximum = (profile.Count == 0 && profile.AssociatedShow != null) ? profile.AssociatedShow.MaxX : profile.MaxX;
      chart.ViewXY.XAxes[0].SetRange(0,chart.ViewXY.XAxes[0].RangeRevertMaximum);
      chart.ViewXY.XAxes[0].ScrollPosition = 0.0;
      SetPositionRange(profile);
      SetSpeedRange(profile);
      SetTorqueRange(profile);
      if (chart.ViewXY.YAxes.Count > 3) {
        for (int i = 2; i < chart.ViewXY.YAxes.Count; i++) {
          chart.ViewXY.YAxes[i].MajorGrid.Visible = false;
        }
      }

      Updating = false;

      PlaceOverlays();
    }

    /// <summary>Scales the position series together. With SameScale set they are held to one scale.</summary>
    public void SetPositionRange() {
      FitPane(splineSeries,Pane.Position);
    }

    /// <summary>Scales one position series by its own values.</summary>
    public void SetPositionRange(Profile profile) {
      FitY(profile.Id,splineSeries[profile.Id],Pane.Position);
    }

    public void SetSpeedRange() {
      FitPane(speedSeries,Pane.Speed);
    }

    public void SetSpeedRange(Profile proffile) {
      FitY(proffile.Id,speedSeries[proffile.Id],Pane.Speed);
    }

    public void SetTorqueRange() {
      FitPane(torqueSeries,Pane.Torque);
    }

    private bool sameScale;
    public bool SameScale {
      get { return sameScale; }
      // Changing the value refits all three panes at once. Setting an unchanged value does
      // nothing.
      set {
        if (sameScale == value) {
          return;
        }

        sameScale = value;
        Updating = true;
        SetPositionRange();
        SetSpeedRange();
        SetTorqueRange();
        Updating = false;
        PlaceOverlays();
      }
    }

    // Lays a pane's series out against one another. Each series is fitted first, then the
    // ranges are either shared or kept apart, grouped by the unit each axis measures in.
    private void FitPane(Dictionary<Guid,SampleDataSeries> series,Pane pane) {
      var members = series.ToList();
      double[] from = new double[members.Count];
      double[] to = new double[members.Count];
      double[] lowest = new double[members.Count];
      double[] highest = new double[members.Count];
      for (int i = 0; i < members.Count; i++) {
        // Each member's own range and data extremes are collected into parallel arrays indexed
        // like members.
        RangeOf(members[i].Key,members[i].Value,pane,out from[i],out to[i],out lowest[i],out highest[i]);
      }

      // Each profile's unit comes from its axis, or null when the axis or AxisProperties is
      // missing. The units go to ChartRanges with the arrays.
      var titles = members.Select(t => UnitOf(t.Key)).ToList();
      // Share or Still work on the arrays, and the resulting from and to values are applied to
      // each member's axis.
      if (sameScale) {
        ChartRanges.Share(titles,from,to,lowest,highest);
      } else {
        ChartRanges.Still(titles,from,to,lowest,highest);
      }

      for (int i = 0; i < members.Count; i++) {
        ApplyRange(members[i].Value,from[i],to[i]);
      }
    }

    // The unit an axis measures in, so two axes over one pane can be kept to one unit.
    private string UnitOf(Guid id) {
      Axis axis;
      // A profile unknown to takeAxisObjects also gives null.
      if (!takeAxisObjects.TryGetValue(id,out axis) || axis == null || axis.AxisProperties == null) {
        return null;
      }

      return axis.AxisProperties.UnitName;
    }

    /// <summary>Scales one profile's torque series by its own values.</summary>
    public void SetTorqueRange(Profile profile) {
      FitY(profile.Id,torqueSeries[profile.Id],Pane.Torque);
    }

    // Scales one series by its own values.
    private void FitY(Guid id,SampleDataSeries s,Pane pane) {
      double from,to;
      double lowest,highest;
      // Fitting alone ignores the data extremes that FitPane would use for grouping.
      RangeOf(id,s,pane,out from,out to,out lowest,out highest);
      ApplyRange(s,from,to);
    }

    // The extremes of one series and the range that would scale it alone. The pane picks its own defaults and fallbacks.
    private void RangeOf(Guid id,SampleDataSeries s,Pane pane,out double from,out double to,out double lowest,out double highest) {
      double minY = 0.0;
      double maxY = 0.0;
      // NaN extremes mark an empty series, whose minY and maxY stay 0.
      lowest = highest = double.NaN;
      if (s.PointCount > 0) {
        double minX,maxX;
        s.GetXMinMax(out minX,out maxX);
        // Y extremes are taken over the series' full X span.
        s.GetMinMaxFromXRange(out minY,out maxY,minX,maxX);
        lowest = minY;
        highest = maxY;
      }

      double[] defaults;
      paneDefaults.TryGetValue(id,out defaults);
      // For example, Speed (1) reads defaults[2] and defaults[3]. A profile with no stored
      // defaults passes 0.0 for both.
      int offset = (int) pane * 2;
      switch (pane) {
        case Pane.Speed:
          ChartRanges.Default(defaults != null ? defaults[offset] : 0.0,defaults != null ? defaults[offset + 1] : 0.0,Settings.Default.ChartMinSpeed,Settings.Default.ChartMaxSpeed,out from,out to);
          break;
        case Pane.Torque:
          ChartRanges.Default(defaults != null ? defaults[offset] : 0.0,defaults != null ? defaults[offset + 1] : 0.0,Settings.Default.ChartMinTorque,Settings.Default.ChartMaxTorque,out from,out to);
          break;
        default:
          ChartRanges.Default(defaults != null ? defaults[offset] : 0.0,defaults != null ? defaults[offset + 1] : 0.0,Settings.Default.ChartMinPosition,Settings.Default.ChartMaxPosition,out from,out to);
          break;
      }

      // ChartRanges.For takes the point count and data extremes along with the defaults, and its
      // results replace from and to.
      ChartRanges.For(s.PointCount,minY,maxY,from,to,out from,out to);
    }

    private void ApplyRange(SampleDataSeries s,double from,double to) {
      AxisY axis = chart.ViewXY.YAxes[s.AssignYAxisIndex];
      // The revert limits are set too, so reverting the axis returns to this same fit.
      axis.RangeRevertMinimum = from;
      axis.RangeRevertMaximum = to;
      axis.SetRange(from,to);
    }

    /// <summary>
    /// Creates the profile's three Y axes in position, speed, torque order, each starting at 0 to
    /// 10 until SetRanges fits it. RecordedSample must be set, since its defaults are read.
    /// </summary>
    private void LoadProfileBase(Profile profile) {
      Updating = true;

      Guid id = profile.Axis.ProfileID = profile.Id;
      takeAxes[id] = profile.AxisId;
      takeAxisObjects[id] = profile.Axis;
      RecordedSample rs = profile.RecordedSample;
      // The order must follow Pane: the position pair, then the speed pair, then the torque pair.
      paneDefaults[id] = new double[] { rs.DefaultMinPosition,rs.DefaultMaxPosition,rs.Speed.DefaultMinPosition,rs.Speed.DefaultMaxPosition,rs.Torque.DefaultMinPosition,rs.Torque.DefaultMaxPosition };
      AxisY position = new AxisY(chart.ViewXY);
      ChartPalette.Current.StyleAxis(position);
      position.AxisColor = profile.Axis.Color;
      position.Title.Text = AxisTitles.Position(profile.Axis);
      position.Title.Color = position.AxisColor;
      position.SetRange(0.0,10.0);
      position.SegmentIndex = positionSegmentIndex;
      chart.ViewXY.YAxes.Add(position);
      splineSeries[id] = CreateSampleDataSeries(position,profile.Axis.Color);
      // 1000 samples per second matches LoadProfileSplineData.
      splineSeries[id].SamplingFrequency = 1000;
      splineSeries[id].LineStyle.Width = 4;
      splineSeries[id].Title.Text = profile.Name;
      splineSeries[id].Title.Visible = false;
      splineSeries[id].CursorTrackEnabled = true;
      recordedSeries[id] = CreateSampleDataSeries(position,profile.Axis.Color);
      recordedSeries[id].Title.Visible = false;
      recordedSeries[id].Title.Text = profile.Name;
      // The recorded line stays out of the legend box and off the cursor track, while the spline
      // tracks the cursor.
      recordedSeries[id].ShowInLegendBox = false;
      recordedSeries[id].LineStyle.Width = 4;
      recordedSeries[id].CursorTrackEnabled = false;
      AxisY speed = new AxisY(chart.ViewXY);
      ChartPalette.Current.StyleAxis(speed);
      speed.AxisColor = profile.Axis.Color;

      speed.Title.Text = AxisTitles.Speed(profile.Axis);
      speed.Title.Color = speed.AxisColor;
      speed.SetRange(0.0,10.0);
      speed.SegmentIndex = speedSegmentIndex;
      chart.ViewXY.YAxes.Add(speed);
      speedSeries[id] = CreateSampleDataSeries(speed,profile.Axis.Color);
      speedSeries[id].Title.Visible = false;
      speedSeries[id].Title.Text = profile.Name;

      AxisY torque = new AxisY(chart.ViewXY);
      ChartPalette.Current.StyleAxis(torque);
      torque.AxisColor = profile.Axis.Color;
      torque.Title.Text = profile.Name;
      torque.Title.Color = torque.AxisColor;
      torque.SetRange(0.0,10.0);
      torque.SegmentIndex = torqueSegmentIndex;
      chart.ViewXY.YAxes.Add(torque);
      torqueSeries[id] = CreateSampleDataSeries(torque,profile.Axis.Color);
      torqueSeries[id].Title.Visible = false;
      torqueSeries[id].Title.Text = profile.Name;

      // SetColors runs last because it needs all four maps filled for this id. It also leaves the
      // recorded line transparent.
      SetColors(profile.Axis);
      UpdateVisibililty(profile);

      Updating = false;
    }

    private void LoadProfileData(Profile profile) {
      Updating = true;
      Guid id = profile.Id;
      LoadAllRecordedData(profile);

      Updating = false;
    }

    /// <summary>
    /// Values are copied with ToArray, so later changes to the sample don't reach the chart until
    /// reloaded. A profile not on the chart is ignored.
    /// </summary>
    public void LoadRecordedData(Profile profile) {
      Updating = true;
      Guid id = profile.Id;

      if (recordedSeries.ContainsKey(id)) {
        recordedSeries[id].SamplesDouble = profile.RecordedSample.YValues.ToArray();
        recordedSeries[id].SamplingFrequency = profile.RecordedSample.Frequency;
      }

      Updating = false;
    }

    /// <summary>
    /// Loads the recorded, spline, speed and torque data, each with its own sampling frequency.
    /// Maps lacking the id are skipped.
    /// </summary>
    public void LoadAllRecordedData(Profile profile) {
      Updating = true;
      Guid id = profile.Id;
      LoadRecordedData(profile);
      LoadProfileSplineData(profile);

      if (speedSeries.ContainsKey(id)) {
        speedSeries[id].SamplesDouble = profile.RecordedSample.Speed.YValues.ToArray();
        speedSeries[id].SamplingFrequency = profile.RecordedSample.Speed.Frequency;
      }

      if (torqueSeries.ContainsKey(id)) {
        torqueSeries[id].SamplesDouble = profile.RecordedSample.Torque.YValues.ToArray();
        torqueSeries[id].SamplingFrequency = profile.RecordedSample.Torque.Frequency;
      }

      Updating = false;
    }

    #region --Data functions

    public void LoadSpeedThreshold(Profile profile) {
      Updating = true;
      Updating = false;
    }

    public void LoadTorqueThreshold(Profile profile) {
      Updating = true;
      Updating = false;
    }

    /// <summary>
    /// Loads the profile's spline, sampled at 1000 per second, into its series.
    /// </summary>
    public void LoadProfileSplineData(Profile profile) {
      // Does nothing before LoadProfileBase has made the series.
      if (!splineSeries.ContainsKey(profile.Id)) {
        return;
      }

      Updating = true;
      Guid id = profile.Id;
      splineSeries[id].SamplesDouble = Utilities.CreateSplineData(profile);
      splineSeries[id].SamplingFrequency = 1000;

      Updating = false;
    }
    #endregion

    #region Visibility
    // Shows the traces a profile has chosen. Speed and torque are shown only if the profile's recorded sample asked for them, and the expected line only if the profile calls for one.

    public void UpdateVisibililty(Profile profile) {
      Updating = true;
      Guid id = profile.Id;

      if (speedSeries.ContainsKey(id)) {
        speedSeries[id].Visible = profile.RecordedSample.ShowSpeed;
      }

      if (torqueSeries.ContainsKey(id)) {
        torqueSeries[id].Visible = profile.RecordedSample.ShowTorque;
      }

      if (splineSeries.ContainsKey(id)) {
        splineSeries[id].Visible = profile.ShowSpline;
        // The recorded series stays visible, but its line follows the same ShowSpline flag as the
        // spline.
        recordedSeries[id].LineVisible = profile.ShowSpline;
      }

      Updating = false;
    }

    #endregion

    public void ClearGraphData(Profile profile) {
      Guid id = profile.Id;
      // Only the recorded map is checked; the other three are filled alongside it in
      // LoadProfileBase.
      if (!recordedSeries.ContainsKey(id)) {
        return;
      }

      Updating = true;
      recordedSeries[id].Clear();
      splineSeries[id].Clear();
      torqueSeries[id].Clear();
      speedSeries[id].Clear();
      Updating = false;
    }

    /// <summary>
    /// Reloads the sample values without resetting the speed, torque or recorded sampling
    /// frequencies, unlike LoadAllRecordedData.
    /// </summary>
    public void LoadGraphData(Profile profile) {
      Guid id = profile.Id;
      if (recordedSeries.ContainsKey(id)) {
        Updating = true;
        recordedSeries[id].SamplesDouble = profile.RecordedSample.YValues.ToArray();
        LoadProfileSplineData(profile);
        torqueSeries[id].SamplesDouble = profile.RecordedSample.Torque.YValues.ToArray();
        speedSeries[id].SamplesDouble = profile.RecordedSample.Speed.YValues.ToArray();
        Updating = false;
      }
    }

    #region Accessors

    /// <summary>
    /// Each accessor returns null for a profile that is not on the chart.
    /// </summary>
    public SampleDataSeries GetRecordedSeries(Guid id) { return recordedSeries.ContainsKey(id) ? recordedSeries[id] : null; }

    public SampleDataSeries GetSpeedSeries(Guid id) { return speedSeries.ContainsKey(id) ? speedSeries[id] : null; }

    public SampleDataSeries GetTroqueSeries(Guid id) { return torqueSeries.ContainsKey(id) ? torqueSeries[id] : null; }

    #endregion

    /// <summary>Removes a profile's graphs from the chart</summary>
    public void UnLoad(Profile profile) {
      // Drops the profile's bookkeeping and its four series, then detaches its motor stream and
      // axis hooks. Other profiles stay loaded.
      Guid id = profile.Id;
      if (SingleProfile != null) {
        if (SingleProfile.Id.Equals(id)) {
          SingleProfile = null;
        }
      }

      takeAxes.Remove(id);
      takeAxisObjects.Remove(id);
      paneDefaults.Remove(id);
      Updating = true;
      if (recordedSeries.ContainsKey(id)) {
        RemoveSampleDataSeries(recordedSeries[id]);
        recordedSeries.Remove(id);
      }

      if (splineSeries.ContainsKey(id)) {
        RemoveSampleDataSeries(splineSeries[id]);
        splineSeries.Remove(id);
      }

      if (speedSeries.ContainsKey(id)) {
        RemoveSampleDataSeries(speedSeries[id]);
        speedSeries.Remove(id);
      }

      if (torqueSeries.ContainsKey(id)) {
        RemoveSampleDataSeries(torqueSeries[id]);
        torqueSeries.Remove(id);
      }

      if (profile.Axis != null) {
        if (profile.Axis.Motor != null) {
          profile.Axis.Motor.receivedStream -= Motor_receivedStream;
        }

        UnsubscribeAxis(profile.Axis);
      }

      Updating = false;
    }

    /// <summary>
    /// Clears all bookkeeping and hooks and reapplies the pane choices. It disposes every series,
    /// detaches the first show profile's motor, and empties the view's series list. Y axes are left
    /// for the loaders to clear.
    /// </summary>
    public void UnLoad() {
      Updating = true;
      SingleProfile = null;
      takeAxes.Clear();
      takeAxisObjects.Clear();
      paneDefaults.Clear();
      UnsubscribeAxes();
      ApplyPanes();
      if (recordedSeries != null) {
        foreach (KeyValuePair<Guid,SampleDataSeries> kvp in recordedSeries) {
          kvp.Value.Dispose();
        }

        recordedSeries.Clear();
      }

      if (splineSeries != null) {
        foreach (KeyValuePair<Guid,SampleDataSeries> kvp in splineSeries) {
          // Mouse handlers are detached before each spline series is disposed.
          kvp.Value.MouseOverOn -= Title_MouseOverOn;
          kvp.Value.MouseOverOff -= Title_MouseOverOff;
          kvp.Value.Dispose();
        }

        splineSeries.Clear();
      }

      if (speedSeries != null) {
        foreach (KeyValuePair<Guid,SampleDataSeries> kvp in speedSeries) {
          kvp.Value.Dispose();
        }

        speedSeries.Clear();
      }

      if (torqueSeries != null) {
        foreach (KeyValuePair<Guid,SampleDataSeries> kvp in torqueSeries) {
          kvp.Value.Dispose();
        }

        torqueSeries.Clear();
      }

      if (selectedShow != null && selectedShow.Profiles.Count > 0) {
        if (selectedShow.Profiles[0].Axis.Motor != null) {
          selectedShow.Profiles[0].Axis.Motor.receivedStream -= Motor_receivedStream;
          selectedShow.Profiles[0].Axis.Motor.PropertyChanged -= Motor_PropertyChanged;
        }
      }

      // Every series still on the view is disposed, and the list is then emptied.
      foreach (SampleDataSeries ssd in chart.ViewXY.SampleDataSeries) {
        ssd.Dispose();
      }

      chart.ViewXY.SampleDataSeries.Clear();
      Updating = false;
    }
  }
}
