namespace CyreNia.Updates
{
    /// <summary>What a check for a newer version found.</summary>
    public enum UpdateCheckKind
    {
        UpToDate,
        Available,
        Failed
    }
}
