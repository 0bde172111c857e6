namespace CyreNia.ViewModel
{
    /// <summary>
    /// How the chart area is laid out: the time chart alone, the path alone, the two beside each other, or one
    /// above the other. Kept in Settings by name.
    /// </summary>
    public enum ChartLayout
    {
        Time,
        Path,
        SideBySide,
        Stacked
    }
}
