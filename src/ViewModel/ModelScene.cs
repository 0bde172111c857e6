/*
 * Captures and restores the 3D chart camera, and works out how far a travel axis should reach
 * across a model. ModelSceneView copies a Camera3D's settings into plain properties. It converts
 * them to and from the stored Model.RigView by casting enums to and from integers, and ApplyTo
 * writes them back to a camera. FromRig returns null for saved data it cannot use. AxisSpan
 * projects the model's corners onto a direction to get the covered span, pads both ends by a
 * margin and places a helper ring beyond the far end.
 */
namespace CyreNia.ViewModel {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows.Media.Media3D;
	using LightningChart = LightningChartLib.WPF.Charting.Views.View3D;
	//////////////////////////////////////////////////////////////////////////////

	public sealed class ModelSceneView {

		/// <summary>
		/// Snapshot of a live camera, taken field by field; ApplyTo writes the same values back.
		/// </summary>
		internal ModelSceneView(LightningChart.Camera3D c) {
			this.Projection = c.Projection;
			this.Orientation = c.OrientationMode;
			this.RotationX = c.RotationX;
			this.RotationY = c.RotationY;
			this.RotationZ = c.RotationZ;
			this.ViewDistance = c.ViewDistance;
			this.TargetX = c.Target.X;
			this.TargetY = c.Target.Y;
			this.TargetZ = c.Target.Z;
		}

		public LightningChartLib.WPF.Charting.ProjectionType Projection { get; private set; }
		public LightningChartLib.WPF.Charting.OrientationModes Orientation { get; private set; }
		public double RotationX { get; private set; }
		public double RotationY { get; private set; }
		public double RotationZ { get; private set; }
		public double ViewDistance { get; private set; }
		public double TargetX { get; private set; }
		public double TargetY { get; private set; }
		public double TargetZ { get; private set; }

		private ModelSceneView(Model.RigView v) {
			this.Projection = (LightningChartLib.WPF.Charting.ProjectionType)v.Projection;
			this.Orientation = (LightningChartLib.WPF.Charting.OrientationModes)v.Orientation;
			this.RotationX = v.RotationX;
			this.RotationY = v.RotationY;
			this.RotationZ = v.RotationZ;
			this.ViewDistance = v.Distance;
			this.TargetX = v.TargetX;
			this.TargetY = v.TargetY;
			this.TargetZ = v.TargetZ;
		}

		/// <summary>
		/// Enums are stored as their integer values; FromRig checks them with Enum.IsDefined when
		/// reading back.
		/// </summary>
		internal Model.RigView ToRig(PathCamera camera) {
			return new Model.RigView(
				(int)camera,
				(int)this.Projection,
				(int)this.Orientation,
				this.RotationX, this.RotationY, this.RotationZ,
				this.ViewDistance,
				this.TargetX, this.TargetY, this.TargetZ);
		}

		/// <summary>
		/// Returns null instead of throwing when the rig is missing, when either enum value is not
		/// defined by the chart library, when any number is NaN or infinite, or when the distance
		/// is zero or less. Callers must handle null.
		/// </summary>
		internal static ModelSceneView FromRig(Model.RigView v) {
			if(v == null
			|| !Enum.IsDefined(typeof(LightningChartLib.WPF.Charting.ProjectionType), v.Projection)
			|| !Enum.IsDefined(typeof(LightningChartLib.WPF.Charting.OrientationModes), v.Orientation)) {
				return null;
			}
			if(new[] {
				v.RotationX, v.RotationY, v.RotationZ,
				v.Distance, v.TargetX, v.TargetY, v.TargetZ
			}.Any(n => double.IsNaN(n) || double.IsInfinity(n))
			|| v.Distance <= 0d) {
				return null;
			}
			return new ModelSceneView(v);
		}

		/// <summary>
		/// A missing rig or an undefined camera value falls back to ThreeD.
		/// </summary>
		internal static PathCamera CameraOf(Model.RigView v) {
			return v != null && Enum.IsDefined(typeof(PathCamera), v.Camera)
				? (PathCamera)v.Camera : PathCamera.ThreeD;
		}

		/// <summary>
		/// The target is changed in place on the camera's existing Target object, not replaced.
		/// </summary>
		internal void ApplyTo(LightningChart.Camera3D c) {
			c.OrientationMode = this.Orientation;
			c.Projection = this.Projection;
			c.RotationX = this.RotationX;
			c.RotationY = this.RotationY;
			c.RotationZ = this.RotationZ;
			c.Target.X = this.TargetX;
			c.Target.Y = this.TargetY;
			c.Target.Z = this.TargetZ;
			c.ViewDistance = this.ViewDistance;
		}
	}

	//////////////////////////////////////////////////////////////////////////////

	public struct AxisSpan {

		/// <summary>Span along the travel axis and where its body ends.</summary>
		public double From;
		public double To;
		public double Margin;

		/// <summary>The helper ring: where along the axis, and its size.</summary>
		public double RingAt;
		public double RingRadius;

		public static AxisSpan Of(Point3D origin, Vector3D direction,
			IEnumerable<Point3D> corners, double bodySize, double modelSize)
		{
			Vector3D axis = direction;
			// A near-zero direction is left unnormalized, so every dot product is about 0 and the
			// span shrinks to the origin plus margins.
			if(axis.Length > 1e-12) axis.Normalize();

			double small = double.MaxValue, large = double.MinValue;
			bool any = false;
			// Each corner becomes a signed distance from origin along the unit axis; small and
			// large keep the extremes.
			foreach(Point3D corner in corners ?? Enumerable.Empty<Point3D>()) {
				double at = Vector3D.DotProduct(corner - origin, axis);
				small = Math.Min(small, at);
				large = Math.Max(large, at);
				any = true;
			}
			// With no corners, the span defaults to ±0.12·modelSize and bodySize is zeroed, so the
			// margin comes from modelSize alone.
			if(!any) {
				small = -0.12 * modelSize; large = 0.12 * modelSize;
				bodySize = 0.0;
			}

			// Example: bodySize 10, modelSize 20 gives margin max(3, 1.6) = 3. Corners at 0..5
			// then give From -3, To 8, RingAt 6.5 and RingRadius 1.2.
			double margin = Math.Max(0.3 * bodySize, 0.08 * modelSize);
			return new AxisSpan {
				From = small - margin, To = large + margin,
				Margin = margin,
				RingAt = large + 0.5 * margin,
				RingRadius = 0.4 * margin,
			};
		}
	}
}
