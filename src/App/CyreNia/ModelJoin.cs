using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using CyreNia.Model;

namespace CyreNia
{
    /// One model, with the pieces it carries of it, shown together.
    public static class ModelJoin
    {
        /// Which group a model's pieces are parented under.
        public static string GroupKeyOf(int number)
        {
            // Piece 3's header group is keyed "@3". The first piece always takes "@1", whatever
            // its own number.
            return "@" + number;
        }

        /// <summary>The first piece keeps its own frame, keys and names. Each added piece is turned, shifted by
        /// <see cref="ModelPiece.Shift"/> (millimetres) and scaled into that frame; its keys get its prefix and
        /// its mate parts, mates, paths and left-out mates get its name in front.</summary>
        /// <returns>The joined scene, the joined mates (null where no piece has any), which scene part each
        /// mate part is drawn by, and the keys no mate part could be matched to.</returns>
        public static JoinedModel Join(ModelPiece first, IList<ModelPiece> added)
        {
            // A null list joins nothing but the first piece.
            added = added ?? new List<ModelPiece>();
            // The first piece's millimetres per unit, 1 where it has none.
            var mm = first.Mm > 0 ? first.Mm : 1.0;
            var parts = new List<ModelPart>();
            var groups = new List<ModelGroup>();
            var mateParts = new List<MatePart>();
            var mates = new List<Mate>();
            var leftOut = new List<LeftOutMate>();
            var paths = new List<MatePath>();
            var rigid = new List<RigidSubassembly>();
            var welds = new List<MateWeld>();
            // Which scene part each joined mate part is drawn by.
            var carried = new Dictionary<int, string>();
            var nameless = new List<string>();
            string exported = null, solidWorks = null;
            var any = false;
            // The first piece comes first, so its mate parts start at offset 0 and keep their own
            // indices.
            foreach (var piece in new[] { first }.Concat(added))
            {
                var file = piece == first;                // its own export is the frame, so its parts and mates keep theirs
                var prefix = file ? string.Empty : RigModel.PrefixOf(piece.Number);
                var key = GroupKeyOf(file ? 1 : piece.Number);
                // The rightmost factor acts first: the up turn is applied, then the piece's own
                // turn.
                var turn = file ? Rotation3.Identity : TurnOf(piece.TurnDegrees) * UpTurn(piece.Up, first.Up);
                var shift = file ? new Vector3D() : piece.Shift;
                // For example, an inch piece (25.4) joined into a millimetre frame (1) scales by
                // 25.4, and into a metre frame (1000) by 0.0254.
                var level = file ? 1.0 : piece.Mm / mm;
                // A first piece with no scene adds no header group and no mates. An added piece
                // with no scene still gets its header group.
                if (file && piece.Scene == null) continue;

                groups.Add(new ModelGroup(key, piece.Name, string.Empty, file ? 1 : piece.Number));
                if (piece.Scene != null)
                {
                    foreach (var g in piece.Scene.Groups)
                        groups.Add(new ModelGroup(prefix + g.Key, g.Name,
                            string.IsNullOrEmpty(g.ParentKey) ? key : prefix + g.ParentKey));

                    // The shift is in millimetres, so dividing by mm puts it in frame units: 500
                    // mm in a metre frame is 0.5.
                    var place = RowMatrix(turn, shift / mm);          // the piece's -> joined world
                    foreach (var p in piece.Scene.Parts)
                        parts.Add(file ? Copy(p, p.Key, p.Name, Group(p.GroupKey, key, prefix), p.World, p.Positions, p.Bounds)
                                       : Placed(p, prefix, piece.Name, key, level, place));
                }

                // Mates of a piece with no scene are dropped, since nothing would draw their
                // parts.
                if (piece.Scene == null || piece.Mates == null) continue;

                any = true;
                // The first piece with mates supplies these, and later pieces never override them.
                exported = exported ?? piece.Mates.Exported;
                solidWorks = solidWorks ?? piece.Mates.SolidWorks;

                // This is taken before the piece's mate parts are added. If 12 are already joined,
                // this piece's part 0 becomes 12.
                var offset = mateParts.Count;

                // The piece's mate part indices follow those already joined, and its scene keys take its prefix.
                var matched = MatePartMatch.Match(piece.Mates, piece.Scene, piece.Mm, out var gone);
                foreach (var m in matched)
                    carried[m.Key + offset] = prefix + m.Value;
                nameless.AddRange(gone.Select(k => prefix + k));

                foreach (var mp in piece.Mates.Parts)
                    mateParts.Add(file ? mp : new MatePart
                    {
                        Name = piece.Name + ": " + mp.Name, File = mp.File, Ground = mp.Ground, Visible = mp.Visible,
                        Exported = new PartPose { R = turn * mp.Exported.R, T = turn.Apply(mp.Exported.T) + shift },
                        Centre = mp.Centre, Rigid = mp.Rigid != null ? piece.Name + ": " + mp.Rigid : null,
                        IsFrame = mp.IsFrame,
                    });
                foreach (var s in piece.Mates.Rigid) rigid.Add(file ? s : MateSet.Renamed(s, piece.Name + ": " + s.Name));
                foreach (var w in piece.Mates.Welds) welds.Add(file ? w : MateSet.Offset(w, prefix + w.Key, offset));
                foreach (var m in piece.Mates.Mates)
                    mates.Add(file ? m : m.Placed(prefix + m.Key, piece.Name + ": " + m.Name, offset, turn, shift));
                foreach (var l in piece.Mates.LeftOut)
                    leftOut.Add(file ? l : new LeftOutMate(prefix + l.Key, l.Feature, l.Reason, l.Kind,
                        l.Parts.Select(p => piece.Name + ": " + p)));
                foreach (var path in piece.Mates.Paths)
                    paths.Add(file ? path : path.Placed(piece.Name + ": " + path.Component, turn, shift));
            }
            return new JoinedModel
            {
                Scene = new ModelScene(parts, groups),
                Mates = any ? MateSet.Joined(mateParts, mates, leftOut, paths, exported, solidWorks, rigid, welds) : null,
                Meshes = carried,
                Unmatched = nameless,
            };
        }

        /// A turn given as degrees about x, then y, then z.
        public static Rotation3 TurnOf(Vector3D degrees)
        {
            // The rightmost factor acts first, so the x turn is applied first and the z turn last.
            return About(2, degrees.Z) * About(1, degrees.Y) * About(0, degrees.X);
        }

        /// The turn that carries a piece from the axes its file was read with onto the frame's.
        public static Rotation3 UpTurn(ModelUp from, ModelUp to)
        {
            if (from == to) return Rotation3.Identity;
            // From Z, (x, y, z) goes to (x, z, -y), so (0, 0, 1) becomes (0, 1, 0). Any other from
            // gets the inverse turn, (x, y, z) to (x, -z, y).
            return from == ModelUp.Z
                ? new Rotation3 { M00 = 1, M12 = 1, M21 = -1 }
                : new Rotation3 { M00 = 1, M12 = -1, M21 = 1 };
        }

        static Rotation3 About(int axis, double degrees)
        {
            var r = degrees * Math.PI / 180.0;
            var c = Math.Cos(r);
            var s = Math.Sin(r);
            // Exact on the right angles, so an up that only permutes the axes stays an exact matrix.
            if (Math.Abs(degrees % 90) < 1e-12) { c = Math.Round(c); s = Math.Round(s); }
            switch (axis)
            {
                case 0: return new Rotation3 { M00 = 1, M11 = c, M12 = -s, M21 = s, M22 = c };
                case 1: return new Rotation3 { M00 = c, M02 = s, M11 = 1, M20 = -s, M22 = c };
                default: return new Rotation3 { M00 = c, M01 = -s, M10 = s, M11 = c, M22 = 1 };
            }
        }

        /// Turning by r and then shifting by t, as a <see cref="Matrix3D"/>: it acts on row vectors, so the
        /// turn goes in transposed and the offset in the last row.
        static Matrix3D RowMatrix(Rotation3 r, Vector3D t)
        {
            return new Matrix3D(r.M00, r.M10, r.M20, 0,
                                r.M01, r.M11, r.M21, 0,
                                r.M02, r.M12, r.M22, 0,
                                t.X, t.Y, t.Z, 1);
        }

        // A part in no group sits under the piece's header; any other keeps its group, prefixed.
        static string Group(string key, string header, string prefix) =>
            string.IsNullOrEmpty(key) ? header : prefix + key;

        static ModelPart Placed(ModelPart p, string prefix, string modelName, string header, double k, Matrix3D place)
        {
            var positions = p.Positions;
            var world = p.World;
            // At a level of 1 the source part's positions array is shared, not copied.
            if (Math.Abs(k - 1) > 1e-12)
            {
                // The piece's level scales its whole frame about its origin, not each mesh about its own.
                positions = new float[p.Positions.Length];
                for (int i = 0; i < positions.Length; i++) positions[i] = (float)(p.Positions[i] * k);
                // Only the offset is scaled, not the turn. With the positions scaled too, R(kp) +
                // ko = k(Rp + o), so the whole part scales about the piece's origin.
                world.OffsetX *= k; world.OffsetY *= k; world.OffsetZ *= k;
            }
            // Matrix3D multiplies row vectors, so the part's own world applies first and place
            // second.
            world *= place;                               // then into the joined world
            return Copy(p, prefix + p.Key, p.Name, Group(p.GroupKey, header, prefix), world, positions,
                        BoundsOf(positions, world));
        }

        /// <summary>
        /// Normals, colours and indices are shared with the source part, not copied.
        /// </summary>
        static ModelPart Copy(ModelPart p, string key, string name, string groupKey, Matrix3D world,
                              float[] positions, Rect3D bounds) => new ModelPart
        {
            Key = key,
            Name = name,
            GroupKey = groupKey,
            World = world,
            Positions = positions,
            Normals = p.Normals,
            FlatShaded = p.FlatShaded,
            Colors = p.Colors,
            Indices = p.Indices,
            Bounds = bounds,
        };

        // A part's extent once placed; empty where it has no vertex.
        static Rect3D BoundsOf(float[] positions, Matrix3D world)
        {
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var maxZ = double.MinValue;
            // A trailing incomplete triple of floats is ignored.
            for (var i = 0; i + 2 < positions.Length; i += 3)
            {
                var p = world.Transform(new Point3D(positions[i], positions[i + 1], positions[i + 2]));
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
            }
            // With fewer than 3 floats the Empty rect is returned, not one built from the MaxValue
            // and MinValue seeds.
            return positions.Length < 3 ? Rect3D.Empty
                                        : new Rect3D(minX, minY, minZ, maxX - minX, maxY - minY, maxZ - minZ);
        }
    }
}
