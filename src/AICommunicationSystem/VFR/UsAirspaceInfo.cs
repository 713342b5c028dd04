namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// What surrounds a US airport: its surface area, the TRSA it is primary for, and the
    /// Bravo/Charlie shelf above it.
    /// </summary>
    public struct UsAirspaceInfo
    {
        public UsSurfaceClass surfaceClass;
        public string surfaceAreaName;
        public string trsaName;
        public bool IsTrsaPrimary { get; set; }
        public string shelfName;
        public AirspaceClass shelfClass;
        public int shelfBaseFeet;
        public bool HasShelf { get; set; }
    }
}
