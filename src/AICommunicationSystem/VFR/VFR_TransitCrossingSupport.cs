/*
 * Answers two questions about traffic on the runway that a transiting aircraft routes past:
 * whether an arrival is close enough to force a hold, and what traffic to mention in the crossing
 * call. Both methods walk the runway controller's approaching list and its takeoff/landing list.
 * Both measure arrivals with FinalDistanceNm, which gives nautical miles from the runway's start
 * coordinate.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>Traffic queries for runway crossing and routing on a VFR zone transit.</summary>
    public static class VFR_TransitCrossingSupport
    {
        /// <summary>
        /// Airborne arrivals within this many nautical miles of the runway start count as a
        /// crossing conflict.
        /// </summary>
        public const float orbitArrivalFinalNm = 5f;
        /// <summary>
        /// A wider radius within which a landing arrival is announced as traffic.
        /// </summary>
        public const float announceArrivalFinalNm = 7f;
        /// <summary>
        /// An airborne takeoff-cleared aircraft within this many nautical miles of the airport
        /// reference point is called "just departed".
        /// </summary>
        public const float justDepartedNm = 4f;

        /// <summary>
        /// Statute-to-nautical mile factor, applied to WorldCoordDistanceMilesFloat results.
        /// </summary>
        private const float milesToNm = 0.868976f;

        public static bool HasCrossingConflict(ControllerAI atcAI, string runwayId, Aircraft exclude)
        {
            AirportRunwayController c = atcAI?.Airport?.airportInstance?.RunwayController;
            // With no runway controller or no runway id, no conflict is reported.
            if (c == null || string.IsNullOrEmpty(runwayId))
            {
                return false;
            }

            var approaching = c.ReturnAllAircraftApproaching(runwayId, exclude);
            if (approaching != null)
            {
                foreach (var a in approaching)
                {
                    // Aircraft on the ground are skipped in both lists, so only airborne traffic
                    // can conflict.
                    if (a == null || a.AircraftData.IsOnGround)
                    {
                        continue;
                    }
                    if (FinalDistanceNm(a, runwayId, atcAI) <= orbitArrivalFinalNm)
                    {
                        return true;
                    }
                }
            }

            var onRunway = c.ReturnAllAircraftInTakeoffLandingList(runwayId, exclude);
            if (onRunway != null)
            {
                foreach (var a in onRunway)
                {
                    // Aircraft holding a takeoff clearance are skipped here, so in this list only
                    // airborne arrivals within the orbit radius cause a conflict.
                    if (a == null || a.AircraftData.IsOnGround
                        || a.AircraftStateFlags.hasTakeoffClearance)
                    {
                        continue;
                    }
                    if (FinalDistanceNm(a, runwayId, atcAI) <= orbitArrivalFinalNm)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static (string text, string speak) CrossingTrafficPhrase(
            ControllerAI atcAI,
            string runwayId,
            Aircraft exclude)
        {
            AirportRunwayController c = atcAI?.Airport?.airportInstance?.RunwayController;
            if (c == null || string.IsNullOrEmpty(runwayId))
            {
                return (string.Empty, string.Empty);
            }

            Aircraft bestArrival = null;
            float bestArrivalNm = float.MaxValue;
            // Keeps the closest airborne aircraft that has a landing clearance or is in landing
            // phase and is within the announce radius; the >= test keeps the first aircraft seen
            // when distances are equal.
            void ConsiderArrival(Aircraft a)
            {
                if (a == null || a == exclude || a.AircraftData.IsOnGround)
                {
                    return;
                }
                if (!a.AircraftStateFlags.hasLandingClearance && !a.AircraftStateFlags.isLandingPhase)
                {
                    return;
                }
                float nm = FinalDistanceNm(a, runwayId, atcAI);
                if (nm > announceArrivalFinalNm || nm >= bestArrivalNm)
                {
                    return;
                }
                bestArrivalNm = nm;
                bestArrival = a;
            }

            var approaching = c.ReturnAllAircraftApproaching(runwayId, exclude);
            if (approaching != null)
            {
                foreach (var a in approaching)
                {
                    ConsiderArrival(a);
                }
            }

            var onRunway = c.ReturnAllAircraftInTakeoffLandingList(runwayId, exclude);
            if (onRunway != null)
            {
                foreach (var a in onRunway)
                {
                    ConsiderArrival(a);
                }
            }

            // Arrival traffic takes priority. For example, 2.6 nm rounds to 3, giving "traffic is
            // a" plus the airframe and ", 3 mile final"; anything under 0.5 nm is still said as 1
            // mile.
            if (bestArrival != null)
            {
                string label = bestArrival.AircraftData.AirframeName;
                int miles = Mathf.Max(1, Mathf.RoundToInt(bestArrivalNm));
                return (
                    $"traffic is a {label}, {miles} mile final",
                    "traffic is a " + label + ", " + StringUtilities.NumberToWords(miles) + " mile final");
            }

            // Departures are considered only when no arrival qualified. The first takeoff-cleared
            // aircraft in list order that is on the ground or within the just-departed radius
            // wins.
            if (onRunway != null && atcAI.Airport != null)
            {
                foreach (var a in onRunway)
                {
                    if (a == null || a == exclude || !a.AircraftStateFlags.hasTakeoffClearance)
                    {
                        continue;
                    }
                    string label = a.AircraftData.AirframeName;
                    if (a.AircraftData.IsOnGround)
                    {
                        TextSpeakPhrase rwy = ScriptCommon.ReturnTextSpeakRunway(runwayId, atcAI.Region);
                        return (
                            "traffic is a " + label + ", departing runway " + rwy.text,
                            "traffic is a " + label + ", departing runway " + rwy.speak);
                    }
                    // This distance is measured from the airport reference point, not from the
                    // runway start.
                    float dNm = TransformUtilities.WorldCoordDistanceMilesFloat(
                        atcAI.Airport.WorldCoord, a.WorldPosition.worldCoord) * milesToNm;
                    if (dNm <= justDepartedNm)
                    {
                        return (
                            "traffic is a " + label + ", just departed",
                            "traffic is a " + label + ", just departed");
                    }
                }
            }

            // Empty strings mean there is no traffic to mention; the tower crossing script tests
            // the text for emptiness.
            return (string.Empty, string.Empty);
        }

        public static float FinalDistanceNm(Aircraft aircraft, string runwayId, ControllerAI atcAI)
        {
            Airport ap = atcAI.Airport;
            if (ap == null)
            {
                // Returning float.MaxValue puts the aircraft outside every threshold.
                return float.MaxValue;
            }

            WorldCoordinate coord = ap.WorldCoord;
            if (!string.IsNullOrEmpty(runwayId)
                && ap.runwaysById != null
                && ap.runwaysById.TryGetValue(runwayId, out RunwayDetails rw))
            {
                // Otherwise the airport reference point is used. For example, 5 statute miles from
                // the runway start × 0.868976 ≈ 4.34 nm, which is inside the 5 nm conflict radius.
                coord = new WorldCoordinate(rw.latitudeStart, rw.longitudeStart);
            }

            return TransformUtilities.WorldCoordDistanceMilesFloat(
                       aircraft.WorldPosition.worldCoord, coord) * milesToNm;
        }
    }
}
