namespace CyreNia
{
    /// <summary>Sent when motors were found or lost, or axes linked to or unlinked from them.</summary>
    public class ConnectionsChangedMessage
    {
    }
}
