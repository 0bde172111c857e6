namespace CyreNia
{
    /// <summary>Sent when editing points ends.</summary>
    public class RecordEditCompleteMessage
    {
    }
}
