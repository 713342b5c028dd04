namespace ATC
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using UnityEngine;

    /// <summary>
    /// Holds per-configuration performance tables for takeoff, climb, cruise, descent, approach and
    /// landing, loaded from JSON.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/Aircraft Performance Asset")]
    public class AircraftPerformance : ScriptableObject
    {
        // most sim stuff is in FPS but we use units similar to real life
        // not sure whether to use imperial or metric, as GA may prefer imperial
        // but most of the world uses metric and the regulations are done
        // using metric units, using nautical miles for horizontal distances
        // as that is an internationally used unit for navigation

        [System.Serializable]
        public struct AircraftPerformanceApproachLegData
        {
            public float baseLegDistance;
            public float finalLegDistance;
            public int finalApproachSpeed;
            public int topOfApproachSpeed;
            public float landingClearanceDistance;
        }

        /// <summary>
        /// A band from lowerAlt to upperAlt with its speed, vertical rate and attitude limits.
        /// </summary>
        [System.Serializable]
        public struct AircraftPerformanceClimbDescentData
        {
            public float lowerAlt;
            public float upperAlt;
            public int speed;
            public float vertical;
            public float maxPitch;
            public float maxBank;
        }

        [System.Serializable]
        public struct AircraftPerformanceCruiseData
        {
            public int speed;
            public float maxAlt;
        }

        [System.Serializable]
        public struct AircraftPerformanceData
        {
            public string configId;
            public bool isGA; // theoretically unused, was originally for simBridgeLite because it wasnt able to contact the server to get the type properties
            public bool canUseGates;
            public string tug;
            public float tugExtraOffset; // extra offset the tug driver should move the aircraft by when pushing back
            public float tugParkOffset; // extra parking distance the aircraft needs when clearing the runway
            /// <summary>
            /// Filled from the JSON approachLegs object; the name differs between the two types.
            /// </summary>
            public AircraftPerformanceApproachLegData arrivalLegs;
            public AircraftPerformanceTakeoffData takeoff;
            public List<AircraftPerformanceClimbDescentData> climb;
            public AircraftPerformanceCruiseData cruise;
            public List<AircraftPerformanceClimbDescentData> descent;
            public AircraftPerformanceLandingData landing;
            // not implemented, similar to how ground ai works with dist_planned_no_simcon
            public float simRadius; // namely to take into account planned distance when it hits simcon (radar sim altitude limit)
            public float climbMach;
            public float cruiseMach;
            public float descentMach;
        }

        [System.Serializable]
        public struct AircraftPerformanceLandingData
        {
            public int speed; // approximate touchdown speed
            public float distance; // avg touchdown to dead stop
            public float flareAngleOffset;
            public float brakingForce;
        }

        [System.Serializable]
        public struct AircraftPerformanceTakeoffData
        {
            public int speed; // this is actually the autothrottle speed target
            public float distance; // avg takeoff to cruise
            public float pitchAngleOffset;
            public float pitchDistanceOffset;
            public int expectedRunwayOccupancySeconds;
        }

        [field: SerializeField]
        public List<AircraftPerformanceData> AircraftPerformanceList { get; private set; } = new List<AircraftPerformanceData>();

        /// <summary>
        /// Converts the JSON classes into serializable structs; clears the list first so a reload
        /// replaces it.
        /// </summary>
        private void LoadAircraftPerformanceDB()
        {
            AircraftPerformanceList.Clear();

            string jsonString = System.IO.File.ReadAllText(Constants.rawAircraftPerformancePath);
            List<AircraftPerformanceDataJson> aircraftPerformanceDataJson = JsonConvert.DeserializeObject<List<AircraftPerformanceDataJson>>(jsonString);

            // An empty or "null" file leaves the list empty instead of throwing.
            if (aircraftPerformanceDataJson == null)
            {
                return;
            }

            // Nested objects and arrays must be present in every record, since they are
            // dereferenced without null checks.
            foreach (var data in aircraftPerformanceDataJson)
            {
                AircraftPerformanceTakeoffData takeoffData = new AircraftPerformanceTakeoffData
                {
                    speed = data.takeoff.speed,
                    distance = data.takeoff.distance,
                    pitchAngleOffset = data.takeoff.pitchAngleOffset,
                    pitchDistanceOffset = data.takeoff.pitchDistanceOffset,
                    expectedRunwayOccupancySeconds = data.takeoff.expectedRunwayOccupancySeconds,
                };

                AircraftPerformanceLandingData landingData = new AircraftPerformanceLandingData
                {
                    speed = data.landing.speed,
                    distance = data.landing.distance,
                    flareAngleOffset = data.landing.flareAngleOffset,
                    brakingForce = data.landing.brakingForce,
                };

                AircraftPerformanceCruiseData cruiseData = new AircraftPerformanceCruiseData
                {
                    speed = data.cruise.speed,
                    maxAlt = data.cruise.maxAlt,
                };

                AircraftPerformanceApproachLegData approachLegs = new AircraftPerformanceApproachLegData
                {
                    baseLegDistance = data.approachLegs.baseLegDistance,
                    finalLegDistance = data.approachLegs.finalLegDistance,
                    finalApproachSpeed = data.approachLegs.finalApproachSpeed,
                    topOfApproachSpeed = data.approachLegs.topOfApproachSpeed,
                    landingClearanceDistance = data.approachLegs.landingClearanceDistance,
                };

                // this allow adjusting gate stuff like push back destination, tug speeds, and tug choices (when tow drivers are implemented)
                // to better match the model being displayed, rather than using one size fits all for everything
                AircraftPerformanceData aircraftPerformance = new AircraftPerformanceData
                {
                    configId = data.configId,
                    isGA = data.isGA,
                    canUseGates = data.canUseGates,
                    tug = data.tug,
                    tugExtraOffset = data.tugExtraOffset,
                    tugParkOffset = data.tugParkOffset,
                    arrivalLegs = approachLegs,
                    takeoff = takeoffData,
                    climb = new List<AircraftPerformanceClimbDescentData>(),
                    cruise = cruiseData,
                    descent = new List<AircraftPerformanceClimbDescentData>(),
                    landing = landingData,
                    climbMach = data.climbMach,
                    cruiseMach = data.cruiseMach,
                    descentMach = data.descentMach,
                };

                // Correctly mapping climb data
                foreach (var climb in data.climb)
                {
                    AircraftPerformanceClimbDescentData climbData = new AircraftPerformanceClimbDescentData
                    {
                        lowerAlt = climb.lowerAlt,
                        upperAlt = climb.upperAlt,
                        speed = climb.speed,
                        vertical = climb.vertical,
                        maxPitch = climb.maxPitch,
                        maxBank = climb.maxBank,
                    };
                    aircraftPerformance.climb.Add(climbData);
                }
                // Bands are ordered by lowerAlt ascending, whatever their order in the file.
                aircraftPerformance.climb.Sort((a, b) => a.lowerAlt.CompareTo(b.lowerAlt));

                // correctly mapping descent data
                foreach (var descent in data.descent)
                {
                    AircraftPerformanceClimbDescentData descentData = new AircraftPerformanceClimbDescentData
                    {
                        lowerAlt = descent.lowerAlt,
                        upperAlt = descent.upperAlt,
                        speed = descent.speed,
                        vertical = descent.vertical,
                        maxPitch = descent.maxPitch,
                        maxBank = descent.maxBank, // for descents, this is used to determine when pilot should resume normal flying (ET: -390)
                    };
                    aircraftPerformance.descent.Add(descentData);
                }
                // Descent bands are ordered by lowerAlt ascending too, not from top to bottom.
                aircraftPerformance.descent.Sort((a, b) => a.lowerAlt.CompareTo(b.lowerAlt));

                // Always zero, whatever the file holds.
                aircraftPerformance.simRadius = 0f;

                AircraftPerformanceList.Add(aircraftPerformance);
            }
        }

        private void ClearAircraftPerformance()
        {
            AircraftPerformanceList.Clear();
        }
    }
}
