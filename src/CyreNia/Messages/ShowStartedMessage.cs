namespace CyreNia
{
    /// <summary>Sent when the motors' first report comes in after a show starts to run.</summary>
    public class ShowStartedMessage
    {
    }
}
