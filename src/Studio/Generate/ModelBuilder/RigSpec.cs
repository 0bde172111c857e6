/*
 * Converts a ModelRig to and from the JSON object kept as rig.json. ToSpec names every joint
 * through JointNames, then writes bodies, parts, joints, drives, models, cables and mate drives.
 * Apply reads the other way into a new rig, and returns that rig with every problem as text and
 * any axes it had to create. Apply works in a fixed order: models first, so copied models add
 * their part keys before bodies claim parts; then bodies; then joints in two passes; then drives,
 * once every joint name is known; then cables and mate drives. A rig passed as before supplies
 * models, cables, mate drives and, when the file has no bodies, its bodies and joints, all read
 * through copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media.Media3D;
using CyreNia.Model;

namespace CyreNia.Generate.ModelBuilder
{
    /// <summary>Reads and writes a rig's rig.json: its bodies and their parts, their joints and drives,
    /// its models, cables and mate drives.</summary>
    public static class RigSpec
    {
        /// <summary>Clears a joint's drive and limits, as a fixed joint has none. Its placement
        /// (origin, direction, second point, centre, lead) stays what it was.</summary>
        public static void MakeFixed(RigJoint j)
        {
            // Apply calls this for each fixed joint after checking its drive, so any drive or
            // limits the file gave end up cleared, and the joint is left neither passive nor
            // following.
            j.Passive = false;
            j.FollowsJoint = Guid.Empty;
            j.AxisId = Guid.Empty;
            j.Drives.Clear();
            j.Offset = 0;
            j.Invert = false;
            j.Minimum = j.Maximum = null;
        }

        /// <summary>`node.ToJsonString()` writes the document on one line; this writes it the way a
        /// person writes their rig.json, a joint to a line.</summary>
        public static string Pretty(JsonNode node) =>
            node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

        /// <summary>A deep copy of a rig, made by writing its data contract as XML and reading it back.</summary>
        public static ModelRig Copy(ModelRig rig)
        {
            // The serializer carries only ModelRig's data-contract members, so anything outside
            // the contract isn't in the copy. Apply uses it so carried bodies and joints can go
            // into a new rig without being shared with the rig passed in.
            var xml = new DataContractSerializer(typeof(ModelRig));
            using var s = new MemoryStream();
            xml.WriteObject(s, rig);
            // Rewinds the stream so ReadObject reads the XML just written instead of starting at
            // its end.
            s.Position = 0;
            return (ModelRig)xml.ReadObject(s);
        }

        /// <summary>Every joint of a rig, under the name rig.json gives it (a body's moving joint is the
        /// body's name; its other joints keep their own names, or are numbered after the body).</summary>
        public static Dictionary<Guid, string> JointNames(ModelRig rig)
        {
            // Keyed by joint id; ToSpec uses these names for follows links, and Apply's drive pass
            // finds joints by the same kind of name.
            var names = new Dictionary<Guid, string>();
            foreach (var body in rig.Bodies)
            {
                var moving = rig.JointMoving(body.Id);
                if (moving != null) names[moving.Id] = body.Name;
                // The counter starts at 1, is pre-incremented, and advances only for extra joints
                // whose name is blank after trimming. For body Arm, unnamed extras become "Arm
                // joint 2", "Arm joint 3", while named ones keep their name as stored.
                int extra = 1;
                foreach (var j in rig.ExtraJoints(body.Id))
                    names[j.Id] = (j.Name ?? "").Trim().Length > 0 ? j.Name : body.Name + " joint " + ++extra;
            }
            return names;
        }

        /// <summary>
        /// Writes one joint. With extra set, it is an entry of a body's extraJoints, carrying its
        /// own name and its other body under "to"; otherwise it is the body's moving joint, under
        /// "parent". Placement is always written, other geometry only for types that use it, and
        /// the drive last, except for fixed joints.
        /// </summary>
        static JsonObject JointSpec(RigJoint j, Dictionary<Guid, string> body,
                                    Dictionary<Guid, string> jointName, Func<Guid, string> axisName,
                                    bool extra)
        {
            var type = j.Type;
            var o = new JsonObject();
            if (extra) o["name"] = jointName[j.Id];
            // TypeNames is indexed by the enum's integer value, so the array's order has to follow
            // RigJointType.
            o["type"] = TypeNames[(int)type];
            // A parent of Guid.Empty, or one not among the rig's bodies, is written as "ground",
            // the word Apply reads as no parent.
            o[extra ? "to" : "parent"] = j.ParentBody != Guid.Empty && body.TryGetValue(j.ParentBody, out var p) ? p : "ground";
            // Vec rounds to four decimals, so 12.345678 is written as 12.3457, and a write
            // followed by a read keeps only that much.
            o["origin"] = Vec(j.OriginX, j.OriginY, j.OriginZ);
            o["direction"] = Vec(j.DirectionX, j.DirectionY, j.DirectionZ);
            // The second point is written only for universals, slots and balls on a plane, while
            // Apply reads it for any type that has it.
            if (type == RigJointType.Universal || j.HasSlot || j.IsBallOnPlane)
                o["second"] = Vec(j.SecondX, j.SecondY, j.SecondZ);
            if (j.HasSide) o["secondOnParent"] = j.SecondOnParent;
            if (j.IsArcSlot) o["centre"] = Vec(j.CentreX, j.CentreY, j.CentreZ);
            if (j.IsScrew) o["lead"] = j.Lead;
            // Limits are written only as a pair; a joint with only one bound set writes neither.
            if (j.HasValue && j.Minimum is double mn && j.Maximum is double mx)
                o["limits"] = new JsonArray(mn, mx);
            // A fixed joint stops here with no "drive" key, which is what Apply expects of a fixed
            // joint.
            if (j.IsFixed) return o;

            // A follow link is written only when the followed joint has a name in this rig;
            // otherwise the joint falls through to the passive and axis cases below.
            if (j.IsFollowing && jointName.ContainsKey(j.FollowsJoint))
                o["drive"] = new JsonObject { ["follows"] = jointName[j.FollowsJoint], ["ratio"] = j.FollowRatio, ["offset"] = j.Offset };
            else if (j.IsPassive || !j.HasValue) o["drive"] = "passive";
            else
            {
                // Only the count of DriveAxes matters here. With none, the joint is written as a
                // hold of its offset.
                var axes = j.DriveAxes().ToList();
                int sign = j.Invert ? -1 : 1;        // rig.json writes the direction; the value shows it
                // On the axis paths below, the sign multiplies every scale. A scale of 2 on an
                // inverted joint goes out as -2, and Apply reads that signed scale back and never
                // sets Invert.
                if (axes.Count == 0) o["drive"] = new JsonObject { ["hold"] = j.Offset };
                else if (j.Drives.Count == 0)
                    o["drive"] = new JsonObject { ["axis"] = axisName(j.AxisId), ["scale"] = j.Scale * sign, ["offset"] = j.Offset };
                else
                {
                    // The joint's own axis goes first in "axes", then each of Drives in order;
                    // Apply takes the first entry back as AxisId and the rest as Drives.
                    var driven = new JsonArray(new JsonObject { ["axis"] = axisName(j.AxisId), ["scale"] = j.Scale * sign });
                    foreach (var d in j.Drives)
                        driven.Add(new JsonObject { ["axis"] = axisName(d.AxisId), ["scale"] = d.Scale * sign });
                    o["drive"] = new JsonObject { ["axes"] = driven, ["offset"] = j.Offset };
                }
                // A meaning is attached only to an axis drive or a composed drive, never to a
                // hold. On those paths o["drive"] is always an object, and the pattern gives
                // access to it.
                if (axes.Count > 0 && j.Meaning.Length > 0 && o["drive"] is JsonObject drv)
                    drv["meaning"] = j.Meaning;
            }
            return o;
        }

        /// <summary>
        /// Each component is rounded to four places, the precision rig.json keeps for points,
        /// directions, places and turns.
        /// </summary>
        static JsonArray Vec(double x, double y, double z) =>
            new JsonArray(Math.Round(x, 4), Math.Round(y, 4), Math.Round(z, 4));

        /// <summary>Everything rig.json says: the bodies, what each is made of, and each joint's type,
        /// origin, direction, slot, side and drive; the models, the cables and the mate drives.</summary>
        public static JsonObject ToSpec(ModelRig rig, IDictionary<string, int> idOf, IList<AxisInfo> axes)
        {
            // Maps body ids to names, so that every parent, "to" body and cable anchor is written
            // by name rather than by Guid.
            var body = rig.Bodies.ToDictionary(b => b.Id, b => b.Name);
            var jointName = JointNames(rig);
            // Searches the axes list by id on every call. An id not in the list, including
            // Guid.Empty unless an axis has it, becomes a null name in the JSON.
            Func<Guid, string> axisName = id => axes.Where(a => a.Id == id).Select(a => a.Name).FirstOrDefault();

            var bodies = new JsonArray();
            foreach (var b in rig.Bodies)
            {
                // A part key that has an integer id in idOf is written as that number, and any
                // other key as its string. Apply accepts both forms and maps numbers back through
                // keyOf.
                var parts = new JsonArray();
                foreach (var k in b.Parts)
                    if (idOf.TryGetValue(k, out var id)) parts.Add(id); else parts.Add(k);

                var bodyNode = new JsonObject { ["name"] = b.Name, ["parts"] = parts };
                var moving = rig.JointMoving(b.Id);
                if (moving != null) bodyNode["joint"] = JointSpec(moving, body, jointName, axisName, false);
                // The list is written only when a body has extra joints, so a body without them
                // has no extraJoints key.
                var extras = rig.ExtraJoints(b.Id).ToList();
                if (extras.Count > 0)
                    bodyNode["extraJoints"] = new JsonArray(extras.Select(j => (JsonNode)JointSpec(j, body, jointName, axisName, true)).ToArray());
                bodies.Add(bodyNode);
            }
            var spec = new JsonObject { ["bodies"] = bodies };

            // Models, other than the first, which is the rig's frame and doesn't move.
            if (rig.Models.Count > 0)
                spec["models"] = new JsonArray(rig.Models.Select(m => (JsonNode)new JsonObject
                {
                    // Only the model file's name is written, not its folder.
                    ["number"] = m.Number,
                    ["name"] = m.Name,
                    ["file"] = Path.GetFileName(m.File),
                    ["place"] = Vec(m.X, m.Y, m.Z),
                    ["turn"] = Vec(m.TurnX, m.TurnY, m.TurnZ),
                }).ToArray());

            // Cables: runs of line through the rig, each point on a body or on the ground.
            if (rig.Cables.Count > 0)
                spec["cables"] = new JsonArray(rig.Cables.Select(c =>
                {
                    // Colour is packed with red in bits 16 to 23, green in 8 to 15 and blue in 0
                    // to 7. Each byte becomes a fraction rounded to three places, so 0x33 becomes
                    // 0.2, and ApplyCable's Channel turns such fractions back into bytes.
                    var node = new JsonObject
                    {
                        ["name"] = c.Name,
                        ["radius"] = Math.Round(c.Radius, 4),
                        ["colour"] = new JsonArray(Math.Round((((c.Colour >> 16) & 0xFF) / 255.0), 3),
                                                   Math.Round((((c.Colour >> 8) & 0xFF) / 255.0), 3),
                                                   Math.Round(((c.Colour & 0xFF) / 255.0), 3)),
                    };
                    // An anchor on Guid.Empty, or on a body missing from the rig, is written as on
                    // "ground".
                    node["points"] = new JsonArray(c.Anchors.Select(a => (JsonNode)new JsonObject
                    {
                        ["body"] = a.Body != Guid.Empty && body.TryGetValue(a.Body, out var n) ? n : "ground",
                        ["at"] = Vec(a.X, a.Y, a.Z),
                    }).ToArray());
                    return (JsonNode)node;
                }).ToArray());

            // The assembly's mates, each with its drive, when the rig uses the assembly's mates.
            if (rig.UseMates)
            {
                var drivesNode = new JsonArray();
                // Drives with no axis, a blank name and an empty meaning are skipped. When Apply
                // reads the file, a mate it doesn't mention keeps whatever drive the carried rig
                // had.
                foreach (var d in rig.MateDrives.Where(x => x.DriveAxes().Any() || x.Name.Trim().Length > 0 || x.Meaning.Length > 0)) // a recorded drive round-trips
                    drivesNode.Add(MateDriveSpec(d, axisName));
                // The key is left out when no drive is kept, so a rig using mates with no recorded
                // drives writes no mateDrives.
                if (drivesNode.Count > 0) spec["mateDrives"] = drivesNode;
            }
            return spec;
        }

        /// <summary>
        /// Writes a mate drive in one of the shapes ApplyMateDrive reads: "free" for no axis at
        /// all, a single axis and scale, or a composed "axes" list whose first entry is the main
        /// axis. Offset is written in every case, and the name only when it isn't blank.
        /// </summary>
        static JsonObject MateDriveSpec(MateDrive d, Func<Guid, string> axisName)
        {
            var o = new JsonObject { ["mate"] = d.MateKey };
            if (d.Name.Trim().Length > 0) o["name"] = d.Name.Trim();
            if (d.AxisId == Guid.Empty && d.Drives.Count == 0) o["drive"] = "free";
            else if (d.Drives.Count == 0)
            {
                o["axis"] = axisName(d.AxisId); o["scale"] = d.Scale;
            }
            else
            {
                var driven = new JsonArray(new JsonObject { ["axis"] = axisName(d.AxisId), ["scale"] = d.Scale });
                foreach (var extra in d.Drives) driven.Add(new JsonObject { ["axis"] = axisName(extra.AxisId), ["scale"] = extra.Scale });
                o["axes"] = driven;
            }
            o["offset"] = d.Offset;
            if (d.Meaning.Length > 0) o["meaning"] = d.Meaning;
            return o;
        }

        /// <summary>Applies a rig.json to the rig. A joint with no drive in the file, or a drive of
        /// "passive", carries none. Every rule about a joint's shape is checked, and the parts too.</summary>
        public static RigSpecResult Apply(JsonNode spec, IDictionary<int, string> keyOf,
                                          ICollection<string> keys, IList<AxisInfo> axes,
                                          ModelRig before = null,
                                          IDictionary<string, string> mateKeyOf = null)
        {
            // Problems are collected rather than thrown. Each check adds a message and Apply
            // carries on, so the caller gets a rig built from whatever was usable together with
            // the full list.
            var problems = new List<string>();
            // Holds axes the file names that aren't in axes; the axis lookup below adds to it, and
            // it is returned with the result.
            var newAxes = new List<AxisInfo>();
            // A new rig is built on every call; before is only read and copied from.
            var rig = new ModelRig();
            if (spec != null)
                spec = JsonNode.Parse(spec.ToJsonString())!;   // own a copy of the document
            // A null spec, or any JSON that isn't an object, stops here with an empty rig and one
            // problem.
            if (!(spec is JsonObject root))
            {
                problems.Add("rig.json must be a JSON object");
                return new RigSpecResult(rig, problems, newAxes);
            }
            // "bodies" decides the rig's bodies; without it, a carried rig keeps its own.
            bool allBodies = root["bodies"] == null;
            // With "bodies" absent, the loops below get an empty list to walk, so no bodies or
            // joints come from the file. A "bodies" that is present but not an array gives null
            // and stops.
            JsonArray bodiesNode = allBodies ? new JsonArray() : root["bodies"] as JsonArray;
            if (bodiesNode == null)
            {
                problems.Add("rig.json's \"bodies\" must be a list");
                return new RigSpecResult(rig, problems, newAxes);
            }

            // An axis's unit, per its name, for axes the rig.json gives a unit (others read "deg").
            var unitOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Units come only from objects in "axes" that have a non-blank name. A name given
            // twice takes its last unit, a missing unit reads "deg", and names compare without
            // case.
            if (root["axes"] is JsonArray namedAxes)
                foreach (var a in namedAxes.OfType<JsonObject>())
                    if (Text(a["name"]) is string nm) unitOf[nm] = Text(a["unit"]) ?? "deg";

            // Turns an axis name into an id, making the axis on first use. A blank or missing name
            // gives Guid.Empty, which the drive checks report as naming no axis. Matching is
            // trimmed and case-insensitive over both the given axes and those made so far, so
            // "Lift" and " lift " in two drives share one new axis.
            Func<string, Guid> axis = name =>
            {
                if (string.IsNullOrWhiteSpace(name)) return Guid.Empty;
                var existing = axes.Concat(newAxes).FirstOrDefault(a => string.Equals(a.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (existing != null) return existing.Id;
                // The new axis's unit is looked up in the file's "axes" list under the trimmed
                // name.
                var unit = unitOf.TryGetValue(name.Trim(), out var u) ? u : "deg";
                var made = new AxisInfo(Guid.NewGuid(), name.Trim(), unit);
                newAxes.Add(made);
                return made.Id;
            };

            // The keys of the model's parts.
            var known = new HashSet<string>(keys);

            // A rig carried forward keeps its models as well as its cables.
            if (before != null)
            {
                // Carried models are re-added under their own numbers and names, with their
                // placement. LastModelNumber follows, so a copy in the file must be numbered past
                // the carried rig's last number.
                foreach (var m in before.Models) CopyModel(rig, m.Number, m.File, m.Name, m);
                rig.LastModelNumber = before.LastModelNumber;
            }
            // Models are applied before bodies because a new copy adds its part keys to known, and
            // only after that can a body list those keys as parts.
            if (root["models"] is JsonArray modelsNode)
                foreach (var o in modelsNode)
                    ApplyModel(o as JsonObject, rig, before, known, problems);

            // byName resolves parents and cable anchors by body name. owner maps each part key to
            // the body that claimed it, so a part listed in two bodies can be caught.
            var byName = new Dictionary<string, RigBody>(StringComparer.Ordinal);
            var owner = new Dictionary<string, string>();
            // Without "bodies", a carried rig keeps its bodies and joints.
            if (allBodies && before != null)
            {
                // The copy lets carried bodies and joints go into the new rig without being shared
                // with before. Their parts are checked against the model, but a missing part is
                // only reported and stays in the body.
                var carried = Copy(before);
                foreach (var b in carried.Bodies)
                {
                    foreach (var k in b.Parts)
                        if (!known.Contains(k)) problems.Add($"body '{b.Name}' (kept as the rig has it): part {k} is not in the model");
                    byName[b.Name] = b; rig.Bodies.Add(b);
                }
                // These joints go in unchanged. The joint and drive passes below walk only
                // bodiesNode, which is empty on this path.
                foreach (var j in carried.Joints) rig.Joints.Add(j);
            }
            foreach (var body in bodiesNode.OfType<JsonObject>())
            {
                // A non-string or blank name reads as empty and is refused. A second body with a
                // name already used is also refused, and its parts are not claimed.
                var name = Text(body["name"]) ?? "";
                if (name.Length == 0 || byName.ContainsKey(name)) { problems.Add($"body name '{name}' is missing or used twice"); continue; }
                var b = new RigBody(name);
                if (body["parts"] is JsonArray partsNode)
                    foreach (var p in partsNode)
                    {
                        string key = null;
                        // A number is taken as a part id and turned into a key through keyOf; a
                        // string is taken as the key itself. Anything else, or an unknown id,
                        // leaves key null and is reported with its JSON text, such as part 42 or
                        // part true.
                        if (p is JsonValue jv && jv.TryGetValue<int>(out var idv)) keyOf.TryGetValue(idv, out key);
                        else if (p is JsonValue js && js.TryGetValue<string>(out var named)) key = named;
                        var text = p?.ToJsonString() ?? "null";
                        if (key == null || !known.Contains(key)) { problems.Add($"body '{name}': part {text} is not in the model"); continue; }
                        // The first body to list a part keeps it; each later body gets a problem
                        // and skips that part.
                        if (owner.ContainsKey(key)) { problems.Add($"part {text} is in two bodies, '{owner[key]}' and '{name}'"); continue; }
                        owner[key] = name; b.Parts.Add(key);
                    }
                byName[name] = b; rig.Bodies.Add(b);
            }

            // Each built joint is kept with its JSON and its name for the drive pass. byId finds
            // joints by that name, so a follows link can point to any joint in the file.
            var built = new List<Tuple<RigJoint, JsonObject, string>>();
            var byId = new Dictionary<string, RigJoint>(StringComparer.Ordinal);
            // Runs two passes: all moving joints first, then all extra joints, so rig.Joints lists
            // every body's moving joint before any extra joint.
            foreach (bool extra in new[] { false, true })
                foreach (var entry in bodiesNode.OfType<JsonObject>())
                {
                    var bodyName = Text(entry["name"]) ?? "";
                    if (!byName.TryGetValue(bodyName, out var body)) continue;   // already reported
                    List<JsonObject> specs;
                    if (!extra) specs = entry["joint"] is JsonObject one ? new List<JsonObject> { one } : new List<JsonObject>();
                    else specs = entry["extraJoints"] is JsonArray many ? many.OfType<JsonObject>().ToList() : new List<JsonObject>();
                    int n = 0;
                    foreach (var joint in specs)
                    {
                        // An extra joint without a name is numbered after its body, counting only
                        // the unnamed ones: for body Arm, the first is "Arm joint" and the second
                        // "Arm joint 2". A moving joint's name is always its body's name.
                        string id = extra ? (Text(joint["name"]) ?? $"{bodyName} joint{(++n > 1 ? " " + n : "")}") : bodyName;
                        // Index 0 of TypeNames is the empty string, so typeId <= 0 refuses both an
                        // unknown word (-1) and a blank or missing type. Lowercasing lets
                        // "Revolute" match.
                        int typeId = Array.IndexOf(TypeNames, (Text(joint["type"]) ?? "").ToLowerInvariant());
                        if (typeId <= 0) { problems.Add($"joint '{id}': type {joint["type"]?.ToJsonString() ?? "null"} is not a joint type"); continue; }

                        // A moving joint is created with an empty name, since its body's name
                        // stands for it; an extra joint keeps its name.
                        var j = new RigJoint(extra ? id : "") { ChildBody = body.Id, Type = (RigJointType)typeId };
                        // Either key is accepted for either kind of joint, with the one matching
                        // the kind tried first. With neither, or a blank value, the joint is
                        // attached to the ground.
                        var parentName = Text(joint[extra ? "to" : "parent"] ?? joint["parent"] ?? joint["to"]) ?? "ground";
                        if (parentName != "ground")
                        {
                            if (byName.TryGetValue(parentName, out var parent)) j.ParentBody = parent.Id;
                            else problems.Add($"joint '{id}': parent '{parentName}' is not a body");
                        }
                        Vector3D origin, direction;
                        // A fixed joint may leave its placement out.
                        if (j.IsFixed && (!TryVec(joint["origin"], out origin) || !TryVec(joint["direction"], out direction) || direction.Length < 1e-12))
                        {
                            origin = new Vector3D(); direction = new Vector3D(0, 0, 1);
                        }
                        // A ball has no direction; its origin is the centre.
                        else if (j.Type == RigJointType.Ball && TryVec(joint["origin"], out origin))
                        {
                            if (!TryVec(joint["direction"], out direction) || direction.Length < 1e-12) direction = new Vector3D(0, 0, 1);
                        }
                        else if (!TryVec(joint["origin"], out origin) || !TryVec(joint["direction"], out direction) || direction.Length < 1e-12)
                        {
                            problems.Add($"joint '{id}': origin and direction must be [x, y, z], the direction not zero");
                            continue;
                        }
                        // The direction is normalized before placing, so [0, 0, 5] is stored as
                        // (0, 0, 1). The arc-slot step below relies on this unit length.
                        direction.Normalize();
                        j.Place(origin.X, origin.Y, origin.Z, direction.X, direction.Y, direction.Z);
                        // A universal's, a slot's and a ball-on-plane's second point.
                        if (TryVec(joint["second"], out var second) && second.Length > 1e-12)
                        {
                            second.Normalize();
                            j.PlaceSecond(second.X, second.Y, second.Z);
                        }
                        // Which side the second point is on.
                        if (joint["secondOnParent"] is JsonValue side && side.TryGetValue<bool>(out var onParent))
                            j.SecondOnParent = onParent;
                        if (TryVec(joint["centre"], out var centre))
                        {
                            // Moves the centre along the axis onto the plane through the origin.
                            // With origin (0,0,5), direction (0,0,1) and centre (10,0,0), the dot
                            // product is 5, so the centre becomes (10,0,5).
                            if (j.Type == RigJointType.ArcSlot)    // its centre is its axis's
                                centre += direction * Vector3D.DotProduct(origin - centre, direction);
                            j.PlaceCentre(centre.X, centre.Y, centre.Z);
                        }
                        if (joint["lead"] is JsonValue lead && lead.TryGetValue<double>(out var pitch)) j.Lead = pitch;
                        // Each bound is set only if it is a number; an array of any other length
                        // is ignored.
                        if (joint["limits"] is JsonArray limits && limits.Count == 2)
                        {
                            if (limits[0] is JsonValue lo && lo.TryGetValue<double>(out var l1)) j.Minimum = l1;
                            if (limits[1] is JsonValue hi && hi.TryGetValue<double>(out var h1)) j.Maximum = h1;
                        }
                        // A repeated name is reported, but both joints are still added to the rig.
                        // The later one takes the name in byId, so follows links reach that one.
                        if (byId.ContainsKey(id)) problems.Add($"joint name '{id}' is used twice");
                        byId[id] = j;
                        built.Add(Tuple.Create(j, joint, id));
                        rig.Joints.Add(j);
                    }
                }

            // Drives are read only after every joint exists, so a follows link may name a joint
            // that appears later in the file.
            foreach (var entry in built)
            {
                var j = entry.Item1;
                var drive = entry.Item2["drive"];
                if (j.IsFixed)
                {
                    // "passive" is the only drive a fixed joint may give without a problem; either
                    // way, MakeFixed then clears the joint.
                    if (drive != null && !(drive is JsonValue jv && jv.TryGetValue<string>(out var modeName) && modeName == "passive"))
                        problems.Add($"joint '{entry.Item3}': a fixed joint has no drive: leave \"drive\" out");
                    MakeFixed(j);
                    continue;
                }
                // No drive key, or the word "passive", makes the joint passive. Any other value
                // that isn't an object is reported and made passive too.
                if (drive == null || (drive is JsonValue dv && dv.TryGetValue<string>(out var name) && name == "passive")) j.Passive = true;
                else if (!(drive is JsonObject dj)) { problems.Add($"joint '{entry.Item3}': drive {drive.ToJsonString()} isn't understood"); j.Passive = true; }
                else
                {
                    // A missing or non-number offset reads as 0. Follows and axis drives use it,
                    // while a hold takes its own number instead.
                    var offset = Num(dj["offset"], 0);
                    if (dj["follows"] is JsonNode link)
                    {
                        var other = Text(link) ?? "";
                        // The followed joint must exist, have a value and not be this joint;
                        // otherwise the joint is reported and made passive. The ratio defaults to
                        // 1.
                        if (byId.TryGetValue(other, out var to) && to.HasValue && to != j)
                        {
                            j.FollowsJoint = to.Id; j.FollowRatio = Num(dj["ratio"], 1); j.Offset = offset;
                        }
                        else { problems.Add($"joint '{entry.Item3}' follows '{other}', which is not a joint with a value"); j.Passive = true; }
                    }
                    else if (!j.HasValue) problems.Add($"joint '{entry.Item3}': a {TypeNames[(int)j.Type]} joint has no value, so it can only be passive");
                    else if (dj["hold"] != null) j.Offset = Num(dj["hold"], 0);
                    else
                    {
                        // A non-empty "axes" list is a composed drive: its first entry gives the
                        // main axis and scale, and the rest become extra drives. Otherwise the
                        // single "axis" and "scale" are read. Missing scales default to 1.
                        j.Offset = offset;
                        if (dj["axes"] is JsonArray driven && driven.Count > 0)
                        {
                            // A first entry that isn't an object gives a null axis name, so AxisId
                            // stays empty and the check below reports it.
                            var first = driven[0] as JsonObject;
                            j.AxisId = axis(Text(first?["axis"])); j.Scale = Num(first?["scale"], 1);
                            foreach (var extra in driven.Skip(1).OfType<JsonObject>())
                                j.Drives.Add(new RigDrive { AxisId = axis(Text(extra["axis"])), Scale = Num(extra["scale"], 1) });
                        }
                        else
                        {
                            j.AxisId = axis(Text(dj["axis"])); j.Scale = Num(dj["scale"], 1);
                        }
                        if (j.AxisId == Guid.Empty) problems.Add($"joint '{entry.Item3}': its drive names no axis");
                        // Text trims the meaning, and a blank or non-string meaning becomes null.
                        j.Meaning = Text(dj["meaning"]);
                    }
                }
            }
            // Cables: a rig.json's own list, or else a carried rig's.
            if (root["cables"] is JsonArray cables)
                foreach (var c in cables)
                    ApplyCable(c as JsonObject, rig, byName, problems);
            else if (before != null)
                foreach (var c in before.Cables) CarryCable(c, before, rig, byName, problems);

            // Mates: carried as they are, then changed by the drives the rig.json's `mateDrives`
            // lists; a mate it doesn't mention stays as it is. The names are the assembly's mate names.
            if (before != null)
            {
                // Mate drives are copied one by one, so ApplyMateDrive changes the new rig's
                // drives and not before's.
                rig.UseMates = before.UseMates;
                foreach (var d in before.MateDrives) rig.MateDrives.Add(CopyOf(d));
            }
            if (root["mateDrives"] is JsonArray drives && drives.Count > 0)
            {
                // An empty mateDrives list counts as absent. A non-empty one needs mateKeyOf, the
                // map from mate names to keys, to have entries.
                if (mateKeyOf == null || mateKeyOf.Count == 0)
                    problems.Add("rig.json has mateDrives, but the assembly's mates aren't in use: there are no mate drives to set");
                else
                    foreach (var d in drives)
                        ApplyMateDrive(d as JsonObject, rig, mateKeyOf, axis, problems);
            }
            return new RigSpecResult(rig, problems, newAxes);
        }

        // --- Models ---------------------------------------------------------------------------

        /// <summary>A model added to the rig under a number and a name, with the unit, up direction,
        /// place and turn of another.</summary>
        static RigModel CopyModel(ModelRig rig, int number, string file, string name, RigModel like)
        {
            // AddModel may return null; nothing is then copied, and null goes back to the caller.
            var m = rig.AddModel(number, file, name);
            if (m == null) return null;
            // Only unit, up direction, place and turn come from like. Number, file and name are
            // the caller's, so a copy can use the source's file under a new number.
            m.LengthUnit = like.LengthUnit; m.Up = like.Up;
            m.X = like.X; m.Y = like.Y; m.Z = like.Z;
            m.TurnX = like.TurnX; m.TurnY = like.TurnY; m.TurnZ = like.TurnZ;
            return m;
        }

        static void ApplyModel(JsonObject o, ModelRig rig, ModelRig before, HashSet<string> known,
                               List<string> problems)
        {
            // The number is read as a double, so 3.0 is accepted while 2.5, 1 or a string is
            // refused and the model is skipped.
            if (!(o is JsonObject m && m["number"] is JsonValue nv && nv.TryGetValue<double>(out var number)
                && number == Math.Floor(number) && number >= 2))
            {
                problems.Add("models: each needs a \"number\" of 2 or more (the first model is 1: it is the rig's frame and doesn't move)");
                return;
            }
            var n = (int)number;
            var model = rig.Model(n);
            // An existing model keeps its number. A copyOf on it is reported, but its name, place
            // and turn below are still applied.
            if (model != null)
            {
                // Already in the rig: a rig.json can rename, place and turn it, but not copy into it.
                if (m.ContainsKey("copyOf"))
                    problems.Add($"models: model {n} is already in the rig; a copy needs a new number, from {rig.LastModelNumber + 1}");
            }
            else
            {
                // A new model: a copy of one in the rig, under a number not given before.
                if (!(m["copyOf"] is JsonValue cv && cv.TryGetValue<double>(out var from) && from == Math.Floor(from)))
                {
                    problems.Add($"models: there is no model {n}; to add one, copy a model in the rig with \"copyOf\"");
                    return;
                }
                int source = (int)from;
                // Numbers at or below LastModelNumber are refused even when free, so a used number
                // isn't given again: with a last number of 4, a copy needs 5 or more.
                if (n <= rig.LastModelNumber)
                {
                    problems.Add($"models: number {n} has been given before; a copy is numbered from {rig.LastModelNumber + 1}");
                    return;
                }
                RigModel like;
                string file;
                // Model 1 is the carried rig's own file rather than an entry in rig.Models. For
                // copyOf 1, a RigModel is therefore built from before's file, unit and up
                // direction.
                if (source == 1 && before != null && before.ModelFile.Length > 0)
                {
                    like = new RigModel(1, before.ModelFile) { LengthUnit = before.LengthUnit, Up = before.Up };
                    file = before.ModelFile;
                }
                else
                {
                    like = rig.Model(source);
                    file = like?.File;
                }
                if (like == null) { problems.Add($"models: copyOf {source} is not a model in the rig"); return; }
                model = CopyModel(rig, n, file, null, like);
                // The copy's keys: the source's keys under the copy's prefix.
                string prefix = RigModel.PrefixOf(n);
                // The copy's part keys come from the source's keys: for source 1, every key not
                // from an added model; for any other source, the keys under its prefix with that
                // prefix removed. Each key gets the new prefix and goes into known. ToList takes
                // the keys first, because known grows inside the loop.
                foreach (var key in (source == 1 ? known.Where(k => !RigModel.IsAddedKey(k)) : known.Where(k => k.StartsWith(RigModel.PrefixOf(source), StringComparison.Ordinal)).Select(k => k.Substring(RigModel.PrefixOf(source).Length))).ToList())
                    known.Add(prefix + key);
            }
            // Name, place and turn each change the model only when their key is present. A place
            // or turn that is present but malformed is reported, and the model keeps its value.
            if (m.ContainsKey("name")) model.Name = Text(m["name"]) ?? "";
            if (m.ContainsKey("place"))
            {
                if (TryVec(m["place"], out var place)) { model.X = place.X; model.Y = place.Y; model.Z = place.Z; }
                else problems.Add($"models: model {n}'s place must be [x, y, z] in mm");
            }
            if (m.ContainsKey("turn"))
            {
                if (TryVec(m["turn"], out var turn)) { model.TurnX = turn.X; model.TurnY = turn.Y; model.TurnZ = turn.Z; }
                else problems.Add($"models: model {n}'s turn must be [x, y, z] in degrees");
            }
        }

        static void ApplyCable(JsonObject o, ModelRig rig, IDictionary<string, RigBody> byName, List<string> problems)
        {
            // The name is worked out before the shape check so the problem can name the cable. An
            // unnamed cable is named after its position, such as "Cable 3" when two are already in
            // the rig.
            var name = o is JsonObject jo ? (Text(jo["name"]) ?? "Cable " + (rig.Cables.Count + 1)) : null;
            // The count is of the array's entries; entries that aren't objects, or have no valid
            // "at", are skipped below.
            if (!(o is JsonObject c && c["points"] is JsonArray points && points.Count >= 2))
            {
                problems.Add($"cable '{name}' needs \"points\": two or more, each {{\"body\": a body's name or \"ground\", \"at\": [x, y, z]}}");
                return;
            }
            var anchors = new List<RigCableAnchor>();
            foreach (var p in points.OfType<JsonObject>())
            {
                var body = Text(p["body"]) ?? "ground";
                if (!TryVec(p["at"], out var at)) { problems.Add($"cable '{name}': a point's \"at\" must be [x, y, z] in mm"); continue; }
                var id = Guid.Empty;
                if (body != "ground")
                {
                    // An unknown body is reported, but its point is still added on the ground,
                    // since id stays Guid.Empty.
                    if (byName.TryGetValue(body, out var b)) id = b.Id;
                    else problems.Add($"cable '{name}': '{body}' is not a body (or \"ground\")");
                }
                anchors.Add(new RigCableAnchor(id, at.X, at.Y, at.Z));
            }
            var cable = new RigCable(name);
            // A missing or non-positive radius leaves the cable's own default.
            if (c["radius"] is JsonValue rv && rv.TryGetValue<double>(out var radius) && radius > 0) cable.Radius = radius;
            if (TryVec(c["colour"], out var rgb))
                cable.Colour = unchecked((int)(0xFF000000 | (Channel(rgb.X) << 16) | (Channel(rgb.Y) << 8) | Channel(rgb.Z)));
            cable.SetAnchors(anchors);
            rig.Cables.Add(cable);
        }

        /// <summary>
        /// Clamps to 0..1 before scaling, so -0.2 gives 0 and 1.5 gives 255. Math.Round rounds
        /// halves to even, so 0.5 gives 127.5 and then 128.
        /// </summary>
        static int Channel(double v) => (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255);

        /// <summary>A carried rig's cable, its bodies renamed in the new model.</summary>
        static void CarryCable(RigCable c, ModelRig before, ModelRig rig, IDictionary<string, RigBody> byName, List<string> problems)
        {
            var anchors = new List<RigCableAnchor>();
            foreach (var a in c.Anchors)
            {
                var id = Guid.Empty;
                if (a.Body != Guid.Empty)
                {
                    // Anchors are re-pointed by body name: the old id finds the body's name in
                    // before, and that name finds the new body. If no new body has that name, the
                    // point goes on the ground with a problem.
                    var was = before.Body(a.Body);
                    if (was != null && byName.TryGetValue(was.Name, out var b)) id = b.Id;
                    else problems.Add($"cable '{c.Name}': the body '{was?.Name ?? "?"}' it runs on is gone; give the cable's points their bodies again");
                }
                anchors.Add(new RigCableAnchor(id, a.X, a.Y, a.Z));
            }
            // Radius and colour are copied as they were; only the anchors' bodies change.
            var copy = new RigCable(c.Name) { Radius = c.Radius, Colour = c.Colour };
            copy.SetAnchors(anchors);
            rig.Cables.Add(copy);
        }

        static MateDrive CopyOf(MateDrive d)
        {
            // Extra drives are copied into new RigDrive objects, so the copy shares no drive with
            // the original.
            var copy = new MateDrive(d.MateKey) { AxisId = d.AxisId, Scale = d.Scale, Offset = d.Offset, Name = d.Name, Meaning = d.Meaning };
            foreach (var x in d.Drives) copy.Drives.Add(new RigDrive { AxisId = x.AxisId, Scale = x.Scale });
            return copy;
        }

        /// <summary>A mate drive from rig.json: which mate moves, by which axes, and by how much.</summary>
        static void ApplyMateDrive(JsonObject o, ModelRig rig, IDictionary<string, string> mateKeyOf,
                                   Func<string, Guid> axis, List<string> problems)
        {
            // An entry that isn't an object arrives here as null through the caller's as-cast.
            if (o == null) { problems.Add("each of mateDrives must be an object with a \"mate\""); return; }
            // The mate is found by "mate", or by "name" when "mate" is missing or blank; mateKeyOf
            // turns that name into the mate's key.
            var mateName = Text(o["mate"]) ?? Text(o["name"]);
            if (mateName == null || !mateKeyOf.TryGetValue(mateName, out var key))
            {
                problems.Add($"mateDrives: '{mateName}' is not a mate drive (use a mate's name from the list of mate drives)");
                return;
            }
            var drive = rig.MateDrive(key);
            // A drive already set for the mate, such as one carried from before, is changed in
            // place; otherwise a new drive is added.
            if (drive == null) { drive = new MateDrive(key); rig.MateDrives.Add(drive); }
            if (o.ContainsKey("name")) drive.Name = Text(o["name"]) ?? "";
            // "free" and "passive" clear the axes but leave scale alone. With none of "drive",
            // "axes" or "axis", the axes stay as they were, and an offset that isn't a number
            // keeps the current offset.
            if (o["drive"] is JsonValue d && d.TryGetValue<string>(out var word) && (word == "free" || word == "passive"))
            { drive.AxisId = Guid.Empty; drive.Drives.Clear(); }
            else if (o["axes"] is JsonArray composed && composed.Count > 0)
            {
                var first = composed[0] as JsonObject;
                drive.AxisId = axis(Text(first?["axis"]));
                drive.Scale = Num(first?["scale"], 1);
                drive.Drives.Clear();
                foreach (var extra in composed.Skip(1).OfType<JsonObject>())
                    drive.Drives.Add(new RigDrive { AxisId = axis(Text(extra["axis"])), Scale = Num(extra["scale"], 1) });
                if (drive.AxisId == Guid.Empty) problems.Add($"mate drive '{mateName}': its drive names no axis");
            }
            else if (o.ContainsKey("axis"))
            {
                drive.AxisId = axis(Text(o["axis"]));
                drive.Scale = Num(o["scale"], 1);
                drive.Drives.Clear();
                if (drive.AxisId == Guid.Empty) problems.Add($"mate drive '{mateName}': its drive names no axis");
            }
            // `free` or `passive` leaves it free: what the file doesn't name keeps being what the rig was
            if (o.ContainsKey("offset")) drive.Offset = Num(o["offset"], drive.Offset);
            // A meaning that is blank or not a string sets the meaning to null.
            if (o.ContainsKey("meaning")) drive.Meaning = Text(o["meaning"]);
        }

        // --- JSON corners ----------------------------------------------------------------------

        static string Text(JsonNode node) =>
            node is JsonValue v && v.TryGetValue<string>(out var s) && (s = s.Trim()).Length > 0 ? s : null;

        /// <summary>
        /// Accepts only an array of exactly three numbers. On failure, v is still assigned (0,0,0)
        /// so the out parameter is set.
        /// </summary>
        static bool TryVec(JsonNode node, out Vector3D v)
        {
            v = new Vector3D();
            if (!(node is JsonArray a && a.Count == 3)) return false;
            var x = new double[3];
            for (int i = 0; i < 3; i++)
                if (!(a[i] is JsonValue val && val.TryGetValue<double>(out x[i]))) return false;
            v = new Vector3D(x[0], x[1], x[2]);
            return true;
        }

        /// <summary>
        /// A missing or non-number node gives the fallback, so "scale": "2" reads as 1 wherever
        /// callers pass 1.
        /// </summary>
        static double Num(JsonNode node, double fallback) =>
            node is JsonValue v && v.TryGetValue<double>(out var d) ? d : fallback;

        /// <summary>A joint type, as a rig.json file names it.</summary>
        public static readonly string[] TypeNames =
            { "", "revolute", "prismatic", "ball", "pin_slot", "ball_in_slot", "ball_on_plane", "cylindrical", "screw", "universal", "planar", "arc_slot", "fixed" };
    }
}
