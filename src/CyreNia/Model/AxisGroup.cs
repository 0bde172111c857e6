using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// Axes that move together along a path: one for X, one for Y, and for a path in space one for Z.
	/// </summary>
	[DataContract(Namespace = "")]
	public class AxisGroup : ObservableObject
	{
		[DataMember(Name = "n", IsRequired = false)]
		private string name;

		[DataMember(Name = "x", IsRequired = false)]
		private Guid xAxisId;

		[DataMember(Name = "y", IsRequired = false)]
		private Guid yAxisId;

		[DataMember(Name = "z", IsRequired = false)]
		private Guid zAxisId;

		[DataMember(Name = "xr", IsRequired = false)]
		private bool xReversed;

		[DataMember(Name = "yr", IsRequired = false)]
		private bool yReversed;

		[DataMember(Name = "zr", IsRequired = false)]
		private bool zReversed;

		[DataMember(Name = "ss", IsRequired = false)]
		private bool sameScale;

		/// <summary>
		/// A new group under the given name, on the project's first two axes, with one scale when
		/// their units match.
		/// </summary>
		public static AxisGroup CreateDefault(Project project, string name)
		{
			AxisGroup group = new AxisGroup { name = name ?? string.Empty };
			List<Axis> axes = project == null ? new List<Axis>() : project.Axes.Where(a => a != null).Take(2).ToList();
			if (axes.Count > 0)
				group.xAxisId = axes[0].Id;
			if (axes.Count > 1)
				group.yAxisId = axes[1].Id;
			group.sameScale = UnitsMatch(axes);
			return group;
		}

		/// <summary>
		/// Whether the axes can share one scale: two or more, each with the same unit.
		/// </summary>
		public static bool UnitsMatch(IEnumerable<Axis> axes)
		{
			List<string> units = (axes ?? Enumerable.Empty<Axis>())
				.Where(a => a != null)
				.Select(a => (a.AxisProperties.UnitName ?? string.Empty).Trim())
				.ToList();
			return units.Count > 1 && units[0].Length > 0
				&& units.All(u => string.Equals(u, units[0], StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Gets or sets the name the group is shown under.
		/// </summary>
		public string Name
		{
			get { return name ?? string.Empty; }
			set { Set(ref name, value, "Name"); }
		}

		/// <summary>
		/// Gets or sets the axis along X, or <see cref="Guid.Empty"/>.
		/// </summary>
		public Guid XAxisId
		{
			get { return xAxisId; }
			set
			{
				if (Set(ref xAxisId, value, "XAxisId"))
					RaisePropertyChanged("State");
			}
		}

		/// <summary>
		/// Gets or sets the axis along Y, or <see cref="Guid.Empty"/>.
		/// </summary>
		public Guid YAxisId
		{
			get { return yAxisId; }
			set
			{
				if (Set(ref yAxisId, value, "YAxisId"))
					RaisePropertyChanged("State");
			}
		}

		/// <summary>
		/// Gets or sets the axis along Z, or <see cref="Guid.Empty"/> for a flat path.
		/// </summary>
		public Guid ZAxisId
		{
			get { return zAxisId; }
			set
			{
				if (Set(ref zAxisId, value, "ZAxisId"))
				{
					RaisePropertyChanged("Is3D");
					RaisePropertyChanged("State");
				}
			}
		}

		/// <summary>
		/// Gets whether the path is in space: an axis is set along Z.
		/// </summary>
		public bool Is3D
		{
			get { return zAxisId != Guid.Empty; }
		}

		public bool XReversed
		{
			get { return xReversed; }
			set { Set(ref xReversed, value, "XReversed"); }
		}

		public bool YReversed
		{
			get { return yReversed; }
			set { Set(ref yReversed, value, "YReversed"); }
		}

		public bool ZReversed
		{
			get { return zReversed; }
			set { Set(ref zReversed, value, "ZReversed"); }
		}

		/// <summary>
		/// Gets or sets whether the directions share one scale.
		/// </summary>
		public bool SameScale
		{
			get { return sameScale; }
			set { Set(ref sameScale, value, "SameScale"); }
		}

		/// <summary>
		/// Gets the axes set, in the order X, Y, Z.
		/// </summary>
		public IEnumerable<Guid> AxisIds
		{
			get { return new[] { xAxisId, yAxisId, zAxisId }.Where(id => id != Guid.Empty).ToList(); }
		}

		/// <summary>
		/// Gets whether the group can make a path, or what it lacks.
		/// </summary>
		public AxisGroupState State
		{
			get
			{
				if (xAxisId == Guid.Empty)
					return AxisGroupState.NeedsX;
				if (yAxisId == Guid.Empty)
					return AxisGroupState.NeedsY;
				if (xAxisId == yAxisId || zAxisId != Guid.Empty && (zAxisId == xAxisId || zAxisId == yAxisId))
					return AxisGroupState.AxisUsedTwice;
				return AxisGroupState.Ready;
			}
		}

		/// <summary>
		/// Whether the axis is set for one of the directions.
		/// </summary>
		public bool Uses(Guid axisId)
		{
			return axisId != Guid.Empty && (xAxisId == axisId || yAxisId == axisId || zAxisId == axisId);
		}

		/// <summary>
		/// Takes the axis out of every direction it is set for.
		/// </summary>
		/// <returns>True if anything changed.</returns>
		public bool Forget(Guid axisId)
		{
			return axisId != Guid.Empty && Unset(id => id == axisId);
		}

		/// <summary>
		/// Takes out every axis not among those kept.
		/// </summary>
		/// <returns>True if anything changed.</returns>
		public bool Prune(HashSet<Guid> keep)
		{
			return Unset(id => keep == null || !keep.Contains(id));
		}

		private bool Unset(Func<Guid, bool> gone)
		{
			bool changed = false;
			if (xAxisId != Guid.Empty && gone(xAxisId))
			{
				XAxisId = Guid.Empty;
				changed = true;
			}
			if (yAxisId != Guid.Empty && gone(yAxisId))
			{
				YAxisId = Guid.Empty;
				changed = true;
			}
			if (zAxisId != Guid.Empty && gone(zAxisId))
			{
				ZAxisId = Guid.Empty;
				changed = true;
			}
			return changed;
		}
	}
}
