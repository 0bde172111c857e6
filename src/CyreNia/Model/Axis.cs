using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;
using System.Windows.Media;
using CoolMuscle.Communication;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// One axis of the rig: what it is called and shown in, how its unit maps onto its motor, how
	/// its motor homes, the program the motor runs, and the motor it is linked to.
	/// </summary>
	[DataContract(Namespace = "")]
	public class Axis : ObservableObject
	{
		[DataMember(Name = "id", IsRequired = true)]
		private Guid id;

		[DataMember(Name = "n", IsRequired = false)]
		private string name;

		[DataMember(Name = "d", IsRequired = false, EmitDefaultValue = false)]
		private string description;

		/// <summary>The colour as ARGB; a nought alpha is none chosen.</summary>
		[DataMember(Name = "c", IsRequired = false)]
		private int colour;

		[DataMember(Name = "p", IsRequired = false, EmitDefaultValue = false)]
		private string program;

		[DataMember(Name = "sn", IsRequired = false, EmitDefaultValue = false)]
		private string serialNo;

		[DataMember(Name = "ap", IsRequired = false)]
		private AxisProperties axisProperties;

		[DataMember(Name = "hp", IsRequired = false)]
		private AxisHomingParameters axisHomingParameters;

		[DataMember(Name = "dp", IsRequired = false)]
		private int positionDecimalPoints;

		[DataMember(Name = "ts", IsRequired = false)]
		private double targetSpeed;

		[DataMember(Name = "ta", IsRequired = false)]
		private double targetAcceleration;

		/// <summary>The resolution (K37) the motor had when the shows were last loaded into it.</summary>
		[DataMember(Name = "sl", IsRequired = false, EmitDefaultValue = false)]
		private int? showsLoadedAt;

		private MotorConnection motor;

		private double targetPosition;

		/// <summary>
		/// Initialises a new axis with its own copy of the default properties.
		/// </summary>
		/// <param name="name">Name of the axis.</param>
		/// <param name="axisProperties">The properties it starts with, or null for the defaults.</param>
		public Axis(string name, AxisProperties axisProperties)
		{
			id = Guid.NewGuid();
			this.name = name ?? string.Empty;
			this.axisProperties = new AxisProperties(axisProperties);
			axisHomingParameters = new AxisHomingParameters();
			SetDefaults();
			Link();
		}

		[OnDeserializing]
		private void OnDeserializing(StreamingContext context)
		{
			SetDefaults();
		}

		[OnDeserialized]
		private void OnDeserialized(StreamingContext context)
		{
			if (axisProperties == null)
				axisProperties = new AxisProperties(null);
			if (axisHomingParameters == null)
				axisHomingParameters = new AxisHomingParameters();
			Link();
		}

		private void SetDefaults()
		{
			positionDecimalPoints = 1;
			targetSpeed = 90d;
			targetAcceleration = 360d;
		}

		private void Link()
		{
			axisHomingParameters.Resolution = () => AxisProperties.ResolutionToWrite;
		}

		#region What the axis is

		/// <summary>
		/// Gets the unique ID of the axis.
		/// </summary>
		public Guid Id
		{
			get { return id; }
		}

		/// <summary>
		/// Gets or sets the name of the axis.
		/// </summary>
		public string Name
		{
			get { return name ?? string.Empty; }
			set { Set(ref name, value, "Name"); }
		}

		/// <summary>
		/// Gets or sets what the axis moves, in words.
		/// </summary>
		public string Description
		{
			get { return description ?? string.Empty; }
			set { Set(ref description, string.IsNullOrEmpty(value) ? null : value, "Description"); }
		}

		/// <summary>
		/// Gets or sets the colour the axis is drawn in; fully transparent while none is chosen.
		/// </summary>
		public Color Color
		{
			get { return Color.FromArgb((byte)(colour >> 24), (byte)(colour >> 16), (byte)(colour >> 8), (byte)colour); }
			set
			{
				bool missing = ColourMissing;
				if (Set(ref colour, value.A << 24 | value.R << 16 | value.G << 8 | value.B, "Color") && missing != ColourMissing)
					RaisePropertyChanged("ColourMissing");
			}
		}

		/// <summary>
		/// Gets or sets whether the axis has no colour chosen; setting it takes the colour away.
		/// </summary>
		public bool ColourMissing
		{
			get { return (colour >> 24 & 0xFF) == 0; }
			set
			{
				if (!value || ColourMissing)
					return;
				colour = 0;
				RaisePropertyChanged("Color");
				RaisePropertyChanged("ColourMissing");
			}
		}

		/// <summary>
		/// Gets how the axis's unit maps onto its motor, and the rest of its properties.
		/// </summary>
		public AxisProperties AxisProperties
		{
			get { return axisProperties; }
		}

		/// <summary>
		/// Gets how the axis's motor homes.
		/// </summary>
		public AxisHomingParameters AxisHomingParameters
		{
			get { return axisHomingParameters; }
		}

		/// <summary>
		/// Gets or sets how many decimals a position of the axis is written with.
		/// </summary>
		public int PositionDecimalPoints
		{
			get { return positionDecimalPoints; }
			set { Set(ref positionDecimalPoints, value, "PositionDecimalPoints"); }
		}

		/// <summary>
		/// Gets or sets the program the motor runs; empty for the default one.
		/// </summary>
		public string Program
		{
			get { return program ?? string.Empty; }
			set { Set(ref program, string.IsNullOrEmpty(value) ? null : value, "Program"); }
		}

		/// <summary>
		/// Gets or sets the speed, in units a second, the motor runs to a position at.
		/// </summary>
		public double TargetSpeed
		{
			get { return targetSpeed; }
			set { Set(ref targetSpeed, value, "TargetSpeed"); }
		}

		/// <summary>
		/// Gets or sets the acceleration, in units a second a second, the motor runs to a position with.
		/// </summary>
		public double TargetAcceleration
		{
			get { return targetAcceleration; }
			set { Set(ref targetAcceleration, value, "TargetAcceleration"); }
		}

		/// <summary>
		/// Gets or sets the position, in units, <see cref="AxisRunToPosition"/> runs the motor to.
		/// </summary>
		public double TargetPosition
		{
			get { return targetPosition; }
			set { Set(ref targetPosition, value, "TargetPosition"); }
		}

		/// <summary>
		/// Gets or sets the profile whose series the charts are drawing the axis in.
		/// </summary>
		public Guid ProfileID { get; set; }

		#endregion

		#region The motor

		/// <summary>
		/// Gets or sets the serial number of the motor the axis is linked to.
		/// </summary>
		public string SerialNo
		{
			get { return serialNo; }
			set
			{
				if (Set(ref serialNo, string.IsNullOrWhiteSpace(value) ? null : value, "SerialNo"))
					RaisePropertyChanged("HasConnectionInfo");
			}
		}

		/// <summary>
		/// Gets whether the axis is linked to a motor.
		/// </summary>
		public bool HasConnectionInfo
		{
			get { return !string.IsNullOrEmpty(serialNo); }
		}

		/// <summary>
		/// Gets or sets the link to the axis's motor, while it is found.
		/// </summary>
		public MotorConnection Motor
		{
			get { return motor; }
			set
			{
				if (ReferenceEquals(motor, value))
					return;
				if (motor != null)
					motor.PropertyChanged -= Motor_PropertyChanged;
				motor = value;
				if (motor != null)
					motor.PropertyChanged += Motor_PropertyChanged;
				RaisePropertyChanged("Motor");
				RaiseMotorState();
			}
		}

		/// <summary>
		/// Gets whether the axis's motor is connected.
		/// </summary>
		public bool IsConnected
		{
			get { return motor != null && motor.IsConnected; }
		}

		/// <summary>
		/// Gets the motor's status word, or -1 while it is not connected.
		/// </summary>
		public int Status
		{
			get { return IsConnected ? motor.Status : -1; }
		}

		/// <summary>
		/// Gets where the motor is, in units; nought while it is not connected.
		/// </summary>
		public double UnroundedPosition
		{
			get
			{
				double multiple = AxisProperties.PositionMultiple;
				return IsConnected && multiple != 0d ? motor.Position / multiple : 0d;
			}
		}

		/// <summary>
		/// Gets whether the motor holds a program, or null while that is not known.
		/// </summary>
		public bool? HasProgram
		{
			get { return IsConnected ? motor.HasProgram : null; }
		}

		/// <summary>
		/// Gets the resolution (K37) the motor is at, or null while it is not connected.
		/// </summary>
		public int? MotorK37
		{
			get { return IsConnected && motor.Resolution != null ? motor.Resolution.K37 : (int?)null; }
		}

		/// <summary>
		/// Gets the resolution the motor works in: its own while connected, otherwise the one it is given.
		/// </summary>
		public MotorResolution MotorUnits
		{
			get { return IsConnected && motor.Resolution != null ? motor.Resolution : AxisProperties.ResolutionToWrite; }
		}

		/// <summary>
		/// Gets or sets the resolution (K37) the motor had when the shows were last loaded into it.
		/// </summary>
		public int? ShowsLoadedAt
		{
			get { return showsLoadedAt; }
			set
			{
				if (Set(ref showsLoadedAt, value, "ShowsLoadedAt"))
					RaisePropertyChanged("ShowsNeedLoading");
			}
		}

		/// <summary>
		/// Gets whether the shows in the motor were loaded at a resolution other than the one it is at.
		/// </summary>
		public bool ShowsNeedLoading
		{
			get
			{
				int? now = MotorK37;
				return now.HasValue && showsLoadedAt.HasValue
					&& new MotorResolution(now.Value).CountsPerTurn != new MotorResolution(showsLoadedAt.Value).CountsPerTurn;
			}
		}

		/// <summary>
		/// Runs the motor to <see cref="TargetPosition"/>, at its run-to speed and acceleration.
		/// </summary>
		public void AxisRunToPosition()
		{
			if (!IsConnected)
				return;
			int pulses = (int)Math.Round(targetPosition * AxisProperties.PositionMultiple);
			motor.Write("P1.1=" + pulses.ToString(CultureInfo.InvariantCulture) + "\r^1.1\r");
		}

		/// <summary>
		/// The run-to speed (S1) for a speed in units a second, at full resolution.
		/// </summary>
		public static int MotorRunToSpeed(double targetSpeed, double positionMultiple)
		{
			return MotorRunToSpeed(targetSpeed, positionMultiple, null);
		}

		/// <summary>
		/// The run-to speed (S1) for a speed in units a second: hundreds of pulses a second at the
		/// resolution, over its speed factor.
		/// </summary>
		public static int MotorRunToSpeed(double targetSpeed, double positionMultiple, MotorResolution resolution)
		{
			return Command(targetSpeed * positionMultiple / 100d, resolution, true);
		}

		/// <summary>
		/// The run-to acceleration (A1) for an acceleration in units a second a second, at full resolution.
		/// </summary>
		public static int MotorRunToAcceleration(double targetAcceleration, double positionMultiple)
		{
			return MotorRunToAcceleration(targetAcceleration, positionMultiple, null);
		}

		/// <summary>
		/// The run-to acceleration (A1) for an acceleration in units a second a second: thousands of
		/// pulses a second a second at the resolution.
		/// </summary>
		public static int MotorRunToAcceleration(double targetAcceleration, double positionMultiple, MotorResolution resolution)
		{
			return Command(targetAcceleration * positionMultiple / 1000d, resolution, false);
		}

		// A full-resolution rate as the motor takes it at a resolution: at least 1.
		private static int Command(double fullRate, MotorResolution resolution, bool speed)
		{
			double rate = Math.Abs(fullRate);
			if (resolution != null)
				rate /= resolution.PulseFactor * (speed ? resolution.SpeedFactor : 1);
			if (double.IsNaN(rate) || rate < 1d)
				return 1;
			return rate >= int.MaxValue ? int.MaxValue : (int)Math.Round(rate);
		}

		private void Motor_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "IsConnected":
					RaiseMotorState();
					break;
				case "Position":
					RaisePropertyChanged("Position");
					break;
				case "Status":
					RaisePropertyChanged("Status");
					break;
				case "HasProgram":
					RaisePropertyChanged("HasProgram");
					break;
				case "Resolution":
					RaisePropertyChanged("MotorK37");
					RaisePropertyChanged("ShowsNeedLoading");
					break;
			}
		}

		private void RaiseMotorState()
		{
			RaisePropertyChanged("IsConnected");
			RaisePropertyChanged("Status");
			RaisePropertyChanged("Position");
			RaisePropertyChanged("HasProgram");
			RaisePropertyChanged("MotorK37");
			RaisePropertyChanged("ShowsNeedLoading");
		}

		#endregion

		public override string ToString()
		{
			return Name;
		}
	}
}
