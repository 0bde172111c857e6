using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// One point of a take as the point editor shows it: its time, its value, and whether it is
	/// selected.
	/// </summary>
	public class DataGridPoint : ObservableObject
	{
		private double x;

		private double y;

		private bool isSelected;

		/// <summary>
		/// Initialises a new point.
		/// </summary>
		/// <param name="x">Its time in milliseconds.</param>
		/// <param name="y">Its value.</param>
		/// <param name="isSelected">Whether it starts selected.</param>
		public DataGridPoint(double x, double y, bool isSelected)
		{
			this.x = x;
			this.y = y;
			this.isSelected = isSelected;
		}

		/// <summary>
		/// Gets or sets the point's time in milliseconds.
		/// </summary>
		public double X
		{
			get { return x; }
			set { Set(ref x, value, "X"); }
		}

		/// <summary>
		/// Gets or sets the point's value.
		/// </summary>
		public double Y
		{
			get { return y; }
			set { Set(ref y, value, "Y"); }
		}

		/// <summary>
		/// Gets or sets whether the point is selected.
		/// </summary>
		public bool IsSelected
		{
			get { return isSelected; }
			set { Set(ref isSelected, value, "IsSelected"); }
		}
	}
}
