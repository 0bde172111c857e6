using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyreNia
{
    /// <summary>
    /// One component of the exported assembly: a part, or a subassembly that holds parts. Lengths
    /// are in metres.
    /// </summary>
    [DataContract]
    public sealed class MatesComponent
    {
        /// <summary>Its name in the assembly's tree (Arm-1, Base-1/Bolt-2), which the mates name it by.</summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>The part or assembly file it is an instance of.</summary>
        [DataMember(Name = "file", IsRequired = false)]
        public string File { get; set; }

        /// <summary>The subassembly it sits in; absent at the top.</summary>
        [DataMember(Name = "parent", IsRequired = false)]
        public string Parent { get; set; }

        [DataMember(Name = "fixed", IsRequired = false)]
        public bool Fixed { get; set; }

        [DataMember(Name = "subassembly", IsRequired = false)]
        public bool Subassembly { get; set; }

        [DataMember(Name = "suppressed", IsRequired = false)]
        public bool Suppressed { get; set; }

        /// <summary>How SolidWorks solves a subassembly: 0 rigid (as one piece), 1 flexible.</summary>
        [DataMember(Name = "solving", IsRequired = false)]
        public int Solving { get; set; }

        /// <summary>Not 0 where it is shown.</summary>
        [DataMember(Name = "visible", IsRequired = false)]
        public int Visible { get; set; }

        /// <summary>Its place: nine numbers of turn, three to a column, then three of shift.</summary>
        [DataMember(Name = "transform", IsRequired = false)]
        public double[] Transform { get; set; }

        /// <summary>Its box in the assembly: two opposite corners.</summary>
        [DataMember(Name = "box", IsRequired = false)]
        public double[] Box { get; set; }
    }

    /// <summary>One mate of the exported assembly, with its two sides.</summary>
    [DataContract]
    public sealed class MatesMate
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>The subassembly the mate belongs to; absent for the top assembly's own.</summary>
        [DataMember(Name = "in", IsRequired = false)]
        public string In { get; set; }

        /// <summary>Its feature's type in SolidWorks (MateDistanceDim, MateLimitDistanceDim, ...).</summary>
        [DataMember(Name = "feature", IsRequired = false)]
        public string Feature { get; set; }

        /// <summary>SolidWorks's swMateType_e: 0 coincident, 1 concentric, 5 distance, 6 angle, 16 lock, 20 coordinate ...</summary>
        [DataMember(Name = "type")]
        public int Type { get; set; }

        /// <summary>The error SolidWorks gives the mate, 0 for none.</summary>
        [DataMember(Name = "error", IsRequired = false)]
        public int Error { get; set; }

        /// <summary>The error is only a warning: the mate is still solved.</summary>
        [DataMember(Name = "warning", IsRequired = false)]
        public bool Warning { get; set; }

        [DataMember(Name = "suppressed", IsRequired = false)]
        public bool Suppressed { get; set; }

        [DataMember(Name = "entities", IsRequired = false)]
        public List<MatesEntity> Entities { get; set; }

        /// <summary>Its dimensions: a distance in metres, an angle in radians.</summary>
        [DataMember(Name = "dimensions", IsRequired = false)]
        public List<MatesDimension> Dimensions { get; set; }

        /// <summary>A limit mate's ends, in the dimension's units; absent for any other mate.</summary>
        [DataMember(Name = "minimum", IsRequired = false)]
        public double? Minimum { get; set; }

        [DataMember(Name = "maximum", IsRequired = false)]
        public double? Maximum { get; set; }
    }

    /// <summary>One side of a mate: the geometry it takes on one component.</summary>
    [DataContract]
    public sealed class MatesEntity
    {
        /// <summary>The component the side is on; absent where it is the assembly's own.</summary>
        [DataMember(Name = "component", IsRequired = false)]
        public string Component { get; set; }

        /// <summary>"assembly" where the side was found on the assembly rather than on a component.</summary>
        [DataMember(Name = "found", IsRequired = false)]
        public string Found { get; set; }

        /// <summary>What was selected for it (swSelectType_e): 1 an edge, 2 a face, 3 a vertex, 4 a plane, 5 an axis, 6 a point.</summary>
        [DataMember(Name = "selection", IsRequired = false)]
        public int Selection { get; set; }

        /// <summary>Its shape (swMateEntity2ReferenceType_e): 0 point, 1 line, 2 circle, 3 plane, 4 cylinder, 5 sphere, 7 cone.</summary>
        [DataMember(Name = "kind")]
        public int Kind { get; set; }

        /// <summary>Its geometry in the assembly: a point (metres), a unit direction, a radius (metres), a second radius or a half angle.</summary>
        [DataMember(Name = "params", IsRequired = false)]
        public double[] Params { get; set; }

        /// <summary>The place of the component the side is on, as <see cref="MatesComponent.Transform"/>.</summary>
        [DataMember(Name = "transform", IsRequired = false)]
        public double[] ComponentTransform { get; set; }
    }

    /// <summary>One dimension of a mate.</summary>
    [DataContract]
    public sealed class MatesDimension
    {
        [DataMember(Name = "value")]
        public double Value { get; set; }
    }
}
