using System.Windows.Media.Media3D;

namespace CyreNia;

/// <summary>
/// One model as handed to a joint: the scene it is drawn from, the mates found on it, and
/// where the rig wants the whole thing. Mm is what one unit of the scene is, so the two can be
/// compared.
/// </summary>
public sealed class ModelPiece
{
    /// <summary>The model's own number among those joined — how its parts are named.</summary>
    public int Number { get; set; }

    public string Name { get; set; }
    public ModelScene Scene { get; set; }

    /// <summary>The model's constraint system, computed on its own and never changed.</summary>
    public MateSet Mates { get; set; }

    /// <summary>
    /// A scene length times Mm is in millimetres, the unit Shift is given in.
    /// </summary>
    public double Mm { get; set; }

    /// <summary>
    /// Which way is up in the data the model came from, and so how it is carried into the
    /// frame the charts draw in.
    /// </summary>
    public ModelUp Up { get; set; }

    /// <summary>
    /// Where the rig wants this model: its shift, in millimetres, and its turns, in degrees.
    /// </summary>
    public Vector3D Shift { get; set; }
    /// <summary>
    /// Degrees, not radians.
    /// </summary>
    public Vector3D TurnDegrees { get; set; }
}
