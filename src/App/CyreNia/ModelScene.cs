using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace CyreNia
{
    /// <summary>
    /// What a 3D viewer is handed: a model's parts, its subassembly groups and
    /// the bounds of all its parts together.
    /// </summary>
    public sealed class ModelScene
    {
        public ModelScene(IList<ModelPart> parts) : this(parts, null) { }

        public ModelScene(IList<ModelPart> parts, IList<ModelGroup> groups)
        {
            Parts = parts;
            // Groups is never null, even when none are given.
            Groups = groups ?? new List<ModelGroup>();
            var bounds = Rect3D.Empty;
            // Rect3D is a struct, so this widens the local copy. With no parts, Bounds stays
            // Empty.
            foreach (var p in parts) bounds.Union(p.Bounds);
            Bounds = bounds;
        }

        public IList<ModelPart> Parts { get; private set; }

        /// The file's own subassembly tree: every group, whichever format held it.
        public IList<ModelGroup> Groups { get; private set; }
        public Rect3D Bounds { get; private set; }

        /// Which application wrote the file this scene was read from, where its header says.
        public string Generator { get; internal set; }

        public int TriangleCount
        {
            get
            {
                var n = 0;
                foreach (var p in Parts) n += p.TriangleCount;
                return n;
            }
        }
    }

    public sealed class ModelPart
    {
        /// <summary>
        /// What the viewer keys a part's screen object by, which one loaded file's own
        /// <see cref="ModelScene.Parts"/> indices cannot: two files' index 0 are both part 0.
        /// </summary>
        public string Key { get; internal set; }

        public string Name { get; internal set; }

        /// <summary>Where it sits in the file's own subassembly tree; empty under the root.</summary>
        public string GroupKey { get; internal set; }

        /// <summary>This part's own world matrix.</summary>
        public Matrix3D World { get; internal set; }

        /// <summary>X,Y,Z per vertex, unit normal to match.</summary>
        public float[] Positions { get; internal set; }
        public float[] Normals { get; internal set; }

        /// <summary>Whose normals are one per corner, not one per vertex.</summary>
        public bool FlatShaded { get; internal set; }

        /// <summary>Per-vertex colour.</summary>
        public int[] Colors { get; internal set; }

        /// <summary>Three per triangle.</summary>
        public int[] Indices { get; internal set; }

        /// <summary>Where this part sits, already carried into the file's frame.</summary>
        public Rect3D Bounds { get; internal set; }

        /// <summary>
        /// Integer division drops any trailing indices that don't make a whole triangle.
        /// </summary>
        public int TriangleCount { get { return Indices.Length / 3; } }
    }

    /// <summary>
    /// One of the file's own subassemblies, under a parent.
    /// </summary>
    public sealed class ModelGroup
    {
        public ModelGroup(string key, string name, string parentKey, int modelNumber = 0)
        {
            Key = key;
            Name = name;
            // A null parent is stored as empty, which means the group hangs off the root.
            ParentKey = parentKey ?? string.Empty;
            ModelNumber = modelNumber;
        }

        /// What neither of two groups in other files can spell: the file's own key, prefixed once its
        /// pieces have been joined into one scene.
        public string Key { get; private set; }

        /// Above 0 only for the header group a whole model's pieces sit under.
        public int ModelNumber { get; private set; }
        /// <summary>
        /// Groups built without a number default to 0, so they are never models.
        /// </summary>
        public bool IsModel { get { return ModelNumber > 0; } }
        public string Name { get; private set; }

        /// Empty where the group hangs off the file's root, which is no group at all.
        public string ParentKey { get; private set; }
    }

    /// <summary>
    /// A circular cylinder: a point on its axis, the axis's unit direction and its radius.
    /// </summary>
    public sealed class CylinderFace
    {
        public CylinderFace(Point3D origin, Vector3D axis, double radius)
        {
            Origin = origin;
            // Vector3D is a struct, so only this copy is normalised and the caller's vector is
            // left unchanged.
            axis.Normalize();
            Axis = axis;
            Radius = radius;
        }

        public Point3D Origin { get; private set; }
        public Vector3D Axis { get; private set; }
        public double Radius { get; private set; }
    }
}
