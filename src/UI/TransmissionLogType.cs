namespace UI
{
    /// <summary>
    /// Source of a line in the transmission log; the name is what the toolbar shows as the sender.
    /// </summary>
    public enum TransmissionLogType
    {
        ATC,
        Player,
        Traffic,
        CPDLC_ATC,
        CPDLC_Pilot,
    }
}
