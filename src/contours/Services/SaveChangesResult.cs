namespace CyreNia.Services
{
    /// <summary>The answer to "save the changes?"; the default, a dialog closed without one, is Cancel.</summary>
    public enum SaveChangesResult
    {
        Cancel,
        Save,
        DontSave
    }
}
