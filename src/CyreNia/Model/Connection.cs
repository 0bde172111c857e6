using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// A motor found on the bus, by its serial number.
	/// </summary>
	public class Connection : ObservableObject
	{
		private string serialNo;

		public Connection(string serialNo)
		{
			this.serialNo = serialNo;
		}

		/// <summary>
		/// Gets the serial number the motor reports.
		/// </summary>
		public string SerialNo
		{
			get { return serialNo ?? string.Empty; }
			set { Set(ref serialNo, value, "SerialNo"); }
		}
	}
}
