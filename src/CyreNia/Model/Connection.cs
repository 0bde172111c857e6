using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// A motor found on the bus: its serial number, where it is, and whether an axis is linked to it.
	/// </summary>
	public class Connection : ObservableObject
	{
		private string serialNo;

		private string address;

		private bool hasAxis;

		public Connection(string serialNo, string address)
		{
			this.serialNo = serialNo;
			this.address = address;
		}

		/// <summary>
		/// Gets the serial number the motor reports.
		/// </summary>
		public string SerialNo
		{
			get { return serialNo ?? string.Empty; }
			set { Set(ref serialNo, value, "SerialNo"); }
		}

		/// <summary>
		/// Gets or sets the serial port or network address the motor is on.
		/// </summary>
		public string Address
		{
			get { return address ?? string.Empty; }
			set { Set(ref address, value, "Address"); }
		}

		/// <summary>
		/// Gets or sets whether an axis is linked to the motor.
		/// </summary>
		public bool HasAxis
		{
			get { return hasAxis; }
			set { Set(ref hasAxis, value, "HasAxis"); }
		}
	}
}
