namespace CyreNia
{
    /// <summary>Sent when recording ends, whether the take was kept or not.</summary>
    public class RecordingCompleteMessage
    {
    }
}
