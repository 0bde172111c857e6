using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace CyreNia.Model
{
	/// <summary>
	/// Running a show on the motors: each connected axis with a take streams it from a time on.
	/// </summary>
	public partial class Show
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(Show));

		/// <summary>
		/// Streams each take from a time on to its axis's motor, where the motor is connected and the
		/// axis is not left out; an edited take is streamed in place of its profile's.
		/// </summary>
		/// <param name="startMs">Where in the show the run starts, in milliseconds.</param>
		/// <param name="take">A take being edited, or null.</param>
		/// <param name="leftOut">The axes the run leaves out, or null.</param>
		public void StartShow(int startMs, EditedTake take, ICollection<Axis> leftOut = null)
		{
			foreach (Profile profile in profiles.Where(p => p.Axis != null && p.Axis.IsConnected
				&& (leftOut == null || !leftOut.Contains(p.Axis))))
			{
				bool edited = take != null && take.IsFor(profile);
				double[] values = edited ? take.Positions : profile.RecordedSample.YValues.ToArray();
				int intervalMs = edited ? take.IntervalMs : (int)Math.Round(profile.RecordedSample.Interval);
				if (values.Length < 2 || intervalMs <= 0 || startMs > (values.Length - 1) * intervalMs)
					continue;

				CatmullRomTrack track = new CatmullRomTrack(values, intervalMs);
				double multiple = profile.Axis.AxisProperties.PositionMultiple;
				int[] pulses = Enumerable.Range(0, (track.LengthMs - startMs) / intervalMs + 1)
					.Select(i => (int)Math.Round(track.ValueAt(startMs + i * intervalMs) * multiple))
					.ToArray();
				if (pulses.Length < 2)
					continue;

				CoolMuscle.Communication.MotorConnection motor = profile.Axis.Motor;
				motor.CML.EnableMotor();
				motor.CML.SwitchOffAnalogControl();
				motor.CML.SwithOffJoystickControl();
				motor.CML.Stop();
				motor.Spline.StreamSpline(pulses, intervalMs, 0);
				Log.InfoFormat("Show {0}: {1} streams {2} points at {3} ms from {4} ms", Name, profile.Axis.Name,
					pulses.Length, intervalMs, startMs);
			}
		}

		/// <summary>
		/// Stops each motor of the show that is still running its take.
		/// </summary>
		public void StopShow()
		{
			foreach (Axis axis in profiles.Select(p => p.Axis).Where(a => a != null && a.IsConnected).Distinct())
			{
				if (axis.Motor.SplineStreaming)
					axis.Motor.CML.Stop();
			}
		}
	}
}
