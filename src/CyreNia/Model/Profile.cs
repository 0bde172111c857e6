using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// One axis in one show: the take the axis follows in it, and how it is shown.
	/// </summary>
	[DataContract(Namespace = "")]
	public class Profile : ObservableObject
	{
		[DataMember(Name = "id", IsRequired = true)]
		private Guid id;

		[DataMember(Name = "a", IsRequired = true)]
		private Guid axisId;

		/// <summary>The axis of <see cref="axisId"/>, linked when the show is in a project.</summary>
		private Axis axis;

		[DataMember(Name = "rs", IsRequired = false)]
		private RecordedSample recordedSample;

		[DataMember(Name = "sp", IsRequired = false)]
		private bool showSpline;

		[DataMember(Name = "fis", IsRequired = false, EmitDefaultValue = false)]
		private FixedIntervalSample fis;

		/// <summary>
		/// Initialises an empty profile of the axis in the show.
		/// </summary>
		internal Profile(Axis axis, Show show)
		{
			if (axis == null)
				throw new ArgumentNullException("axis");
			id = Guid.NewGuid();
			axisId = axis.Id;
			recordedSample = new RecordedSample();
			showSpline = true;
			AssociatedShow = show;
			Watch();
			Link(axis);
		}

		[OnDeserializing]
		private void OnDeserializing(StreamingContext context)
		{
			showSpline = true;
		}

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			if (recordedSample == null)
				recordedSample = new RecordedSample();
			Watch();
		}

		private void Watch()
		{
			recordedSample.Parent = this;
			recordedSample.PropertyChanged += RecordedSample_PropertyChanged;
		}

		/// <summary>
		/// Links the profile to its axis, or lets go of it for null.
		/// </summary>
		internal void Link(Axis axis)
		{
			if (ReferenceEquals(this.axis, axis))
				return;
			if (this.axis != null)
				this.axis.PropertyChanged -= Axis_PropertyChanged;
			this.axis = axis != null && axis.Id == axisId ? axis : null;
			if (this.axis != null)
				this.axis.PropertyChanged += Axis_PropertyChanged;
			RaisePropertyChanged("Axis");
			RaisePropertyChanged("Name");
		}

		/// <summary>
		/// Gets the unique ID of the profile.
		/// </summary>
		public Guid Id
		{
			get { return id; }
		}

		/// <summary>
		/// Gets the ID of the profile's axis.
		/// </summary>
		public Guid AxisId
		{
			get { return axisId; }
		}

		/// <summary>
		/// Gets the profile's axis.
		/// </summary>
		public Axis Axis
		{
			get { return axis; }
		}

		/// <summary>
		/// Gets the name of the profile: its axis's.
		/// </summary>
		public string Name
		{
			get { return axis != null ? axis.Name : string.Empty; }
		}

		/// <summary>
		/// Gets the show the profile is in.
		/// </summary>
		public Show AssociatedShow { get; internal set; }

		/// <summary>
		/// Gets the take the axis follows in the show.
		/// </summary>
		public RecordedSample RecordedSample
		{
			get { return recordedSample; }
		}

		/// <summary>
		/// Gets or sets whether the curve the motor runs through the take is shown.
		/// </summary>
		public bool ShowSpline
		{
			get { return showSpline; }
			set { Set(ref showSpline, value, "ShowSpline"); }
		}

		/// <summary>
		/// Gets the fixed-interval series of the profile, where it has one.
		/// </summary>
		[Browsable(false)]
		public FixedIntervalSample Fis
		{
			get { return fis; }
		}

		/// <summary>
		/// Gets how many points the take has.
		/// </summary>
		public int Count
		{
			get { return recordedSample.Count; }
		}

		/// <summary>
		/// Gets the time of the take's last point, in seconds.
		/// </summary>
		public double MaxX
		{
			get { return recordedSample.MaxX; }
		}

		/// <summary>
		/// Gets the lowest position of the take, or nought for none.
		/// </summary>
		public double MinY
		{
			get { return recordedSample.Count > 0 ? recordedSample.YValues.Min() : 0d; }
		}

		/// <summary>
		/// Gets the highest position of the take, or nought for none.
		/// </summary>
		public double MaxY
		{
			get { return recordedSample.Count > 0 ? recordedSample.YValues.Max() : 0d; }
		}

		/// <summary>
		/// Whether the profile has a take.
		/// </summary>
		public bool HasData()
		{
			return recordedSample.Count > 0;
		}

		/// <summary>
		/// Where the take has its axis at a time: on the curve the motor runs through it.
		/// </summary>
		/// <param name="fromMs">The time, in milliseconds from the start of the show.</param>
		/// <param name="start">The position there.</param>
		/// <returns>False when there is no take, or it ends before the time.</returns>
		public bool TryRunToPosition(int fromMs, out double start)
		{
			start = 0d;
			int intervalMs = (int)Math.Round(recordedSample.Interval);
			if (fromMs < 0 || recordedSample.Count == 0 || intervalMs <= 0)
				return false;
			double[] values = recordedSample.YValues.ToArray();
			if (fromMs > (values.Length - 1) * intervalMs)
				return false;
			start = values.Length == 1 ? values[0] : new CatmullRomTrack(values, intervalMs).ValueAt(fromMs);
			return true;
		}

		private void RecordedSample_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "YValues")
				RaisePropertyChanged("RecordedSample");
		}

		private void Axis_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Name")
				RaisePropertyChanged("Name");
		}

	}
}
