namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// The surface area around an Australian airport.
    /// </summary>
    public struct AuAirspaceInfo
    {
        public AuSurfaceClass surfaceClass;
        public string surfaceAreaName;
    }
}
