/*
 * Holds read-only summaries of a model part, its cylinders and a placed rig model. PartSummary
 * copies its values from a ModelPart when it is built and asks RigModel.NumberOf for the part's
 * model number. CylinderSummary stores a point, an axis, a radius and a length. RigModelSummary
 * stores a number, a name, a file and two vectors. After construction, OwnName is the only value
 * that can change, and only code in the same assembly can set it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using CyreNia.Model;

namespace CyreNia.Generate.ModelBuilder {
    public sealed class PartSummary {
        internal PartSummary(int id, ModelPart part, string group, string colour, Point3D lo, Point3D hi,
                             IList<CylinderSummary> cylinders, IList<CylinderSummary> holes = null) {
            // When no holes list is passed, Holes points at the same list object as Cylinders, so
            // a change to one list shows in both.
            Holes = holes ?? cylinders;
            Id = id;
            Key = part.Key;
            Name = part.Name;
            Group = group;
            Colour = colour;
            Triangles = part.TriangleCount;
            Lo = lo;
            Hi = hi;
            Cylinders = cylinders;
            int n = RigModel.NumberOf(part.Key);
            // A result of zero or below from NumberOf becomes 1, so ModelNumber is always at least
            // 1.
            ModelNumber = n > 0 ? n : 1;
        }
        public int ModelNumber { get; private set; }
        public int Id { get; private set; }
        public string Key { get; private set; }
        public string Name { get; private set; }
        public string OwnName { get; internal set; }
        public string ShownName {
            get {
                // For example, OwnName "Arm" and Name "a.stl" give "Arm (file: a.stl)". A null or
                // empty OwnName shows Name alone.
                if (!String.IsNullOrEmpty(OwnName)) return OwnName + " (file: " + Name + ")";
                return Name;
            }
        }
        public string Group { get; private set; }
        public string Colour { get; private set; }
        public int Triangles { get; private set; }
        public Point3D Lo { get; private set; }
        public Point3D Hi { get; private set; }
        /// <summary>
        /// Midpoint of the Lo–Hi box, worked out again on each read; Lo (0,0,0) and Hi (2,4,6) give
        /// (1,2,3).
        /// </summary>
        public Point3D Centre { get { return new Point3D((Lo.X + Hi.X) / 2, (Lo.Y + Hi.Y) / 2, (Lo.Z + Hi.Z) / 2); } }
        public IList<CylinderSummary> Cylinders { get; private set; }
        public IList<CylinderSummary> Holes { get; private set; }
    }

    public sealed class CylinderSummary {
        internal CylinderSummary(Point3D point, Vector3D axis, double radius, double length) {
            Point = point;
            Axis = axis;
            Radius = radius;
            Length = length;
        }
        public Point3D Point { get; private set; }
        public Vector3D Axis { get; private set; }
        public double Radius { get; private set; }
        public double Length { get; private set; }
    }

    public sealed class RigModelSummary {
        public RigModelSummary(int number, string name, string file, Vector3D place, Vector3D turn) {
            Number = number;
            // A null name or file is stored as an empty string.
            Name = name ?? "";
            File = file ?? "";
            Place = place;
            Turn = turn;
        }
        public int Number { get; private set; }
        public string Name { get; private set; }
        public string File { get; private set; }
        public Vector3D Place { get; private set; }
        public Vector3D Turn { get; private set; }
        /// <summary>
        /// Any number of 1 or below, including 0 and negatives, counts as first.
        /// </summary>
        public bool IsFirst { get { return Number <= 1; } }
    }
}
