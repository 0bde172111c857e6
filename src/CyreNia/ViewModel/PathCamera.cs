namespace CyreNia.ViewModel
{
    /// <summary>
    /// Which way a path or model in space is looked at. Kept as a number in the project's views; the default
    /// is the view in three dimensions.
    /// </summary>
    public enum PathCamera
    {
        ThreeD,
        Default = ThreeD,
        Top,
        Front,
        Side
    }
}
