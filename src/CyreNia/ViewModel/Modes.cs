namespace CyreNia.ViewModel
{
    /// <summary>
    /// Which page the main window is on, in the order of its tabs: the tab's index is the mode. Normal is no page's.
    /// </summary>
    public enum Modes
    {
        Create,
        Test,
        Axes,
        Normal
    }
}
