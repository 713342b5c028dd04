/*
 * Watches VFR radar-controlled departures climbing out of the airport's controlled airspace and
 * picks the controller script for that moment. OnEvaluate first answers a queued pilot boundary
 * report. If comms are free, it then scans airborne player aircraft, latching
 * vfrDepartureSeenInsideZone while each is inside. UK flights get an early exit notice when the
 * track 5nm ahead leaves the zone family. The boundary script fires once an aircraft seen inside
 * is found outside. ReturnRequestActions offers the pilot's report action under the same flag
 * gates until the report is latched.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/Report Departure Zone Boundary Listener")]

    public class VFR_ReportDepartureZoneBoundaryListener : AITaskBase
    {
        // Fallback radius for zone departures, used only when neither the zone family
        // nor a Class D volume can be resolved for the airport
        private const float fallbackZoneExitMiles = 8f;
        /// <summary>
        /// Distance projected ahead along true heading for the UK exit notice; it is also the upper
        /// bound of the 0.25nm sampling loop in ProjectedExitWithinNoticeRange.
        /// </summary>
        private const float exitNoticeLookaheadNm = 5f;
        /// <summary>
        /// Passed to the zone-family test so the aircraft must be this far, and
        /// exitVerticalHysteresisFt higher or lower, beyond the edge before it counts as outside.
        /// </summary>
        private const float exitHysteresisNm = 1f;
        private const double exitVerticalHysteresisFt = 300d;
        /// <summary>
        /// Returns (fired, script, aircraft); the first match ends the call, so at most one script
        /// is produced per evaluation.
        /// </summary>
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                // Pilot reports are served before the AreCommsBusy check, so a queued report is
                // answered even while comms are busy.
                if (atcAI.PendingRequests[i] is VFR_ReportZoneBoundaryRequest request)
                {
                    Aircraft zbAircraft = request.Aircraft;
                    if (zbAircraft == null) continue;

                    // The latch is set before the script is built, so ReturnRequestActions stops
                    // offering the report and BuildBoundaryScript sees it as reported.
                    zbAircraft.AircraftStateFlags.hasReportedDepartureZoneBoundary = true;
                    atcAI.HandleRequest(request);
                    return (true, BuildBoundaryScript(zbAircraft, atcAI, isProxy, isPilotReport: true), zbAircraft);
                }
            }

            // The automatic watch below only runs when comms are free.
            if (atcAI.AreCommsBusy()) return (false, null, null);

            var controlled = atcAI.VFR_ControlledAircraft;

            for (int i = 0; i < controlled.Count; i++)
            {
                Aircraft aircraft = controlled[i];
                if (aircraft == null || !aircraft.IsPlayer) continue;

                AircraftStateFlags flags = aircraft.AircraftStateFlags;

                if (!flags.isVfr)
                    continue;
                if (flags.flightServiceType != AircraftStateFlags.FlightServiceType.RadarControl)
                    continue;
                if (!flags.vfrDepartureCheckedInWithApproach)
                    continue;
                if (aircraft.AircraftData.IsOnGround)
                    continue;

                // RadarControl was already required above, so this is true exactly when the
                // boundary has been reported; such aircraft reach the plain ack branch below
                // instead of BuildBoundaryScript.
                bool surfaceZoneUnansweredCas = flags.hasReportedDepartureZoneBoundary
                    && flags.flightServiceType == AircraftStateFlags.FlightServiceType.RadarControl;

                if (flags.hasReportedDepartureZoneBoundary && !surfaceZoneUnansweredCas)
                    continue;

                // This test uses the outward hysteresis, so an aircraft hovering near the edge
                // keeps counting as inside.
                if (IsInsideControlledAirspace3D(aircraft, atcAI))
                {
                    // Only an aircraft latched as seen inside can later trigger a departure, so
                    // one first sighted outside the zone never fires the boundary script.
                    flags.vfrDepartureSeenInsideZone = true;

                    // UK only, and gated on vfrCasExitNoticeGiven, which this method does not set
                    // itself.
                    if (atcAI.VFRAIRegion == ControllerAI.AIRegion.UK
                        && !flags.vfrCasExitNoticeGiven
                        && ProjectedExitWithinNoticeRange(aircraft, atcAI, out int exitDistanceNm))
                    {
                        return (true, new VFR_CasExitAskScript(aircraft, atcAI, isProxy,
                                                               atBoundary: false, isPilotReport: false,
                                                               noticeDistanceNm: exitDistanceNm), aircraft);
                    }
                }
                else if (flags.vfrDepartureSeenInsideZone)
                {
                    if (surfaceZoneUnansweredCas)
                        return (true, new VFR_DepartureBoundaryAckScript(aircraft, atcAI, isProxy,
                                                                         isPilotReport: false, skipOpening: false), aircraft);

                    // Latched before BuildBoundaryScript so this aircraft is skipped by
                    // ReturnRequestActions afterwards.
                    flags.hasReportedDepartureZoneBoundary = true;
                    return (true, BuildBoundaryScript(aircraft, atcAI, isProxy, isPilotReport: false), aircraft);
                }
            }

            return (false, null, null);
        }
        private static ScriptGenerator BuildBoundaryScript(Aircraft aircraft, ControllerAI atcAI, bool isProxy, bool isPilotReport)
        {
            var af = aircraft.AircraftStateFlags;

            // Non-UK regions always get the plain acknowledgement. In the UK the script depends on
            // the exit choice: a choice with no follow-on service gets a clean release, and a
            // prior choice or notice gets the plain ack. Otherwise the exit question is asked at
            // the boundary.
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK)
            {
                return new VFR_DepartureBoundaryAckScript(aircraft, atcAI, isProxy, isPilotReport);
            }

            if (af.vfrCasExitChoiceMade && af.vfrPostCasServiceChoice == AircraftStateFlags.FlightServiceType.None)
            {
                return new VFR_CasExitCleanReleaseScript(aircraft, atcAI, isProxy, isPilotReport);
            }

            if (af.vfrCasExitChoiceMade || af.vfrCasExitNoticeGiven)
                return new VFR_DepartureBoundaryAckScript(aircraft, atcAI, isProxy, isPilotReport);

            return new VFR_CasExitAskScript(aircraft, atcAI, isProxy, atBoundary: true, isPilotReport: isPilotReport);
        }
        // True while the aircraft is still inside the airport's controlled airspace -
        // its own resolved zone family (with 1nm / 300ft of outward hysteresis), else
        // the cached Class D zone, else a plain radius around the field.
        private static bool IsInsideControlledAirspace3D(Aircraft aircraft, ControllerAI atcAI)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            WorldCoordinate pos = aircraft.WorldPosition.worldCoord;

            // A false return means the zone family could not be resolved; the Class D and radius
            // fallbacks below apply only then.
            if (AirspaceProximity.TryIsInsideZoneFamily(atcAI.Airport, pos,
                                                        aircraft.AircraftData.Altitude,
                                                        exitHysteresisNm, exitVerticalHysteresisFt,
                                                        out bool insideZoneFamily))
            {
                return insideZoneFamily;
            }
            // Identity not yet resolved (Airport.Initialize never ran) - retry against
            // the D zone parent cached on the flags.
            if (flags.departureZoneVolume == null && atcAI.Airport != null)
                flags.departureZoneVolume = FindClassDZone(atcAI.Airport.WorldCoord);

            if (flags.departureZoneVolume != null)
            {
                var stack = AirspaceData.GetAirspacesAt(pos);
                // Containment here is membership of the cached volume in the stack at the
                // aircraft's position, with no hysteresis applied.
                return stack.Contains(flags.departureZoneVolume);
            }

            // No Airport.Initialize reference and no D zone found - plain radius.
            if (atcAI.Airport == null) return true;
            // Example: 8.0 miles from the field is still inside, 8.1 is outside.
            return TransformUtilities.WorldCoordDistanceMilesFloat(
                       atcAI.Airport.WorldCoord, pos) <= fallbackZoneExitMiles;
        }

        // CAS exit timing nudge: true when the straight-line path just AHEAD of the
        // aircraft (5nm) reaches outside the departed zone family.
        private static bool ProjectedExitWithinNoticeRange(Aircraft aircraft, ControllerAI atcAI, out int exitDistanceNm)
        {
            // Stays 0 on every false return.
            exitDistanceNm = 0;
            WorldCoordinate pos = aircraft.WorldPosition.worldCoord;
            float heading = aircraft.AircraftData.HeadingTrue;
            double altitude = aircraft.AircraftData.Altitude;

            WorldCoordinate ahead = AirspaceProximity.ProjectCoordinateNm(pos, heading, exitNoticeLookaheadNm);
            // A single check at the full 5nm point first; if that point is still inside, no exit
            // lies within range and sampling is skipped.
            if (!AirspaceProximity.TryIsInsideZoneFamily(atcAI.Airport, ahead, altitude,
                                                         0f, 0d, out bool aheadInside))
            {
                return false; // identity not resolved - cannot infer an exit
            }
            if (aheadInside) return false;

            // Samples every 0.25nm from 0.25 to 5.0, which is 20 points, and stops at the first
            // one outside.
            for (float rangeNm = 0.25f; rangeNm <= exitNoticeLookaheadNm; rangeNm += 0.25f)
            {
                WorldCoordinate sample = AirspaceProximity.ProjectCoordinateNm(pos, heading, rangeNm);
                if (!AirspaceProximity.TryIsInsideZoneFamily(atcAI.Airport, sample, altitude,
                                                             0f, 0d, out bool nowInside))
                {
                    return false;
                }
                if (!nowInside)
                {
                    // Example: first outside at 2.25nm gives CeilToInt 3; first outside at 0.25nm
                    // gives 1, and Max keeps the notice at 1nm or more.
                    exitDistanceNm = Mathf.Max(1, Mathf.CeilToInt(rangeNm));
                    return true;
                }
            }
            return false;
        }

        // Innermost Class D volume (smallest MinAlt) at a coordinate - the zone parent
        // volume, where Airport.WorldCoord sits inside it. Used only as a reference
        // identity by IsInsideControlledAirspace3D.
        public static AirspaceVolume FindClassDZone(WorldCoordinate coord)
        {
            // Returns null when no Class D volume covers the coordinate.
            AirspaceVolume best = null;
            var stack = AirspaceData.GetAirspacesAt(coord);
            for (int i = 0; i < stack.Count; i++)
            {
                AirspaceVolume volume = stack[i];
                if (volume == null || volume.Class != AirspaceClass.D) continue;
                // Smallest MinAlt wins; on a tie the volume met first in the stack is kept.
                if (best == null || volume.MinAlt < best.MinAlt) best = volume;
            }
            return best;
        }

        /// <summary>
        /// Applies the same gates as the automatic watch and returns null, not an empty list, when
        /// the aircraft is not eligible.
        /// </summary>
        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (flags.isVfr == false) return null;

            if (flags.flightServiceType != AircraftStateFlags.FlightServiceType.RadarControl)
                return null;
            if (!flags.vfrDepartureCheckedInWithApproach) return null;

            if (flags.hasReportedDepartureZoneBoundary) return null;

            if (aircraft.AircraftData.IsOnGround) return null;

            var actions = new List<PlayerAction>();
            actions.Add(new VFR_ReportZoneBoundaryAction(aircraft, commonData));
            return actions;
        }
    }
}
