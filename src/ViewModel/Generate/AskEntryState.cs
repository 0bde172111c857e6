namespace CyreNia.ViewModel.Generate
{
    /// <summary>Where one exchange in the point editor's conversation stands.</summary>
    public enum AskEntryState
    {
        Asking,
        Stopping,
        Stopped,
        Failed,
        Changed,
        Answered,
        Declined,
        NoChange
    }
}
