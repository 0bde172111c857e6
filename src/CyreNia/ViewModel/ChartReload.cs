namespace CyreNia.ViewModel
{
    /// <summary>
    /// What the time chart reloads after a change: nothing, its single profile, or the whole show.
    /// </summary>
    public enum ChartReload
    {
        Nothing,
        SingleProfile,
        Show
    }
}
