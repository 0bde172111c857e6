/*
 * Holds one cable's serializable data with change notification, plus its anchors as immutable
 * points tied to a body's Guid and compared by value. The cable's getters substitute defaults for
 * unset fields, so a file missing a member still reads sensibly. Anchors are replaced only as a
 * whole through SetAnchors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using GalaSoft.MvvmLight;

namespace CyreNia.Model
{
	/// <summary>
	/// One cable of the rig, run through its anchors as they were placed.
	/// </summary>
	[DataContract(Namespace = "", Name = "CyreNiaRigCableV1")]
	public class RigCable : ObservableObject
	{
		/// <summary>The radius used while none is set.</summary>
		public const double DefaultRadius = 1.0;

		[DataMember(Name = "id", IsRequired = false)]
		private Guid id;

		[DataMember(Name = "n", IsRequired = false)]
		private string name;

		[DataMember(Name = "r", IsRequired = false)]
		private double radius;

		[DataMember(Name = "c", IsRequired = false)]
		private int colour;

		[DataMember(Name = "p", IsRequired = false)]
		private List<RigCableAnchor> anchors;

		public RigCable(string name = null)
		{
			// The Guid is made only here; deserialization does not run constructors, so a loaded
			// cable keeps the stored id.
			id = Guid.NewGuid();
			this.name = name;
		}

		public Guid Id
		{
			get { return id; }
		}

		public string Name
		{
			get { return name ?? string.Empty; }
			set { Set(ref name, value); }
		}

		public double Radius
		{
			// A stored radius of zero or less, including an absent field, reads as DefaultRadius;
			// a stored -2 gives 1.0, while the setter keeps -2.
			get { return radius > 0 ? radius : DefaultRadius; }
			set { Set(ref radius, value); }
		}

		public int Colour
		{
			// The top byte is forced to 0xFF, so a stored 0x00123456 reads as 0xFF123456; a stored
			// 0 reads as the fixed default.
			get { return colour == 0 ? unchecked((int) 0xFF404040) : colour | unchecked((int) 0xFF000000); }
			set { Set(ref colour, value); }
		}

		public IList<RigCableAnchor> Anchors
		{
			// Callers get a read-only view and must go through SetAnchors to change anchors.
			get { return (anchors ?? new List<RigCableAnchor>()).AsReadOnly(); }
		}

		public void SetAnchors(IEnumerable<RigCableAnchor> points)
		{
			// A null input yields an empty list, and ToList copies, so later changes to the
			// caller's sequence don't reach the cable.
			anchors = (points ?? Enumerable.Empty<RigCableAnchor>()).ToList();
			RaisePropertyChanged(nameof(Anchors));
		}
	}

	/// <summary>
	/// One anchor of a cable: a point in the parent body's own space.
	/// </summary>
	[DataContract(Namespace = "", Name = "CyreNiaRigCableAnchorV1")]
	public sealed class RigCableAnchor : IEquatable<RigCableAnchor>
	{
		[DataMember(Name = "b", IsRequired = false)]
		private Guid body;

		[DataMember(Name = "x", IsRequired = false)]
		private double x;

		[DataMember(Name = "y", IsRequired = false)]
		private double y;

		[DataMember(Name = "z", IsRequired = false)]
		private double z;

		public RigCableAnchor(Guid body, double x, double y, double z)
		{
			this.body = body;
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public Guid Body { get { return body; } }
		public double X { get { return x; } }
		public double Y { get { return y; } }
		public double Z { get { return z; } }

		public bool Equals(RigCableAnchor other)
		{
			return other != null && body == other.body && x == other.x && y == other.y && z == other.z;
		}

		public override bool Equals(object obj) => Equals(obj as RigCableAnchor);
		/// <summary>
		/// Equal anchors share all four fields, so they hash alike.
		/// </summary>
		public override int GetHashCode() => body.GetHashCode() ^ x.GetHashCode() ^ (y.GetHashCode() * 3) ^ (z.GetHashCode() * 7);
	}
}
