namespace CyreNia.Services
{
    /// <summary>What a message tells: news, a warning, or an error.</summary>
    public enum MessageKind
    {
        Information,
        Warning,
        Error
    }
}
