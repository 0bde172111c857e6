using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;

namespace CyreNia.Model
{
	/// <summary>
	/// A take: the positions an axis goes through in a show, with the speed and torque that go with
	/// them, at one interval.
	/// </summary>
	[DataContract(Namespace = "")]
	public class RecordedSample : Sample
	{
		#region Ctor

		public RecordedSample()
		{
			speed = new Sample();
			torque = new Sample();
			show = true;
		}

		#endregion

		#region Fields

		[DataMember(Name = "sp", IsRequired = false)]
		private Sample speed;

		[DataMember(Name = "tq", IsRequired = false)]
		private Sample torque;

		[DataMember(Name = "s", IsRequired = false)]
		private bool show;

		[DataMember(Name = "ss", IsRequired = false)]
		private bool showSpeed;

		[DataMember(Name = "st", IsRequired = false)]
		private bool showTorque;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the speed along the take, in units a second.
		/// </summary>
		[Browsable(false)]
		public Sample Speed
		{
			get { return speed ?? (speed = new Sample()); }
		}

		/// <summary>
		/// Gets the torque along the take.
		/// </summary>
		[Browsable(false)]
		public Sample Torque
		{
			get { return torque ?? (torque = new Sample()); }
		}

		/// <summary>
		/// Gets the profile the take belongs to.
		/// </summary>
		[Browsable(false)]
		public Profile Parent { get; internal set; }

		/// <summary>
		/// Gets or sets whether the positions are shown.
		/// </summary>
		[Browsable(false)]
		public bool Show
		{
			get { return show; }
			set { Set(ref show, value, "Show"); }
		}

		/// <summary>
		/// Gets or sets whether the speed is shown.
		/// </summary>
		[Browsable(false)]
		public bool ShowSpeed
		{
			get { return showSpeed; }
			set { Set(ref showSpeed, value, "ShowSpeed"); }
		}

		/// <summary>
		/// Gets or sets whether the torque is shown.
		/// </summary>
		[Browsable(false)]
		public bool ShowTorque
		{
			get { return showTorque; }
			set { Set(ref showTorque, value, "ShowTorque"); }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Works the speed out of the positions, at the take's interval.
		/// </summary>
		public void SetSpeedFromPosition()
		{
			Speed.BeginUpdate();
			Speed.Interval = Interval;
			Speed.YValues = Interval > 0d
				? Utilities.SetSpeedFromPosition(YValues.ToArray(), Interval).ToList()
				: YValues.Select(v => 0d).ToList();
			Speed.EndUpdate();
		}

		/// <summary>
		/// Empties the take: its positions, speed and torque.
		/// </summary>
		public override void Clear()
		{
			Speed.Clear();
			Torque.Clear();
			base.Clear();
		}

		[OnDeserializing]
		private void OnDeserializing(StreamingContext context)
		{
			show = true;
		}

		#endregion
	}
}
