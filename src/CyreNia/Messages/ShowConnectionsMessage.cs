namespace CyreNia
{
    /// <summary>Sent to open or close the connections panel.</summary>
    public class ShowConnectionsMessage
    {
    }
}
