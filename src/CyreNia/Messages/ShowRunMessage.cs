namespace CyreNia
{
    /// <summary>Sent when a show starts or stops running: replayed on the screen, or streamed to the motors.</summary>
    public class ShowRunMessage
    {
        public ShowRunMessage(bool running, bool streaming = false)
        {
            Running = running;
            Motors = streaming;
        }

        /// <summary>Whether the show is running now.</summary>
        public bool Running { get; private set; }

        /// <summary>Whether it runs on the motors rather than only on the screen.</summary>
        public bool Motors { get; private set; }
    }
}
