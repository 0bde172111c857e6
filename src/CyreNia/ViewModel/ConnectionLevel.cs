namespace CyreNia.ViewModel
{
    /// <summary>
    /// How many of the project's axes are connected to their motors: what the connections summary is coloured by.
    /// </summary>
    public enum ConnectionLevel
    {
        None,
        Some,
        All
    }
}
