/*
 * Snapshots a series' x and y values when it is built, and compares snapshots value by value.
 */
using System;

namespace CyreNia.Model
{
	public class UserCreatedSeriesMemento : IMemento, IEquatable<UserCreatedSeriesMemento>
	{
		public UserCreatedSeriesMemento(UserCreatedSeries series)
		{
			Id = Guid.Empty;
			// ToArray returns new arrays, so later changes to the series leave this snapshot
			// unchanged.
			X = series.XValues;
			Y = series.YValues;
		}
		public Guid Id { get; private set; }
		public double[] X { get; private set; }
		public double[] Y { get; private set; }

		/// <summary>
		/// Because the source keys are sorted, equal point sets yield identical arrays, and a
		/// position-by-position comparison matches them.
		/// </summary>
		public bool Equals(UserCreatedSeriesMemento m)
		{
			if (m == null ||
				X.Length != m.X.Length ||
				Y.Length != m.Y.Length)
			{
				return false;
			}
			for (int i = 0; i < X.Length; ++i)
			{
				if (X[i] != m.X[i])
				{
					return false;
				}
			}
			for (int i = 0; i < X.Length; ++i)
			{
				if (Y[i] != m.Y[i])
				{
					return false;
				}
			}
			return true;
		}

		public override bool Equals(object o)
		{
			if (o == null)
			{
				return false;
			}
			if (this == o)
			{
				return true;
			}
			// Requires an exact type match, so an instance of a derived type never equals this
			// one.
			if (GetType() != o.GetType())
			{
				return false;
			}
			return Equals(o as UserCreatedSeriesMemento);
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
