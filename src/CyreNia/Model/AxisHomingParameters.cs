using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using CoolMuscle.Communication;
using CyreNia.Localization;
using GalaSoft.MvvmLight;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CyreNia.Model
{
	/// <summary>
	/// How an axis's motor finds its home: direction (K45), method (K46), torque (K47), offset (K48),
	/// speed (K42) and the input of the home sensor (K27). The offset is kept in full-resolution
	/// pulses and the speed at full resolution and a speed factor of 1, so they mean the same at any
	/// resolution; K48For and K42For give the numbers a motor at a resolution takes.
	/// </summary>
	[DataContract(Namespace = "")]
	public class AxisHomingParameters : ObservableObject, INotifyDataErrorInfo
	{
		/// <summary>The K42 steps older firmware (spline versions 1 and 2) reads the homing speed in.</summary>
		public const int OldFirmwareK42Step = 10;

		[DataMember(Name = "k45", IsRequired = false)]
		private int k45HomingDirection;

		[DataMember(Name = "k46", IsRequired = false)]
		private int k46HomingMethod;

		[DataMember(Name = "k47", IsRequired = false)]
		private int k47HomingTorque;

		[DataMember(Name = "k48", IsRequired = false)]
		private int k48HomingOffset;

		[DataMember(Name = "k42", IsRequired = false)]
		private int k42HomingSpeed;

		[DataMember(Name = "k27", IsRequired = false)]
		private int k27HomingInput;

		private Dictionary<string, string> errors;

		public AxisHomingParameters()
		{
			SetDefaults();
		}

		[OnDeserializing]
		private void OnDeserializing(StreamingContext context)
		{
			SetDefaults();
		}

		private void SetDefaults()
		{
			k47HomingTorque = 50;
			k42HomingSpeed = 100;
			k27HomingInput = 2;
		}

		/// <summary>Raised when the errors of a setting change.</summary>
		public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

		/// <summary>
		/// The resolution the axis's motor is given, which <see cref="FitsMotor"/> is judged at.
		/// </summary>
		internal Func<MotorResolution> Resolution { get; set; }

		/// <summary>
		/// Gets or sets the direction the motor homes in: 0 or 1.
		/// </summary>
		public int K45HomingDirection
		{
			get { return k45HomingDirection; }
			set { SetChecked(ref k45HomingDirection, value, "K45HomingDirection"); }
		}

		/// <summary>
		/// Gets or sets how the motor homes: to a hard stop or a sensor, at once or at power-up.
		/// </summary>
		[ItemsSource(typeof(K46HomingMethods))]
		public int K46HomingMethod
		{
			get { return k46HomingMethod; }
			set
			{
				if (SetChecked(ref k46HomingMethod, value, "K46HomingMethod"))
				{
					RaisePropertyChanged("HomeToSensor");
					Check("K27HomingInput");
				}
			}
		}

		/// <summary>
		/// Gets or sets the torque the motor homes with, in percent.
		/// </summary>
		public int K47HomingTorque
		{
			get { return k47HomingTorque; }
			set { SetChecked(ref k47HomingTorque, value, "K47HomingTorque"); }
		}

		/// <summary>
		/// Gets or sets where home is from the place the motor finds, in full-resolution pulses.
		/// </summary>
		public int K48HomingOffset
		{
			get { return k48HomingOffset; }
			set { SetChecked(ref k48HomingOffset, value, "K48HomingOffset"); }
		}

		/// <summary>
		/// Gets or sets the speed the motor homes at, at full resolution and a speed factor of 1.
		/// </summary>
		public int K42HomingSpeed
		{
			get { return k42HomingSpeed; }
			set { SetChecked(ref k42HomingSpeed, value, "K42HomingSpeed"); }
		}

		/// <summary>
		/// Gets or sets the input the home sensor is on: 2 to 4.
		/// </summary>
		public int K27HomingInput
		{
			get { return k27HomingInput; }
			set { SetChecked(ref k27HomingInput, value, "K27HomingInput"); }
		}

		/// <summary>
		/// Gets whether the motor homes to a sensor rather than a hard stop.
		/// </summary>
		public bool HomeToSensor
		{
			get { return k46HomingMethod == 2 || k46HomingMethod == 3; }
		}

		/// <summary>
		/// Gets whether the offset and speed can be given to the motor at the resolution it is given.
		/// </summary>
		public bool FitsMotor
		{
			get { return FitsMotorAt(Resolution != null ? Resolution() : new MotorResolution(AxisProperties.DefaultK37)); }
		}

		/// <summary>
		/// Gets whether a setting holds a value the motor can't take.
		/// </summary>
		public bool HasErrors
		{
			get { return errors != null && errors.Count > 0; }
		}

		/// <summary>
		/// The errors of one setting, or of all of them for a null or empty name.
		/// </summary>
		public IEnumerable GetErrors(string propertyName)
		{
			if (errors == null)
				return Enumerable.Empty<string>();
			if (string.IsNullOrEmpty(propertyName))
				return errors.Values.ToList();
			string error;
			return errors.TryGetValue(propertyName, out error) ? new[] { error } : Enumerable.Empty<string>();
		}

		/// <summary>
		/// Whether the offset and speed can be given to a motor at a resolution: both fit its
		/// registers, and the speed is not nought there.
		/// </summary>
		public bool FitsMotorAt(MotorResolution units)
		{
			if (units == null)
				return false;
			int speed = K42For(units);
			return FitsRegister(K48For(units)) && FitsRegister(speed) && speed > 0;
		}

		/// <summary>
		/// The offset a motor at a resolution takes, in its counts.
		/// </summary>
		public int K48For(MotorResolution units)
		{
			return Round(k48HomingOffset / PulseFactor(units));
		}

		/// <summary>
		/// The homing speed a motor at a resolution takes.
		/// </summary>
		public int K42For(MotorResolution units)
		{
			return Round(k42HomingSpeed / (PulseFactor(units) * SpeedFactor(units)));
		}

		/// <summary>
		/// Takes the offset a motor at a resolution has.
		/// </summary>
		public void SetK48(int value, MotorResolution units)
		{
			K48HomingOffset = Round(value * PulseFactor(units));
		}

		/// <summary>
		/// Takes the homing speed a motor at a resolution has.
		/// </summary>
		public void SetK42(int value, MotorResolution units)
		{
			K42HomingSpeed = Round(value * PulseFactor(units) * SpeedFactor(units));
		}

		/// <summary>
		/// The K42 to send a motor for the homing speed shown: older firmware (spline versions 1 and 2)
		/// reads it in steps of <see cref="OldFirmwareK42Step"/>; any other takes it as it is.
		/// </summary>
		public static int K42ToSend(int shown, int splineVersion)
		{
			if (splineVersion < 1 || splineVersion > 2)
				return shown;
			int sent = (int)Math.Round(shown / (double)OldFirmwareK42Step, MidpointRounding.AwayFromZero);
			return sent == 0 && shown != 0 ? Math.Sign(shown) : sent;
		}

		private static bool FitsRegister(int value)
		{
			return value >= short.MinValue && value <= short.MaxValue;
		}

		private static double PulseFactor(MotorResolution units)
		{
			return units != null && units.PulseFactor > 0d ? units.PulseFactor : 1d;
		}

		private static double SpeedFactor(MotorResolution units)
		{
			return units != null && units.SpeedFactor > 0 ? units.SpeedFactor : 1d;
		}

		private static int Round(double value)
		{
			if (value >= int.MaxValue)
				return int.MaxValue;
			if (value <= int.MinValue)
				return int.MinValue;
			return (int)Math.Round(value, MidpointRounding.AwayFromZero);
		}

		private bool SetChecked(ref int field, int value, string propertyName)
		{
			if (!Set(ref field, value, propertyName))
				return false;
			Check(propertyName);
			return true;
		}

		// Works out the error of one setting, and tells when it changed.
		private void Check(string propertyName)
		{
			string error = ErrorOf(propertyName);
			string before = null;
			if (errors != null)
				errors.TryGetValue(propertyName, out before);
			if (before == error)
				return;
			if (error == null)
				errors.Remove(propertyName);
			else
				(errors ?? (errors = new Dictionary<string, string>()))[propertyName] = error;
			RaisePropertyChanged("HasErrors");
			EventHandler<DataErrorsChangedEventArgs> handler = ErrorsChanged;
			if (handler != null)
				handler(this, new DataErrorsChangedEventArgs(propertyName));
		}

		private string ErrorOf(string propertyName)
		{
			switch (propertyName)
			{
				case "K45HomingDirection":
					return k45HomingDirection == 0 || k45HomingDirection == 1 ? null : ErrorStrings.HomingOutOfRange;
				case "K46HomingMethod":
					return k46HomingMethod >= 0 && k46HomingMethod <= 3 ? null : ErrorStrings.HomingOutOfRange;
				case "K47HomingTorque":
					return k47HomingTorque >= 1 && k47HomingTorque <= 100 ? null : ErrorStrings.HomingTorqueOutOfRange;
				case "K48HomingOffset":
					return FitsRegister(k48HomingOffset) ? null : ErrorStrings.HomingOutOfRange;
				case "K42HomingSpeed":
					return k42HomingSpeed > 0 ? null
						: string.Format(CultureInfo.CurrentCulture, ErrorStrings.ValueNotPositive, UIStrings.ProgramHomingSpeed);
				case "K27HomingInput":
					return !HomeToSensor || k27HomingInput >= 2 && k27HomingInput <= 4 ? null : ErrorStrings.HomingOutOfRange;
			}
			return null;
		}
	}
}
