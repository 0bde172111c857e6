namespace CyreNia.ViewModel
{
    /// <summary>
    /// What the Test page is doing: setting up a run, or running.
    /// </summary>
    public enum TestModes
    {
        Manage,
        Run
    }
}
