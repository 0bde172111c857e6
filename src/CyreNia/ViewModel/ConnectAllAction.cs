namespace CyreNia.ViewModel
{
    /// <summary>What the connect-all button does when pressed.</summary>
    public enum ConnectAllAction
    {
        None,
        Connect,
        Disconnect
    }
}
