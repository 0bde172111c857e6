namespace CyreNia.ViewModel
{
    /// <summary>Where the Load motors window is: choosing what to load, loading, or done.</summary>
    public enum MotorLoadStage
    {
        Choosing,
        Loading,
        Done
    }
}
