using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// The player reports joining via a VRP either by command or automatically on entering the
    /// destination zone; both paths set hasReportedJoinVrpOverhead once.
    /// </summary>
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Tower/Report Join VRP Listener")]
    public class VFR_ReportJoinVrpListener : AITaskBase
    {
        // Treat the routing VRP as reached when the player is within ~2.5 NM of it.
        private const float vrpReachedNm = 2.5f;
        // Arrival entry fallback when no class D zone can be resolved for the field —
        // preserves the prior 8 NM behaviour in that case.
        private const float fallbackZoneEnterNm = 8f;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            // Command: player pressed Ready to Join VRP — speak the tower instruction
            for (int i = 0; i < atcAI.PendingRequests.Count; i++)
            {
                var req = atcAI.PendingRequests[i];
                if (req is VFR_ReportJoinVrpRequest)
                {
                    Aircraft ac = req.Aircraft;
                    AircraftStateFlags joinFlags = ac.AircraftStateFlags;
                    // Refresh loop re-adds this request with the same Aircraft; if we have already
                    // acked this acceptance, drop the duplicate rather than script it again.
                    if (joinFlags.hasReportedJoinVrpOverhead)
                    {
                        // The duplicate is removed and the loop goes on, so a later distinct
                        // request can still be answered in the same pass.
                        atcAI.HandleRequest(req);
                        continue;
                    }
                    // Set before scripting so the zone-entry auto-fire below and later refreshes
                    // skip this aircraft.
                    joinFlags.hasReportedJoinVrpOverhead = true;
                    ScriptGenerator gen = new VFR_ReportJoinVrpAckScript(ac, atcAI, isProxy, true);
                    atcAI.HandleRequest(req);        // cancels AICommunicationsService refresh
                    return (true, gen, ac);
                }
            }

            // Refresh: toggle joinVrpInRange; surface nothing yet
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft ac = atcAI.VFR_ControlledAircraft[i];
                if (ac == null) continue;
                if (!ac.IsPlayer) continue;
                AircraftStateFlags flags = ac.AircraftStateFlags;
                if (!flags.hasVrpJoinRouting) continue;
                if (flags.hasReportedJoinVrpOverhead) continue;
                // Being inside the zone also makes the action available even when the VRP has not
                // been reached.
                bool inRange = NearRoutingVrp(ac, flags) || IsInsideZone(ac, atcAI, flags);
                if (inRange != flags.joinVrpInRange)
                {
                    flags.joinVrpInRange = inRange;
                    atcAI.TryRefreshActions(ac);
                }
            }

            // While comms are busy the AICommunicationsService won't pop a new script off the queue
            // anyway — skipping the auto-fire here prevents this listener from queueing a second ack.
            // Pending requests above still run regardless so a player manual command is never blocked.
            if (atcAI.AreCommsBusy()) return (false, null, null);

            // Arrival: zone entered.
            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                Aircraft ac = atcAI.VFR_ControlledAircraft[i];
                if (ac == null) continue;
                if (!ac.IsPlayer) continue;
                AircraftStateFlags zoneFlags = ac.AircraftStateFlags;
                if (!zoneFlags.hasVrpJoinRouting) continue;
                if (zoneFlags.hasReportedJoinVrpOverhead) continue;
                if (ac.AircraftData.IsOnGround) continue;
                if (!IsInsideZone(ac, atcAI, zoneFlags)) continue;

                // Set whether or not anything is spoken, so a non-standard field silently ends the
                // join step and it never fires again.
                zoneFlags.hasReportedJoinVrpOverhead = true;
                string joinZoneField_ack;
                int joinZoneClear_ack;
                // Only Standard fields get the spoken acknowledgement; the out field name and
                // clearance values are not used here.
                if (UkTowerFieldClassification.Classify(atcAI.Airport, out joinZoneField_ack, out joinZoneClear_ack) != UkTowerFieldClass.Standard)
                    atcAI.TryRefreshActions(ac);       // drop the client action silently
                else
                    return (true, new VFR_ReportJoinVrpAckScript(ac, atcAI, isProxy, false), ac);
            }

            return (false, null, null);
        }

        private static bool NearRoutingVrp(Aircraft aircraft, AircraftStateFlags flags)
        {
            // A 0/0 position means no VRP was stored, so it is treated as not near instead of
            // measuring to that point.
            if (flags.joinRoutingVrpLat == 0d && flags.joinRoutingVrpLon == 0d) return false;
            var vrp = new WorldCoordinate(flags.joinRoutingVrpLat, flags.joinRoutingVrpLon);
            double nmFromVrp = TransformUtilities.WorldCoordDistanceMilesFloat(
                aircraft.WorldPosition.worldCoord, vrp);
            return nmFromVrp < vrpReachedNm;
        }

        // Inside the destination's class D zone. The zone is resolved once and cached on the
        // flags; sub-volumes sharing the zone's name stem count too when the altitude fits
        // their band. Without a resolvable zone, fall back to a fixed radius around the field.
        private static bool IsInsideZone(Aircraft aircraft, ControllerAI atcAI, AircraftStateFlags flags)
        {
            var pos = aircraft.WorldPosition.worldCoord;
            // The lookup runs only while nothing is cached; if no zone is found it is retried on
            // every call.
            if (flags.arrivalZoneVolume == null && atcAI.Airport != null)
                flags.arrivalZoneVolume = VFR_ReportDepartureZoneBoundaryListener.FindClassDZone(atcAI.Airport.WorldCoord);

            if (flags.arrivalZoneVolume != null)
            {
                List<AirspaceVolume> here = AirspaceData.GetAirspacesAt(pos);
                if (here.Contains(flags.arrivalZoneVolume)) return true;

                string zoneName = flags.arrivalZoneVolume.Name ?? string.Empty;
                // For example, "Foo CTR" gives the stem "Foo", which matches sub-volumes named
                // "Foo ..." with a trailing space, but not "Foobar".
                string stem = zoneName.EndsWith(" CTR") ? zoneName.Substring(0, zoneName.Length - 4) : zoneName;
                if (string.IsNullOrEmpty(stem)) return false;

                float altitude = (float)aircraft.AircraftData.Altitude;
                foreach (var zone in here)
                {
                    if (zone == null || zone.Class != AirspaceClass.D) continue;
                    // Only class D volumes whose name begins with the stem and a space count as
                    // parts of the same zone.
                    if (string.IsNullOrEmpty(zone.Name) || !zone.Name.StartsWith(stem + " ")) continue;
                    if (altitude < zone.MinAlt) continue;
                    // A band without a usable top is treated as open upwards.
                    if (zone.MaxAlt > zone.MinAlt && altitude > zone.MaxAlt) continue;
                    return true;
                }
                return false;
            }

            if (atcAI.Airport == null) return false;
            // Strictly inside 8 NM; exactly 8 NM counts as outside.
            return TransformUtilities.WorldCoordDistanceMilesFloat(atcAI.Airport.WorldCoord, pos) < fallbackZoneEnterNm;
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;
            if (!flags.hasVrpJoinRouting) return null;
            if (flags.hasReportedJoinVrpOverhead) return null;
            if (aircraft.AircraftData.IsOnGround) return null;
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK) return null;
            // joinVrpInRange is kept up to date by the refresh loop in OnEvaluate; this method
            // only reads it.
            if (!flags.joinVrpInRange) return null;

            return new List<PlayerAction>
            {
                new VFR_ReportJoinVrpAction(aircraft, commonData)
            };
        }
    }
}
