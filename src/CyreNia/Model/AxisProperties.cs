using System;
using System.Runtime.Serialization;
using CoolMuscle.Communication;
using CyreNia.Localization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// How an axis's unit maps onto its motor, the motor's resolution, how a controller drives it,
	/// and the limits its charts mark. The project keeps one set as the default for new axes.
	/// </summary>
	[DataContract(Namespace = "")]
	public class AxisProperties : ObservableObject
	{
		/// <summary>The resolution (K37) an axis has while none is chosen: full resolution.</summary>
		public const int DefaultK37 = 100;

		/// <summary>The most pulses a controller can drive either way from the middle.</summary>
		public const double ControllerPulses = 32767d;

		[DataMember(Name = "un", IsRequired = false)]
		private string unitName;

		[DataMember(Name = "ut", IsRequired = false)]
		private double unitTurns;

		[DataMember(Name = "ua", IsRequired = false)]
		private double unitAmount;

		[DataMember(Name = "ge", IsRequired = false)]
		private bool gearEnabled;

		[DataMember(Name = "gm", IsRequired = false)]
		private double gearMotorTurns;

		[DataMember(Name = "go", IsRequired = false)]
		private double gearOutputTurns;

		[DataMember(Name = "inv", IsRequired = false)]
		private bool invertDirection;

		[DataMember(Name = "k37", IsRequired = false, EmitDefaultValue = false)]
		private int? resolutionK37;

		[DataMember(Name = "asc", IsRequired = false)]
		private double analogSpeedControl;

		[DataMember(Name = "apc", IsRequired = false)]
		private double analogPositionControl;

		[DataMember(Name = "cpr", IsRequired = false)]
		private double controllerPositionRange;

		[DataMember(Name = "ci", IsRequired = false)]
		private bool controllerInvert;

		[DataMember(Name = "cf", IsRequired = false)]
		private int controllerFilterMs;

		[DataMember(Name = "ja", IsRequired = false)]
		private int joystickAxis;

		[DataMember(Name = "ms", IsRequired = false)]
		private double maxSpeed;

		[DataMember(Name = "mt", IsRequired = false)]
		private double maxTorque;

		/// <summary>
		/// Initialises new axis properties, as a copy of others or with the defaults.
		/// </summary>
		/// <param name="axisProperties">The properties to copy, or null.</param>
		public AxisProperties(AxisProperties axisProperties)
		{
			if (axisProperties == null)
			{
				SetDefaults();
				return;
			}
			unitName = axisProperties.unitName;
			unitTurns = axisProperties.unitTurns;
			unitAmount = axisProperties.unitAmount;
			gearEnabled = axisProperties.gearEnabled;
			gearMotorTurns = axisProperties.gearMotorTurns;
			gearOutputTurns = axisProperties.gearOutputTurns;
			invertDirection = axisProperties.invertDirection;
			resolutionK37 = axisProperties.resolutionK37;
			analogSpeedControl = axisProperties.analogSpeedControl;
			analogPositionControl = axisProperties.analogPositionControl;
			controllerPositionRange = axisProperties.controllerPositionRange;
			controllerInvert = axisProperties.controllerInvert;
			controllerFilterMs = axisProperties.controllerFilterMs;
			joystickAxis = axisProperties.joystickAxis;
			maxSpeed = axisProperties.maxSpeed;
			maxTorque = axisProperties.maxTorque;
		}

		/// <summary>
		/// Defaults the fields a file written without them never sent: a degree axis, one motor turn
		/// a revolution.
		/// </summary>
		[OnDeserializing]
		private void OnDeserializing(StreamingContext context)
		{
			SetDefaults();
		}

		private void SetDefaults()
		{
			unitName = "deg";
			unitTurns = 1d;
			unitAmount = 360d;
			gearMotorTurns = 1d;
			gearOutputTurns = 1d;
			analogSpeedControl = 90d;
			analogPositionControl = 180d;
			controllerPositionRange = 180d;
			controllerFilterMs = 10;
			maxSpeed = 100d;
			maxTorque = 100d;
		}

		/// <summary>
		/// Gets the motor's full-resolution pulses to one unit of the axis; negative when inverted.
		/// </summary>
		public double PositionMultiple
		{
			get
			{
				double turns = unitAmount != 0d ? unitTurns / unitAmount : 0d;
				if (gearEnabled && gearOutputTurns != 0d)
					turns *= gearMotorTurns / gearOutputTurns;
				return MotorResolution.FullCounts * turns * (invertDirection ? -1d : 1d);
			}
		}

		/// <summary>
		/// Gets or sets the name of the axis's unit.
		/// </summary>
		public string UnitName
		{
			get { return unitName ?? string.Empty; }
			set { Set(ref unitName, value, "UnitName"); }
		}

		/// <summary>
		/// Gets or sets how many turns (of the motor, or of the gear's output) move the axis
		/// <see cref="UnitAmount"/> units.
		/// </summary>
		public double UnitTurns
		{
			get { return unitTurns; }
			set { SetScale(ref unitTurns, value, "UnitTurns"); }
		}

		/// <summary>
		/// Gets or sets how many units <see cref="UnitTurns"/> turns move the axis.
		/// </summary>
		public double UnitAmount
		{
			get { return unitAmount; }
			set { SetScale(ref unitAmount, value, "UnitAmount"); }
		}

		/// <summary>
		/// Gets or sets whether a gearbox sits between the motor and the axis.
		/// </summary>
		public bool GearEnabled
		{
			get { return gearEnabled; }
			set { SetScale(ref gearEnabled, value, "GearEnabled"); }
		}

		/// <summary>
		/// Gets or sets the motor's turns to <see cref="GearOutputTurns"/> turns of the gear's output.
		/// </summary>
		public double GearMotorTurns
		{
			get { return gearMotorTurns; }
			set { SetScale(ref gearMotorTurns, value, "GearMotorTurns"); }
		}

		/// <summary>
		/// Gets or sets the gear's output turns to <see cref="GearMotorTurns"/> turns of the motor.
		/// </summary>
		public double GearOutputTurns
		{
			get { return gearOutputTurns; }
			set { SetScale(ref gearOutputTurns, value, "GearOutputTurns"); }
		}

		/// <summary>
		/// Gets or sets whether the axis runs the other way to its motor.
		/// </summary>
		public bool InvertDirection
		{
			get { return invertDirection; }
			set { SetScale(ref invertDirection, value, "InvertDirection"); }
		}

		/// <summary>
		/// Gets or sets the resolution (K37) the axis's motor is given; <see cref="DefaultK37"/> while
		/// none is chosen.
		/// </summary>
		public int ResolutionK37
		{
			get { return resolutionK37 ?? DefaultK37; }
			set
			{
				if (resolutionK37 == value)
					return;
				resolutionK37 = value;
				RaiseResolution();
			}
		}

		/// <summary>
		/// Gets or sets whether the axis keeps the default resolution; setting it goes back to it.
		/// </summary>
		public bool ResolutionIsDefault
		{
			get { return !resolutionK37.HasValue; }
			set
			{
				if (value == ResolutionIsDefault)
					return;
				resolutionK37 = value ? (int?)null : ResolutionK37;
				RaiseResolution();
			}
		}

		/// <summary>
		/// Gets the resolution the motor is given.
		/// </summary>
		public MotorResolution ResolutionToWrite
		{
			get { return new MotorResolution(ResolutionK37); }
		}

		/// <summary>
		/// Gets or sets the speed, in units a second, the analog input gives at its end in speed control.
		/// </summary>
		public double AnalogSpeedControl
		{
			get { return analogSpeedControl; }
			set { Set(ref analogSpeedControl, value, "AnalogSpeedControl"); }
		}

		/// <summary>
		/// Gets or sets the range, in units, the analog input covers in position control.
		/// </summary>
		public double AnalogPositionControl
		{
			get { return analogPositionControl; }
			set { Set(ref analogPositionControl, value, "AnalogPositionControl"); }
		}

		/// <summary>
		/// Gets or sets the range, in units, a controller's stick covers in position control.
		/// </summary>
		public double ControllerPositionRange
		{
			get { return controllerPositionRange; }
			set { Set(ref controllerPositionRange, value, "ControllerPositionRange"); }
		}

		/// <summary>
		/// Gets or sets whether a controller's stick drives the axis the other way.
		/// </summary>
		public bool ControllerInvert
		{
			get { return controllerInvert; }
			set { Set(ref controllerInvert, value, "ControllerInvert"); }
		}

		/// <summary>
		/// Gets or sets how long, in milliseconds, a controller's input is smoothed over.
		/// </summary>
		public int ControllerFilterMs
		{
			get { return controllerFilterMs; }
			set { Set(ref controllerFilterMs, value, "ControllerFilterMs"); }
		}

		/// <summary>
		/// Gets or sets which of a controller's axes drives the axis, numbered as the controller does.
		/// </summary>
		public int JoystickAxis
		{
			get { return joystickAxis; }
			set { Set(ref joystickAxis, value, "JoystickAxis"); }
		}

		/// <summary>
		/// Gets or sets the speed the charts mark as the most the axis should go.
		/// </summary>
		public double MaxSpeed
		{
			get { return maxSpeed; }
			set { Set(ref maxSpeed, value, "MaxSpeed"); }
		}

		/// <summary>
		/// Gets or sets the torque the charts mark as the most the axis should take.
		/// </summary>
		public double MaxTorque
		{
			get { return maxTorque; }
			set { Set(ref maxTorque, value, "MaxTorque"); }
		}

		/// <summary>
		/// The widest range, in units, the analog input (or else a controller's stick) can drive.
		/// </summary>
		public double PositionRangeMax(bool analog)
		{
			double multiple = Math.Abs(PositionMultiple);
			return multiple > 0d ? Math.Floor(2d * ControllerPulses / multiple) : 0d;
		}

		/// <summary>
		/// Why the range of the analog input (or else a controller's stick) can't be driven, or null
		/// when it can.
		/// </summary>
		public string PositionRangeError(bool analog)
		{
			double range = analog ? analogPositionControl : controllerPositionRange;
			if (range <= 0d)
				return ErrorStrings.PositionRangeOutOfRange;
			return range > PositionRangeMax(analog) ? ErrorStrings.PositionRangeTooLarge : null;
		}

		private void SetScale<T>(ref T field, T value, string propertyName)
		{
			if (Set(ref field, value, propertyName))
				RaisePropertyChanged("PositionMultiple");
		}

		private void RaiseResolution()
		{
			RaisePropertyChanged("ResolutionK37");
			RaisePropertyChanged("ResolutionIsDefault");
			RaisePropertyChanged("Resolution");
		}
	}
}
