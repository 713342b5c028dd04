namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Airspace class of the surface area around an Australian airport.
    /// </summary>
    public enum AuSurfaceClass
    {
        None,
        Charlie,
        Delta,
    }
}
