namespace CyreNia.ViewModel
{
    /// <summary>
    /// Where a motor's firmware stands against the one Contours carries, as the motor tab tells it.
    /// </summary>
    public enum FirmwareStatus
    {
        /// <summary>Contours carries no firmware to load.</summary>
        NoFile,
        NotConnected,
        /// <summary>The link cannot take a firmware file (a network link).</summary>
        Udp,
        /// <summary>The motor is in its flash module, waiting to be resumed.</summary>
        Waiting,
        /// <summary>The motor's version is not known, or cannot be compared.</summary>
        NotKnown,
        BoardNotKnown,
        /// <summary>The motor is on a board the firmware is not for.</summary>
        OtherBoard,
        Older,
        UpToDate
    }
}
