using System.Collections.Generic;

namespace CyreNia;

/// <summary>
/// Two or more models brought together the way their mates say they fit: the parts of
/// each have been shifted and turned into place and joined under a fresh root, and the
/// user-drawn mates carried across with them.
/// </summary>
public sealed class JoinedModel
{
    /// <summary>
    /// Set only within the assembly; callers read a joined model but do not rebuild it.
    /// </summary>
    public ModelScene Scene { get; internal set; }
    public MateSet Mates { get; internal set; }

    /// <summary>The mesh each of the mates' parts came from, by the part's number.</summary>
    public Dictionary<int, string> Meshes { get; internal set; }

    /// <summary>The files that could not be brought into this model at all.</summary>
    public IList<string> Unmatched { get; internal set; }
}
