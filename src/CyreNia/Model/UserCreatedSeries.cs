/*
 * Stores a user-created series of (x, y) points in a list kept sorted by x, so that each x appears
 * once and points stay in ascending x order. The list is the serialized data member "pt".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using log4net;

namespace CyreNia.Model
{
	[DataContract(Namespace = "")]
	public class UserCreatedSeries
	{
		[DataMember(Name = "pt")] private SortedList<double, double> points;
		public UserCreatedSeries()
		{
			points = new SortedList<double, double>();
		}

		public SortedList<double, double> Points
		{
			get
			{
				return points;
			}

			set
			{
				points = value;
			}
		}

		public void AddPoint(double x, double y)
		{
			// SortedList.Add throws ArgumentException when x already exists, so a duplicate x is
			// rejected rather than overwritten.
			points.Add(x, y);
		}

		public double[] XValues => points.Keys.ToArray();

		public double[] YValues => points.Values.ToArray();

		public int Count => points.Count;

		/// <summary>
		/// Index 0 is the smallest x; for points added with x 3 and then 1, XAt(0) returns 1.
		/// </summary>
		public double XAt(int index)
		{
			if (index < 0 || index >= points.Count)
			{
				throw new IndexOutOfRangeException();
			}
			return points.ElementAt(index).Key;
		}

		public double YAt(int index)
		{
			if (index < 0 || index >= points.Count)
			{
				throw new IndexOutOfRangeException();
			}
			return points.ElementAt(index).Value;
		}

		private static readonly ILog Log = LogManager.GetLogger(typeof(UserCreatedSeries));
	}
}
