/*
 * Declares the shapes that the aircraft performance JSON file is deserialized into with
 * Newtonsoft.Json, one class per nested object. The top-level class holds scalar settings, nested
 * approach-leg, takeoff, cruise and landing objects, and arrays of climb and descent bands. The
 * loader copies each part into a matching struct.
 */
namespace ATC
{
    [System.Serializable]
    public class AircraftPerformanceDataJson
    {
        public string configId { get; set; }
        public bool isGA { get; set; }
        public bool canUseGates { get; set; }
        public string tug { get; set; }
        public float tugExtraOffset { get; set; }
        public float tugParkOffset { get; set; }
        /// <summary>
        /// The JSON key is approachLegs, but the loader copies it into the struct field named
        /// arrivalLegs.
        /// </summary>
        public AircraftPerformanceApproachLegDataJson approachLegs { get; set; }
        public AircraftPerformanceTakeOffDataJson takeoff { get; set; }
        /// <summary>
        /// The loader sorts its copies of these bands by lowerAlt, so the file may list them in any
        /// order.
        /// </summary>
        public AircraftPerformanceClimbDescentDataJson[] climb { get; set; }
        public AircraftPerformanceCruiseDataJson cruise { get; set; }
        public AircraftPerformanceClimbDescentDataJson[] descent { get; set; }
        public AircraftPerformanceLandingDataJson landing { get; set; }
        public float climbMach { get; set; }
        public float cruiseMach { get; set; }
        public float descentMach { get; set; }
    }

    /// <summary>
    /// Nested types use public fields rather than properties; Newtonsoft.Json fills either kind by
    /// name.
    /// </summary>
    [System.Serializable]
    public class AircraftPerformanceApproachLegDataJson
    {
        public float baseLegDistance;
        public float finalLegDistance;
        public int finalApproachSpeed;
        public int topOfApproachSpeed;
        public float landingClearanceDistance;
    }

    [System.Serializable]
    public class AircraftPerformanceTakeOffDataJson
    {
        public int speed;
        public float distance;
        public float pitchAngleOffset;
        public float pitchDistanceOffset;
        public int expectedRunwayOccupancySeconds;
    }

    [System.Serializable]
    public class AircraftPerformanceLandingDataJson
    {
        public int speed;
        public float distance;
        public float flareAngleOffset;
        public float brakingForce;
    }

    /// <summary>
    /// Shared by climb and descent bands, each covering the range from lowerAlt to upperAlt.
    /// </summary>
    [System.Serializable]
    public class AircraftPerformanceClimbDescentDataJson
    {
        public float lowerAlt;
        public float upperAlt;
        public int speed;
        public float vertical;
        public float maxPitch;
        public float maxBank;
    }

    [System.Serializable]
    public class AircraftPerformanceCruiseDataJson
    {
        public int speed;
        public float maxAlt;
    }
}
