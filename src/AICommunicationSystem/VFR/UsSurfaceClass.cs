namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Airspace class of the surface area around a US airport.
    /// </summary>
    public enum UsSurfaceClass
    {
        Uncontrolled,
        Delta,
        Charlie,
        Bravo,
    }
}
