namespace CyreNia.Services
{
    /// <summary>Where the check for updates stands; the default is "not checked yet".</summary>
    public enum UpdateState
    {
        NotChecked,
        Checking,
        UpToDate,
        Available,
        Failed
    }
}
