namespace CyreNia
{
    /// <summary>Sent when a point's value starts or stops being typed.</summary>
    public class PointTypingMessage
    {
        public PointTypingMessage(bool typing)
        {
            Typing = typing;
        }

        public bool Typing { get; private set; }
    }
}
