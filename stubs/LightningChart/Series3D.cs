// Stand-in for LightningChart (LightningChartLib.WPF.Charting.Series3D, Arction's chart renderer); not the real
// library. Written from how Contours calls it: the triangle meshes and point-line series of the 3D view. They keep
// the geometry, colours and points the code gives them; nothing is drawn.
using System;
using System.Windows.Media;
using LightningChartLib.WPF.Charting.Views.View3D;

namespace LightningChartLib.WPF.Charting.Series3D
{
    public class SeriesTitle3D
    {
        public bool Visible { get; set; } = true;
    }

    public class Size3D
    {
        public double Width { get; set; } = 3;

        public double Height { get; set; } = 3;

        public double Depth { get; set; } = 3;
    }

    public class PointStyle3D
    {
        public ShapeType ShapeType { get; set; } = ShapeType.Point3D;

        public PointShape3D Shape3D { get; set; } = PointShape3D.Sphere;

        public Size3D Size3D { get; } = new Size3D();

        /// <summary>The flat point drawn when ShapeType is Point2D.</summary>
        public PointShapeStyle Shape2D { get; } = new PointShapeStyle();
    }

    /// <summary>A triangle mesh placed, turned and scaled in the 3D view.</summary>
    public class MeshModel : IDisposable
    {
        public MeshModel(View3D owner, Axis3DBinding xAxisBinding, Axis3DBinding yAxisBinding, Axis3DBinding zAxisBinding)
        {
            Owner = owner;
            Position = new PointDoubleXYZ(0, 0, 0) { Changed = Moved };
            Rotation = new PointDoubleXYZ(0, 0, 0) { Changed = Moved };
            Size = new PointDoubleXYZ(1, 1, 1) { Changed = Moved };
        }

        internal View3D Owner { get; private set; }

        internal PointFloat3D[] Vertices { get; private set; } = new PointFloat3D[0];

        internal PointFloat3D[] Normals { get; private set; } = new PointFloat3D[0];

        internal int[] Indices { get; private set; } = new int[0];

        internal int[] Colors { get; private set; } = new int[0];

        public PointDoubleXYZ Position { get; private set; }

        /// <summary>Turns about X, Y and Z in degrees.</summary>
        public PointDoubleXYZ Rotation { get; private set; }

        public PointDoubleXYZ Size { get; private set; }

        public bool Visible { get; set; } = true;

        public bool Fill { get; set; } = true;

        public bool Wireframe { get; set; }

        public Cull Cull { get; set; } = Cull.Back;

        public Highlight Highlight { get; set; } = Highlight.Simple;

        public bool AllowUserInteraction { get; set; } = true;

        /// <summary>Takes the mesh: vertices with an ARGB colour and a normal each, and triangles as vertex indices.</summary>
        public void Create(PointFloat3D[] vertices, int[] colors, PointFloat3D[] normals, int[] indices)
        {
            Vertices = vertices ?? new PointFloat3D[0];
            Colors = colors ?? new int[0];
            Normals = normals ?? new PointFloat3D[0];
            Indices = indices ?? new int[0];
            Moved();
        }

        /// <summary>Gives the vertices new ARGB colours.</summary>
        public void UpdateFillColors(int[] colors)
        {
            if (colors != null)
            {
                Colors = colors;
                Moved();
            }
        }

        public void Dispose()
        {
            Vertices = new PointFloat3D[0];
            Normals = new PointFloat3D[0];
            Indices = new int[0];
            Colors = new int[0];
            Owner = null;
        }

        private void Moved()
        {
            Owner?.Chart?.Invalidate();
        }
    }

    /// <summary>Points of the 3D view, drawn as points, a line through them, or both.</summary>
    public class PointLineSeries3D : IDisposable
    {
        private SeriesPoint3D[] points = new SeriesPoint3D[0];

        public PointLineSeries3D(View3D owner, Axis3DBinding xAxisBinding, Axis3DBinding yAxisBinding, Axis3DBinding zAxisBinding)
        {
            Owner = owner;
        }

        internal View3D Owner { get; private set; }

        public SeriesPoint3D[] Points
        {
            get { return points; }
            set
            {
                points = value ?? new SeriesPoint3D[0];
                Owner?.Chart?.Invalidate();
            }
        }

        public bool Visible { get; set; } = true;

        public bool PointsVisible { get; set; } = true;

        public bool LineVisible { get; set; } = true;

        /// <summary>Whether each point is drawn in its own colour.</summary>
        public bool IndividualPointColors { get; set; }

        /// <summary>Whether the line takes the colours of its points.</summary>
        public bool MultiColorLine { get; set; }

        public bool AllowUserInteraction { get; set; } = true;

        public LineStyle LineStyle { get; } = new LineStyle(Colors.White, 1);

        public PointStyle3D PointStyle { get; } = new PointStyle3D();

        public SeriesTitle3D Title { get; } = new SeriesTitle3D();

        /// <returns>How many points the series holds now.</returns>
        public int AddPoints(SeriesPoint3D[] newPoints, bool invalidate)
        {
            if (newPoints != null && newPoints.Length > 0)
            {
                SeriesPoint3D[] joined = new SeriesPoint3D[points.Length + newPoints.Length];
                Array.Copy(points, joined, points.Length);
                Array.Copy(newPoints, 0, joined, points.Length, newPoints.Length);
                points = joined;
            }
            if (invalidate)
            {
                Owner?.Chart?.Invalidate();
            }
            return points.Length;
        }

        public void Clear()
        {
            points = new SeriesPoint3D[0];
            Owner?.Chart?.Invalidate();
        }

        public void Dispose()
        {
            points = new SeriesPoint3D[0];
            Owner = null;
        }
    }
}
