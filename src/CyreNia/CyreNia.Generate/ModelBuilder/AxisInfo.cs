using System;
using CyreNia.Model;

namespace CyreNia.Generate.ModelBuilder
{
	/// <summary>
	/// What the model is told of an existing axis: its id, its name, its unit and its description.
	/// </summary>
	public sealed class AxisInfo
	{
		/// <param name="description">The axis's authored Description, whitespace trimmed: text that is
		/// none is stored as empty.</param>
		public AxisInfo(Guid id, string name, string unit, string description = null)
		{
			Id = id;
			// Name and Unit are never null: a null comes in as "".
			Name = name ?? "";
			Unit = unit ?? "";
			// Whitespace-only text is trimmed to "", just as if none was authored.
			Description = (description ?? "").Trim();
		}

		public Guid Id { get; private set; }
		public string Name { get; private set; }

		/// <summary>The unit's name, "" where the axis has none.</summary>
		public string Unit { get; private set; }

		/// <summary>The axis's Description, trimmed; "" where none was authored.</summary>
		public string Description { get; private set; }

		/// <summary>The information of an axis, with the unit name of its properties where it has them.</summary>
		public static AxisInfo Of(Axis axis) => new AxisInfo(axis.Id,
			axis.Name, axis.AxisProperties != null ? axis.AxisProperties.UnitName : "", axis.Description);
	}
}
