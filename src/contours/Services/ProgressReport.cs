namespace CyreNia.Services
{
    /// <summary>How long work is getting on: what it is doing, and whether it may be cancelled now.</summary>
    public class ProgressReport
    {
        public ProgressReport(string message, bool canCancel)
        {
            Message = message;
            CanCancel = canCancel;
        }

        public string Message { get; private set; }

        public bool CanCancel { get; private set; }
    }
}
