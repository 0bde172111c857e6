using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// A series of values taken at a fixed interval, the first at time nought.
	/// </summary>
	[DataContract(Namespace = "")]
	public class Sample : ObservableObject
	{
		#region Ctor

		public Sample()
		{
			yValues = new List<double>();
		}

		public Sample(Sample sample)
		{
			if (sample == null)
			{
				throw new ArgumentNullException("sample");
			}
			frequency = sample.frequency;
			interval = sample.interval;
			yValues = sample.YValues.ToList();
			defaultMinPosition = sample.defaultMinPosition;
			defaultMaxPosition = sample.defaultMaxPosition;
		}

		#endregion

		#region Fields

		/// <summary>Values a second; 1000 over the interval.</summary>
		protected double frequency;

		/// <summary>Milliseconds from one value to the next; nought where the series has no rate.</summary>
		[DataMember(Name = "i", IsRequired = false)]
		protected double interval;

		[DataMember(Name = "y", IsRequired = false)]
		private List<double> yValues;

		[DataMember(Name = "dmin", IsRequired = false, EmitDefaultValue = false)]
		private double defaultMinPosition;

		[DataMember(Name = "dmax", IsRequired = false, EmitDefaultValue = false)]
		private double defaultMaxPosition;

		private int updates;

		private bool changed;

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets how many values a second the series holds; setting it sets the interval.
		/// </summary>
		[Browsable(false)]
		public virtual double Frequency
		{
			get { return frequency; }
			set
			{
				if (frequency.Equals(value))
				{
					return;
				}
				frequency = value;
				interval = value > 0d ? 1000d / value : 0d;
				RaisePropertyChanged("Frequency");
				RaisePropertyChanged("Interval");
				SeriesChanged();
			}
		}

		/// <summary>
		/// Gets or sets the milliseconds from one value to the next; setting it sets the frequency.
		/// </summary>
		[Browsable(false)]
		public virtual double Interval
		{
			get { return interval; }
			set
			{
				if (interval.Equals(value))
				{
					return;
				}
				interval = value;
				frequency = value > 0d ? 1000d / value : 0d;
				RaisePropertyChanged("Interval");
				RaisePropertyChanged("Frequency");
				SeriesChanged();
			}
		}

		/// <summary>
		/// Gets or sets the values; a new list replaces them all.
		/// </summary>
		[Browsable(false)]
		public List<double> YValues
		{
			get { return yValues ?? (yValues = new List<double>()); }
			set
			{
				yValues = value ?? new List<double>();
				SeriesChanged();
			}
		}

		/// <summary>
		/// Gets how many values the series holds.
		/// </summary>
		[Browsable(false)]
		public int Count
		{
			get { return YValues.Count; }
		}

		/// <summary>
		/// Gets the time of the last value, in seconds.
		/// </summary>
		[Browsable(false)]
		public double MaxX
		{
			get { return Count > 1 && interval > 0d ? (Count - 1) * interval / 1000d : 0d; }
		}

		/// <summary>
		/// Gets or sets the lower end of the range the series is first shown in; with the upper end
		/// at the same value, the chart's own default range is used.
		/// </summary>
		[Browsable(false)]
		public double DefaultMinPosition
		{
			get { return defaultMinPosition; }
			set { Set(ref defaultMinPosition, value, "DefaultMinPosition"); }
		}

		/// <summary>
		/// Gets or sets the upper end of the range the series is first shown in.
		/// </summary>
		[Browsable(false)]
		public double DefaultMaxPosition
		{
			get { return defaultMaxPosition; }
			set { Set(ref defaultMaxPosition, value, "DefaultMaxPosition"); }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Holds back the notices of changes until the matching <see cref="EndUpdate"/>, which gives one
		/// for the whole batch.
		/// </summary>
		public void BeginUpdate()
		{
			updates++;
		}

		/// <summary>
		/// Ends a batch begun by <see cref="BeginUpdate"/>; the last one gives the notice of any change.
		/// </summary>
		public void EndUpdate()
		{
			if (updates == 0 || --updates > 0)
			{
				return;
			}
			if (changed)
			{
				changed = false;
				SeriesChanged();
			}
		}

		/// <summary>
		/// Empties the series.
		/// </summary>
		public virtual void Clear()
		{
			YValues.Clear();
			SeriesChanged();
		}

		/// <summary>
		/// Gives notice that the values changed; within a batch, once at its end.
		/// </summary>
		protected virtual void SeriesChanged()
		{
			if (updates > 0)
			{
				changed = true;
				return;
			}
			RaisePropertyChanged("Count");
			RaisePropertyChanged("MaxX");
			RaisePropertyChanged("YValues");
		}

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			frequency = interval > 0d ? 1000d / interval : 0d;
			if (yValues == null)
			{
				yValues = new List<double>();
			}
		}

		#endregion
	}
}
