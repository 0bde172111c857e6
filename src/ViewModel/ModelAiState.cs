namespace CyreNia.ViewModel
{
    /// <summary>Where one exchange with the AI about a model stands.</summary>
    public enum ModelAiState
    {
        Asking,
        Stopping,
        Stopped,
        Failed,
        Changed,
        Answered,
        Declined
    }
}
