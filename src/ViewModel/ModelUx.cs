namespace CyreNia.ViewModel {
	using System;
	using System.Collections.Generic;
	using System.Windows.Media.Media3D;

	//////////////////////////////////////////////////////////////////////////////

	public sealed class ModelPickEventArgs : EventArgs {
		/// <summary>
		/// Control defaults to false, so a pick made without it replaces the hull.
		/// </summary>
		public ModelPickEventArgs(string partKey, int triangle,
			bool control = false) {
			this.PartKey = partKey;
			this.Triangle = triangle;
			this.Control = control;
		}
		/// <summary>Ctrl held: add to the hull instead of replacing it.</summary>
		public bool Control { get; private set; }
		public string PartKey { get; private set; }
		public int Triangle { get; private set; }
	}

	/// <summary>The parts a click would take, top to bottom, plus which
	/// list the plain click feeds (Shift overrides it).</summary>
	public sealed class HoverChoice {

		/// <summary>
		/// Keeps the given list itself, not a copy, so later changes to it show through Parts.
		/// </summary>
		public HoverChoice(IList<string> parts, bool asTarget) {
			this.Parts = parts;
			this.AsTarget = asTarget;
		}

		public IList<string> Parts { get; private set; }
		public bool AsTarget { get; private set; }
	}

	public sealed class ModelDragEventArgs : EventArgs {
		public ModelDragEventArgs(int number, Vector3D shift, bool done) {
			this.Number = number;
			this.Shift = shift;
			this.Done = done;
		}
		public int Number { get; private set; }
		public Vector3D Shift { get; private set; }
		public bool Done { get; private set; }
	}
}
