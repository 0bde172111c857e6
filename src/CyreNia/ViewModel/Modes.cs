namespace CyreNia.ViewModel
{
    /// <summary>
    /// Which page the main window is on, in the order of its tabs: the tab's index is the mode.
    /// </summary>
    public enum Modes
    {
        Normal,
        Create,
        Test,
        Axes
    }
}
