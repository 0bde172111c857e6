/*
 * A serializable sample taken at a fixed frequency in Hz, with the sample spacing in milliseconds
 * derived as 1000 / frequency. It also holds a marker interval, counted in samples, that must come
 * from the list MarkerIntervals builds for the current frequency. The property grid offers that
 * list through FixedIntervalMarkerRange, so frequency and series changes raise MarkerInterval
 * notifications to refresh it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using CyreNia.Localization;
using CyreNia.Properties;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CyreNia.Model
{

	[DataContract(Namespace = "")]
	public class FrequencySample : Sample
	{
		#region Ctor

		public FrequencySample()
		{
			frequency = Settings.Default.DefaultFrequency;
			interval = 1000d / frequency;
			markerInterval = MarkerIntervals(frequency)[0];
		}

		public FrequencySample(double frequency)
		{
			if (frequency < Settings.Default.MinFrequency)
			{
				throw new ArgumentOutOfRangeException(ErrorStrings.FrequencyLessThanMin);
			}

			this.frequency = frequency;
			interval = 1000d / frequency;
			// Picks the largest allowed interval of at most 10 samples. For 100 Hz, the allowed
			// values are 2 to 11, the filter keeps 2 to 10, and 10 is chosen.
			markerInterval = MarkerIntervals(frequency).Where(i => 1000.0/i >= 100).DefaultIfEmpty(MarkerIntervals(frequency).First()).Last();
		}

		public FrequencySample(FrequencySample fs) : base(fs)
		{
			if (fs.Frequency <= 0d)
			{
				throw new ArgumentOutOfRangeException(ErrorStrings.FrequencyLessThanMin);
			}
			frequency = fs.Frequency;
			interval = 1000d / frequency;
			markerInterval = fs.markerInterval;
		}
		#endregion

		#region Properties
		
		[DataMember]
		private int markerInterval;

		public override double Frequency
		{
			get { return base.Frequency; }
			set
			{
				base.Frequency = value;
				// The choices for the marker interval depend on the frequency, so bound views must
				// re-read it.
				RaisePropertyChanged("MarkerInterval");

			}
		}

		/// <summary>
		/// Overridden only to hide the derived spacing from the property grid.
		/// </summary>
		[Browsable(false)]
		public override double Interval
		{
			get
			{
				return base.Interval;
			}
		}
		[LocalizedDisplay("FrequencySamplePropertyMarkerIntervalDisplay")]
		[ItemsSource(typeof(FixedIntervalMarkerRange))]
		[LocalizedDescription("FrequencySamplePropertyMarkerIntervalDescription")]
		public int MarkerInterval
		{
			get
			{
				return markerInterval;
			}
			set
			{
				if (value <= 0)
				{
					throw new ArgumentOutOfRangeException(ErrorStrings.MarkerIntervalLessThanZero);
				}
				Set(ref markerInterval, value, "MarkerInterval");
			}
		}
		#endregion

		#region Utility Methods
		
		[Browsable(false)]
		public static List<int> MarkerIntervals(double frequency, int max = 0)
		{
		    if (frequency <= 0d)
		    {
		        return new List<int>();
		    }
			var secondDivisable = (int) Math.Round(frequency);
			// Counts i from 1 to max (100 when max is 0) such that i samples span a whole number
			// of milliseconds and at least 20 ms, keeping at most the first 10. The frequency is
			// rounded first. At 100 Hz every i divides evenly and 10 * i >= 20 gives 2 to 11.
			return Enumerable.Range(1, max != 0 ? max : 100).Where(i => i * 1000 % secondDivisable == 0 && (1000.0 / (double)secondDivisable * i) >= 20d).Take(10).ToList();
		}
		#endregion

		public override void Clear()
		{
			Frequency = Settings.Default.DefaultFrequency;
			// Set through the field, so no MarkerInterval notification comes from this line
			// itself.
			markerInterval = MarkerIntervals(frequency)[0];
			base.Clear();
		}

		protected override void SeriesChanged()
		{
			base.SeriesChanged();
			RaisePropertyChanged("MarkerInterval");
		}
	}
}
