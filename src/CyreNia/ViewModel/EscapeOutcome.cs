namespace CyreNia.ViewModel
{
    /// <summary>
    /// What Escape does to a selection of points: leaves the key to others, refuses it, or clears the selection.
    /// </summary>
    public enum EscapeOutcome
    {
        LeaveIt,
        Refuse,
        Clear
    }
}
