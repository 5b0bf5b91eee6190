namespace CommonClass
{
    /// <summary>
    /// The tunnel's session mode, in the order of the native session info's bMode byte
    /// (0 P2P, 1 relay, 2 LAN).
    /// </summary>
    public enum TutkMode
    {
        TCS_TUTKMODE_P2P,
        TCS_TUTKMODE_RELAY,
        TCS_TUTKMODE_LAN
    }
}
