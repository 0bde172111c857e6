using System;

namespace CyreNia.Model
{
	public class FixedIntervalSampleMemento : IMemento, IEquatable<FixedIntervalSampleMemento>
	{
		#region Properties

		public Guid Id { get; private set; }
		public double Frequency { get; private set; }
		public double[] YValues { get; private set; }

		#endregion

		#region Ctor

		public FixedIntervalSampleMemento(FixedIntervalSample series)
		{
			// Id is always Guid.Empty from this constructor, so it never tells two mementos apart.
			this.Id = Guid.Empty;
			this.Frequency = series.Frequency;
			// ToArray takes a copy, so later edits to the series leave the snapshot unchanged.
			this.YValues = series.YValues.ToArray();
		}

		#endregion

		#region IEquatable<FixedIntervalSampleMemento> Members

		public bool Equals(FixedIntervalSampleMemento other)
		{
			if (ReferenceEquals(null, other))
			{
				return false;
			}
			if (ReferenceEquals(this, other))
			{
				return true;
			}
			// Frequency must match exactly, while Y values only need to be within
			// Utilities.AboutEqual.
			if (!Frequency.Equals(other.Frequency))
			{
				return false;
			}
			// Only indices present in both arrays are compared.
			for (int i = 0; i < YValues.Length; i++)
			{
				if(i<other.YValues.Length && !Utilities.AboutEqual(YValues[i],other.YValues[i]))
				{
					return false;
				}
			}
			return true;
		}

		#endregion

		#region Overrides of Object
		/// <summary>
		/// Indicates whether this instance and a specified object are equal.
		/// </summary>
		/// <returns>
		/// true if <paramref name="obj"/> and this instance are the same type and represent the same value; otherwise, false.
		/// </returns>
		/// <param name="obj">Another object to compare to. </param><exception cref="T:System.NullReferenceException">The <paramref name="obj"/> parameter is null.</exception><filterpriority>2</filterpriority>
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
			{
				return false;
			}
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			// An exact type check, so instances of a derived type never count as equal.
			if (obj.GetType() != this.GetType())
			{
				return false;
			}
			return Equals((FixedIntervalSampleMemento)obj);
		}

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>
		/// A 32-bit signed integer that is the hash code for this instance.
		/// </returns>
		/// <filterpriority>2</filterpriority>
		public override int GetHashCode()
		{
			// unchecked lets the multiply-and-xor wrap on overflow instead of throwing in checked
			// builds.
			unchecked
			{
				int hashCode = Id.GetHashCode();
				hashCode = (hashCode * 397) ^ Frequency.GetHashCode();
				hashCode = (hashCode * 397) ^ (YValues != null ? YValues.GetHashCode() : 0);
				return hashCode;
			}
		}

		#endregion
	}
}
