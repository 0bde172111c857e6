/*
 * Runs one axis's part of a recording take. It turns the chosen control type into motor setup, and
 * it collects samples that the motor streams on its read thread. Those samples go into a
 * concurrent queue, and the UI thread drains them in batches into the chart and the live feed.
 * When the take ends, it copies the chart series back into the profile. The expected order is
 * PrepareForRecord, then Play/Pause pairs, then Stop or EndPausedTake, then SaveRecording, with
 * CancelPrepare and AbandonPrepare undoing a prepare. pieceStart, pieceStartedMs, pieceEndedMs and
 * the arrived list describe the piece captured since the last Play; they are used for sample
 * counts and take alignment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CoolMuscle.Communication;
using GalaSoft.MvvmLight;
using log4net;
using LightningChartLib.WPF.Charting.SeriesXY;
using CommonServiceLocator;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
	public class RecordProfileViewModel : ObservableObject
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(RecordProfileViewModel));
		private Profile profile;
		private bool isSelected;
		private bool selectedCheck;
		private CreateChartManager cm;
		private bool isRunning;
		private string controlType;
		private bool inTake;
		private bool cutOff;
		private int samplesOutputted;
		private IDataService ds;
		private LivePathFeed feed;
		private IMotorFollowService follow;
		/// <summary>
		/// Index in the recorded series where the current piece begins; Play sets it from the
		/// series' point count.
		/// </summary>
		private int pieceStart;
		private double pieceStartedMs;
		/// <summary>
		/// A negative value means the piece is still running, so SampleCount measures up to the
		/// current clock instead.
		/// </summary>
		private double pieceEndedMs = -1;
		/// <summary>
		/// Arrival times of the current piece's samples, added only while the chart holds this
		/// profile. PieceOf requires one entry per point of the piece.
		/// </summary>
		private readonly List<double> arrived = new List<double>();
		/// <summary>
		/// Filled on the read thread by Motor_receivedStream and emptied on the UI thread by Drain.
		/// </summary>
		private readonly ConcurrentQueue<Captured> incoming = new ConcurrentQueue<Captured>();
		/// <summary>
		/// One delegate instance, built in the constructor and reused by every dispatcher post.
		/// </summary>
		private readonly Action drain;
		/// <summary>
		/// While false, batches that Drain has already dequeued are dropped by FeedNewDataToChart.
		/// </summary>
		private volatile bool capturing;
		/// <summary>
		/// 1 while a Drain is posted and has not started yet, 0 otherwise; it is swapped with
		/// Interlocked because both threads touch it.
		/// </summary>
		private int drainQueued;
		/// <summary>
		/// Seeds prev_position from the first sample of a piece, so that sample's speed reads zero.
		/// </summary>
		private bool firstSample = true;
		private int prev_position;

		/// <summary>
		/// One motor sample, already divided by the axis's PositionMultiple, stamped with the clock
		/// time it arrived.
		/// </summary>
		struct Captured
		{
			internal double Position;
			internal double Speed;
			internal double Torque;
			internal double ArrivedMs;
		}

		public RecordProfileViewModel(Profile profile, CreateChartManager cm)
		{
			this.profile = profile;
			isSelected = false;
			selectedCheck = true;
			isRunning = false;
			this.cm = cm;

			drain = Drain;

			// Services come from the locator. The axis subscription below is removed again in
			// UnLoad.
			ds = ServiceLocator.Current.GetInstance<IDataService>();
			feed = ServiceLocator.Current.GetInstance<LivePathFeed>();
			follow = ServiceLocator.Current.GetInstance<IMotorFollowService>();

			profile.Axis.AxisProperties.PropertyChanged += AxisProperties_PropertyChanged;
		}

		public Profile Profile { get { return profile; } set { Set(ref profile, value); } }

		public double Interval { set; get; }

		public string ControlType
		{
			get { return controlType; }
			set
			{
				Set(ref controlType, value);
				RaisePropertyChanged("AnalogSpeedVisibility");
				RaisePropertyChanged("AnalogPositionVisibility");
				RaisePropertyChanged("InvertVisibility");
				RaiseRangeChanged();
			}
		}

		private bool IsPositionControl
		{
			get
			{
				// True for both the analog and the joystick position types; the range error and
				// invert visibility depend on it.
				return Equals(ControlType, UIStrings.RecordingControlTypeAnalogPosition) || Equals(ControlType, UIStrings.RecordingControlTypeJoystickPosition);
			}
		}

		private bool IsAnalogPosition { get { return Equals(ControlType, UIStrings.RecordingControlTypeAnalogPosition); } }

		public double RangeMax { get { return Profile.Axis.AxisProperties.PositionRangeMax(IsAnalogPosition); } }

		public string RangeHelp
		{
			get
			{
				// Help text exists only for analog position; every other type gets an empty
				// string.
				if (!IsAnalogPosition) { return string.Empty; }
				return string.Format(UIStrings.RecordingRangeHelp, RangeMax, Profile.Axis.AxisProperties.UnitName);
			}
		}

		public string RangeError
		{
			get
			{
				// Null means no error. Speed and default types never report one, but joystick
				// position is still checked.
				if (!IsPositionControl) { return null; }
				return Profile.Axis.AxisProperties.PositionRangeError(IsAnalogPosition);
			}
		}

		public Visibility RangeErrorVisibility
		{
			// Shown only for analog position, even though RangeError is also computed for joystick
			// position.
			get { return IsAnalogPosition && RangeError != null ? Visibility.Visible : Visibility.Collapsed; }
		}

		public Visibility InvertVisibility
		{
			get
			{
				return IsPositionControl || Equals(ControlType, UIStrings.RecordingControlTypeJoystickSpeed) ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		private void RaiseRangeChanged()
		{
			RaisePropertyChanged("RangeMax");
			RaisePropertyChanged("RangeHelp");
			RaisePropertyChanged("RangeError");
			RaisePropertyChanged("RangeErrorVisibility");
		}

		private void AxisProperties_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only these axis properties feed the range values, so other changes raise nothing
			// here.
			if (e.PropertyName == "AnalogPositionControl" || e.PropertyName == "ControllerPositionRange"
				|| e.PropertyName == "PositionMultiple" || e.PropertyName == "UnitName") { RaiseRangeChanged(); }
		}

		public Visibility AnalogSpeedVisibility { get { return Equals(ControlType, UIStrings.RecordingControlTypeAnalogSpeed)
			|| Equals(ControlType, UIStrings.RecordingControlTypeJoystickSpeed) ? Visibility.Visible : Visibility.Collapsed; } }
		public Visibility AnalogPositionVisibility { get { return Equals(ControlType, UIStrings.RecordingControlTypeAnalogPosition)
			|| Equals(ControlType, UIStrings.RecordingControlTypeJoystickPosition) ? Visibility.Visible : Visibility.Collapsed; } }

		// Called after the view has loaded. Selects this axis again without
		// asking about a recording it already holds.
		public void RestoreSelection()
		{
			// Clearing selectedCheck first makes the setter skip the confirm dialog.
			selectedCheck = false;
			IsSelected = true;
		}

		public bool IsSelected
		{
			get
			{
				return isSelected;
			}
			set
			{
				// The confirm dialog appears only when selecting an axis that already has a
				// recording while selectedCheck is still true. After one confirm, selectedCheck
				// stays false, so later selections don't ask again.
				if (selectedCheck && Profile.RecordedSample.Count > 0 && value)
				{
					if (!ServiceLocator.Current.GetInstance<IDialogService>().ConfirmDialog(
						string.Format(UIStrings.RecordConfirmAxisHasRecording, Name),
						UIStrings.RecordThisAxis, UIStrings.OptionsCancel, MessageKind.Warning))
					{
						// isSelected is left unchanged, and IsSelected is raised after the current
						// update so bindings read back the old value.
						Application.Current.Dispatcher.BeginInvoke((Action)(() =>
						{
							RaisePropertyChanged("IsSelected");
						}));
						return;
					}
					selectedCheck = false;
				}

				if (value)
				{
					// Selecting clears the chart's data for this profile. Deselecting stops any
					// capture, unhooks the stream handler and reloads the stored graph data.
					cm.CreateChart.ClearGraphData(Profile);
					cm.CreateChart.ShowRecordedSeriesLine(Profile);
				}
				else
				{
					MotorConnection m = MotorOrNull("IsSelected");
					if (m != null)
					{
						m.CML.StopDataCapture();
						m.receivedStream -= Motor_receivedStream;
					}
					cm.CreateChart.LoadGraphData(Profile);
				}

				// The chart work above runs before Set, so it happens even when the value does not
				// change.
				Set(ref isSelected, value);
			}
		}

		public bool IsEnabled
		{
			get
			{
				// Goes false while a take runs; Play, Pause, Stop and MotorLost raise it.
				return Profile.Axis.IsConnected && !isRunning;
			}
		}

		public bool IsConnected { get { return Profile.Axis != null && Profile.Axis.IsConnected; } }

		// Which axis's take the prompt asks after: the selected one that took
		// part and is still connected, cut off mid take or not. Decided by
		// RecordMotorLostRule.
		public bool SavesTake
		{
			get { return RecordMotorLostRule.SavesTake(isSelected, IsEnabled, inTake, cutOff); }
		}

		// CNTRS-93: the controller has let go of this motor (read time out or a
		// lost link). A take in progress carries on with the motors still there;
		// this one's part of it is dropped, and the prompt afterwards doesn't ask
		// about it.
		public void MotorLost(bool midTake)
		{
			// cutOff is reset only by PrepareForRecord, so from here on CurrentPiece returns null
			// for this take.
			if (midTake) { cutOff = true; }
			RaisePropertyChanged("IsEnabled");
			RaisePropertyChanged("IsConnected");
		}

		public string Name
		{
			get
			{
				return Profile.Name;
			}
		}

		public string RangeErrorLine
		{
			get
			{
				return string.Format(ErrorStrings.RecordRangeTooLargeLine,
					Profile.Axis.Name,
					Profile.Axis.AxisProperties.ControllerPositionRange,
					Profile.Axis.AxisProperties.UnitName,
					RangeMax,
					ControlType);
			}
		}

		private void InitMotor()
		{
			// Each early return leaves the motor as it was; PrepareForRecord carries on and
			// creates the graphs anyway.
			if (!IsSelected) { return; }

			if (Profile.Axis.Motor == null || !Profile.Axis.IsConnected)
			{
				Log.Debug(string.Format("RecordProfileViewModel: InitMotor: Axis in invalid state - {0}", Profile.Axis));
				return;
			}

			if (Equals(ControlType, UIStrings.RecordingControlTypeDefault))
			{
				Log.Debug(string.Format("RecordProfileViewModel: InitMotor: Control Type not selected"));
				return;
			}

			// The streaming period is Interval rounded to whole milliseconds; for example, 15.6
			// becomes 16.
			Profile.Axis.Motor.CML.DataStreamingPeriod = (ushort)Math.Round(Interval);

			if (Equals(ControlType, UIStrings.RecordingControlTypeAnalogPosition))
			{
				// The analog position setting is scaled by PositionMultiple before it is sent to
				// the motor.
				Profile.Axis.Motor.CML.SetAnalogPositionControl(Profile.Axis.AxisProperties.AnalogPositionControl * Profile.Axis.AxisProperties.PositionMultiple);
				Profile.Axis.Motor.CML.EnableMotor();
			}
			else if (Equals(ControlType, UIStrings.RecordingControlTypeAnalogSpeed))
			{
				Profile.Axis.Motor.CML.SetAnalogSpeedControl(Profile.Axis.AxisProperties.AnalogSpeedControl);
				Profile.Axis.Motor.CML.EnableMotor();
			}
			else if (IsControllerType(ControlType))
			{
				// The controller drives this axis while it follows, so nothing
				// is switched on the motor here.
				if (follow.IsFollowing(Profile.Axis.Id))
				{
					Log.InfoFormat("Record: {0} follows the controller ({1})", Profile.Name, ControlType);
				}
				else
				{
					Log.WarnFormat("Record: {0} isn't following, so the controller doesn't move it", Profile.Name);
				}
			}
			else
			{
				// Any other type, other than default, switches off both analog and joystick
				// control and disables the motor.
				Profile.Axis.Motor.CML.SwitchOffAnalogControl();
				Profile.Axis.Motor.CML.SwithOffJoystickControl();
				Profile.Axis.Motor.CML.DisableMotor();
			}
		}

		// The joystick-controlled recording types: the controller, not the
		// axis's own analog input, drives the motor while recording.
		internal static bool IsControllerType(string type)
		{
			return Equals(type, UIStrings.RecordingControlTypeJoystickPosition)
				|| Equals(type, UIStrings.RecordingControlTypeJoystickSpeed);
		}

		// Runs on the read thread, once per motor sample.
		private void Motor_receivedStream(int time, int position, int speed, int torque, int id)
		{
			// The arrival time is read before any other work so that it stays close to when the
			// sample came in.
			double arrivedMs = TakeAlignment.ClockMs;

			if (firstSample)
			{
				prev_position = position;
				firstSample = false;
			}

			// Counts moved since the last sample, scaled from per-interval to per-second. For
			// example, a move of 50 counts at Interval 10 gives 50 * 1000 / 10 = 5000, which is
			// then divided by PositionMultiple below.
			double speedReading = (position - prev_position) * 1000 / Interval;

			double[] new_position_result = { position / Profile.Axis.AxisProperties.PositionMultiple };
			double[] new_speed_result = { speedReading / Profile.Axis.AxisProperties.PositionMultiple };
			double[] new_torque_result = { torque };

			prev_position = position;

			incoming.Enqueue(new Captured
			{
				Position = new_position_result[0],
				Speed = new_speed_result[0],
				Torque = new_torque_result[0],
				ArrivedMs = arrivedMs,
			});

			// Exchange returns the old flag, so only the sample that flips it from 0 to 1 posts a
			// Drain; the samples after it are picked up by that pending drain.
			if (Interlocked.Exchange(ref drainQueued, 1) == 0) {
				Application app = Application.Current;
				if (app != null) { app.Dispatcher.BeginInvoke(DispatcherPriority.Input, drain); }
			}
		}

		private void Drain()
		{
			// The flag is cleared before dequeuing, so a sample enqueued while this drain runs
			// posts a fresh Drain rather than waiting in the queue.
			Interlocked.Exchange(ref drainQueued, 0);
			var run = new List<Captured>();
			Captured sample;
			while (incoming.TryDequeue(out sample)) { run.Add(sample); }
			// The queue can already be empty when Pause or Stop called Drain directly before a
			// posted drain ran.
			if (run.Count == 0)
			{
				return;
			}

			try
			{
				FeedNewDataToChart(run);
			}
			catch (Exception ex)
			{
				// Don't leave the take running against a chart that won't update:
				// stop the motor, say what went wrong, and leave the take saveable.
				Log.Fatal(ex);
				ServiceLocator.Current.GetInstance<IDialogService>().MessageDialog(ErrorStrings.RecordingError, MessageKind.Error);
				// Leftover samples are discarded before Stop, so no further batch reaches the
				// failing chart.
				do { } while (incoming.TryDequeue(out sample));
				Stop();
			}
		}

		private void FeedNewDataToChart(List<Captured> run)
		{
			if (!capturing) { return; }
			// Running total of samples handed to the chart; it is passed to AddSamples, and
			// SaveRecording uses it to cap the saved length.
			samplesOutputted += run.Count;

			// Arrival times and live feed points are recorded only while the chart holds this
			// profile; the samples themselves are still passed to AddSamples.
			bool profileActive = cm.CreateChart.HasProfile(Profile.Id);
			if (profileActive)
			{
				foreach (var sample in run) { arrived.Add(sample.ArrivedMs); }
			}

			cm.CreateChart.AddSamples(Profile,
				run.Select(s => s.Position).ToArray(),
				run.Select(s => s.Speed).ToArray(),
				run.Select(s => s.Torque).ToArray(),
				samplesOutputted);

			if (!profileActive) { return; }
			int interval = PointTiming.IntervalMs(Interval);
			foreach (var sample in run) { feed.Add(LiveSource.Record, Profile.Id, interval, sample.Position); }
		}

		public void Play()
		{
			// firstSample is reset so the first speed of this piece is zero instead of relative to
			// the last position of the previous piece.
			if (!isSelected || isRunning) { return; }
			isRunning = true;
			firstSample = true;
			RaisePropertyChanged("IsEnabled");

			cm.CreateChart.DetachRecordedTitleEvents(Profile.Id);

			SampleDataSeries recorded = cm.CreateChart.GetRecordedSeries(Profile.Id);
			// For example, if 400 points exist from earlier pieces, this piece starts at index
			// 400.
			pieceStart = recorded == null ? 0 : recorded.PointCount;
			pieceStartedMs = TakeAlignment.ClockMs;
			pieceEndedMs = -1;
			arrived.Clear();

			// capturing is set before the capture starts, so the first batch is not dropped.
			capturing = true;

			MotorConnection motor = MotorOrNull("Play");
			// Without a motor, the take still counts as running, but no samples arrive.
			if (motor == null) { return; }
			motor.CML.StartDataCapture();

			feed.Expect(LiveSource.Record, Profile.Id, PointTiming.IntervalMs(Interval));
		}

		// The samples captured since the last Play, or null where the take was
		// cut off or the counts of positions, torques and arrival times differ.
		internal TakePiece CurrentPiece()
		{
			if (!inTake || cutOff) { return null; }
			return PieceOf(cm.CreateChart.GetRecordedSeries(Profile.Id), cm.CreateChart.GetTroqueSeries(Profile.Id),
				pieceStart, arrived);
		}

		internal static TakePiece PieceOf(SampleDataSeries positions, SampleDataSeries torques, int start,
			System.Collections.Generic.IList<double> arrivedMs)
		{
			if (positions == null || torques == null) { return null; }
			// For example, 460 positions with start 400 give a count of 60; arrivedMs must then
			// hold 60 times and torques 460 points, or null is returned.
			int count = positions.PointCount - start;
			if (count <= 0) { return null; }
			if (arrivedMs.Count != count || torques.PointCount != positions.PointCount) { return null; }
			return new TakePiece(
				positions.SamplesDouble.Skip(start).Take(count).ToArray(),
				torques.SamplesDouble.Skip(start).Take(count).ToArray(),
				arrivedMs.ToArray());
		}

		// "Pan 40 of 400 (63.9 a second)", or null where no take is capturing.
		internal string SampleCount()
		{
			if (!inTake) { return null; }
			SampleDataSeries recorded = cm.CreateChart.GetRecordedSeries(Profile.Id);
			if (recorded == null) { return null; }
			// After Pause or Stop, the stored end time freezes the elapsed time.
			double atMs = pieceEndedMs >= 0 ? pieceEndedMs : TakeAlignment.ClockMs;
			return SampleCountText(Name, recorded.PointCount - pieceStart, atMs - pieceStartedMs, Interval);
		}

		internal static string SampleCountText(string name, int samples, double elapsedMs, double intervalMs)
		{
			// For example, 1000 ms elapsed at a 10 ms interval gives 100 expected samples, and 95
			// samples give 95.0 a second. A non-positive interval or elapsed time yields 0.
			int expected = intervalMs > 0 ? (int)Math.Round(elapsedMs / intervalMs) : 0;
			double perSecond = elapsedMs > 0 ? samples * 1000d / elapsedMs : 0;
			return string.Format(System.Globalization.CultureInfo.InvariantCulture,
				"{0} {1} of {2} ({3:0.0} a second)", name, samples, expected, perSecond);
		}

		// Puts the aligned piece in place of the current one; the take then
		// counts up to the length the chart reports back.
		internal void UsePiece(AlignedPiece piece)
		{
			// A negative total leaves the counts and arrival times as they were.
			int total = cm.CreateChart.ReplaceTakeFrom(Profile, pieceStart, piece);
			if (total < 0) { return; }
			samplesOutputted = total;
			// With arrival times cleared, CurrentPiece returns null until the next Play.
			arrived.Clear();
		}

		public void Pause()
		{
			if (!isSelected || !isRunning) { return; }
			// The end time is taken before the capture stops, so elapsed time covers only the
			// captured span.
			pieceEndedMs = TakeAlignment.ClockMs;
			isRunning = false;
			RaisePropertyChanged("IsEnabled");

			MotorConnection motor = MotorOrNull("Pause");
			if (motor != null) { motor.CML.StopDataCapture(); }

			// Drain runs while capturing is still true, so samples already queued reach the chart.
			// Anything that arrives after capturing goes false is dropped. The stream handler
			// stays attached for the next Play.
			Drain();
			capturing = false;

			cm.CreateChart.AttachRecordedTitleEvents(Profile.Id);
		}

		public void Stop()
		{
			if (!isSelected || !isRunning)
			{
				return;
			}
			pieceEndedMs = TakeAlignment.ClockMs;
			isRunning = false;
			RaisePropertyChanged("IsEnabled");

			cm.CreateChart.AttachRecordedTitleEvents(Profile.Id);

			MotorConnection motor = MotorOrNull("Stop");
			if (motor != null)
			{
				motor.CML.StopDataCapture();
				// Unlike Pause, Stop removes the handler, so a further Play gets no samples until
				// PrepareForRecord subscribes again.
				motor.receivedStream -= Motor_receivedStream;
			}

			Drain();
			capturing = false;
		}

		// A take the user ended while paused: what was captured is what we
		// have, so only the stop is sent now and the handler removed.
		public void EndPausedTake()
		{
			// Only a paused take, selected but not running, is ended here.
			if (!isSelected || isRunning) { return; }
			MotorConnection motor = MotorOrNull("EndPausedTake");
			if (motor == null) { return; }
			motor.CML.StopDataCapture();
			motor.receivedStream -= Motor_receivedStream;
		}

		private MotorConnection MotorOrNull(string caller)
		{
			// A missing axis and a missing motor are treated alike: the call is logged and
			// skipped.
			MotorConnection motor = Profile.Axis == null ? null : Profile.Axis.Motor;
			if (motor == null) { Log.WarnFormat("RecordProfileViewModel: {0}: axis {1} has no motor, so the motor call is skipped (CNTRS-94)", caller, Profile.Name); }
			return motor;
		}

		public void PrepareForRecord()
		{
			if (!IsSelected) { return; }
			// inTake and cutOff are reset before the connection check, so an unconnected axis
			// leaves this with inTake false, and its SampleCount and CurrentPiece return null.
			inTake = false;
			cutOff = false;

			if (Profile.Axis == null || !Profile.Axis.IsConnected)
			{
				Log.WarnFormat("RecordProfileViewModel: PrepareForRecord: axis {0} has no connected motor, so it isn't recorded", Profile.Name);
				return;
			}

			InitMotor();
			this.cm.CreateChart.CreateRecordingGraphs(Profile, Interval);

			cm.CreateChart.DetachRecordedTitleEvents(Profile.Id);

			samplesOutputted = 0;

			// Each prepare adds one subscription. Deselecting, Stop, EndPausedTake and
			// CancelPrepare remove it.
			Profile.Axis.Motor.receivedStream += Motor_receivedStream;
			// inTake is set last, once the motor, graphs and handler are in place.
			inTake = true;
		}

		public void SaveRecording()
		{
			SampleDataSeries recordedSeries = cm.CreateChart.GetRecordedSeries(Profile.Id);
			if (recordedSeries == null) { return; }
			SampleDataSeries speedSeries = cm.CreateChart.GetSpeedSeries(Profile.Id);
			if (speedSeries == null) { return; }
			SampleDataSeries troqueSeries = cm.CreateChart.GetTroqueSeries(Profile.Id);
			if (troqueSeries == null) { return; }

			Profile.RecordedSample.BeginUpdate();

			// The interval comes from the series' sampling frequency; for example, 62.5 Hz gives
			// 16 ms.
			Profile.RecordedSample.Interval = 1000.0 / recordedSeries.SamplingFrequency;
			Profile.RecordedSample.Speed.Interval = Profile.RecordedSample.Interval;
			Profile.RecordedSample.Torque.Interval = Profile.RecordedSample.Interval;

			Profile.RecordedSample.Clear();

			// When no samples were output, the recording is left empty but keeps the new interval.
			// Otherwise each series is cut to samplesOutputted points, capped at its own length.
			if (samplesOutputted > 0)
			{
				Profile.RecordedSample.YValues = recordedSeries.SamplesDouble.Take(Math.Min(samplesOutputted, recordedSeries.SamplesDouble.Length)).ToList();
				Profile.RecordedSample.Speed.YValues = speedSeries.SamplesDouble.Take(Math.Min(samplesOutputted, speedSeries.SamplesDouble.Length)).ToList();
				Profile.RecordedSample.Torque.YValues = troqueSeries.SamplesDouble.Take(Math.Min(samplesOutputted, troqueSeries.SamplesDouble.Length)).ToList();
			}

			Profile.RecordedSample.EndUpdate();
		}

		public void UnLoad()
		{
			if (Profile != null)
			{
				// Stop returns at once unless a take is running, so unloading an idle axis only
				// clears the chart and controller state.
				Stop();
				cm.CreateChart.DetachRecordedTitleEvents(Profile.Id);
				cm.CreateChart.ClearRecordingGraphs(Profile.Id);
				cm.CreateChart.UnLoad(Profile);

				follow.Stop(Profile.Axis.Id);
				if (Profile.Axis.Motor != null)
				{
					Log.InfoFormat("Record: {0} taken off the controller", Profile.Name);
					Profile.Axis.Motor.CML.SwitchOffAnalogControl();
				}

				// Removes the subscription that the constructor added.
				Profile.Axis.AxisProperties.PropertyChanged -= AxisProperties_PropertyChanged;
			}
		}

		public void ClearTake()
		{
			// Rebuilds empty recording graphs and resets the output count; SaveRecording then
			// saves an empty recording.
			cm.CreateChart.CreateRecordingGraphs(Profile, Interval);
			samplesOutputted = 0;
		}

		// This axis was prepared for a Record take that then failed on
		// another axis. Stops any capture and drops the receive handler
		// without adding a second one: if the motor was never streaming
		// (closed or lost by then) the Stop is skipped, not thrown.
		public void CancelPrepare()
		{
			if (!IsSelected) { return; }
			inTake = false;
			// Stopping capture and emptying the queue means a drain that is already posted finds
			// nothing to feed.
			capturing = false;
			Captured stale;
			while (incoming.TryDequeue(out stale)) { }

			MotorConnection motor = MotorOrNull("CancelPrepare");
			if (motor == null) { return; }
			// The handler is removed before the stop call, so it stays removed even if
			// StopDataCapture throws.
			motor.receivedStream -= Motor_receivedStream;
			try
			{
				motor.CML.StopDataCapture();
			}
			catch (Exception ex)
			{
				Log.Warn("RecordProfileViewModel: CancelPrepare: StopDataCapture failed", ex);
			}
		}

		// An axis that leaves the take before it ever captures: the prepare is
		// undone, it stops following the controller and its analog control is
		// switched off; an axis that never followed takes the same call as a no-op.
		public void AbandonPrepare()
		{
			if (!IsSelected) { return; }
			CancelPrepare();
			// Axis and motor are checked directly here, so a missing motor returns without the
			// extra warning from MotorOrNull.
			if (Profile.Axis != null) { follow.Stop(Profile.Axis.Id); }
			MotorConnection motor = Profile.Axis == null ? null : Profile.Axis.Motor;
			if (motor == null) { return; }
			try
			{
				motor.CML.SwitchOffAnalogControl();
			}
			catch (Exception ex)
			{
				Log.Warn("RecordProfileViewModel: AbandonPrepare: SwitchOffAnalogControl failed", ex);
			}
		}

	}
}
