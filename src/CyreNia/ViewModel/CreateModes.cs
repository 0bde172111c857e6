namespace CyreNia.ViewModel
{
    /// <summary>
    /// What the Create page is doing: showing the show, making it, recording a take, or editing points.
    /// </summary>
    public enum CreateModes
    {
        Normal,
        Create,
        Record,
        Edit
    }
}
