namespace CyreNia.ViewModel
{
    /// <summary>
    /// How the time axis follows a recording: the whole take, the newest samples, or the saved length from zero.
    /// </summary>
    public enum FitTypes
    {
        Fit,
        Scroll,
        Fixed
    }
}
