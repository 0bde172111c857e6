namespace CyreNia.ViewModel
{
    /// <summary>
    /// What the connect-all button does next, from the axes linked to a motor and how many of those
    /// are connected: it connects while any is not, and disconnects once all are.
    /// </summary>
    public static class ConnectAllToggleRule
    {
        public static ConnectAllAction Next(int withInfo, int connected)
        {
            if (withInfo <= 0)
            {
                return ConnectAllAction.None;
            }
            return connected < withInfo ? ConnectAllAction.Connect : ConnectAllAction.Disconnect;
        }
    }
}
