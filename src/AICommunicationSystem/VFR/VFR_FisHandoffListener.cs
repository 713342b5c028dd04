/*
 * Hands player aircraft off from an FIS frequency that is no longer among the in-range FIS units.
 * An aircraft qualifies when it has a non-radar flight service recorded on this frequency that
 * began at least 20 seconds ago. The nearest in-range unit that has a frequency is chosen as the
 * destination, and a free-call script names it. Only the first qualifying aircraft is handled per
 * call, and no player actions are added.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/LARS Handoff Listener")]
    public class VFR_FisHandoffListener : AITaskBase
    {
        /// <summary>
        /// Measured against Time.time minus the flightServiceStartTime recorded when the service
        /// began.
        /// </summary>
        const float minServiceSecondsBeforeHandoff = 20f;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            if (atcAI.CommDetails.frequency != Frequency.FIS) return (false, null, null);
            if (atcAI.AreCommsBusy()) return (false, null, null);

            var larsData = atcAI.CommonData.FisUnitData;
            if (larsData == null) return (false, null, null);

            // A unit still in range on this frequency means there is nowhere to hand off from.
            if (larsData.TryGetInRangeUnitByFrequency(atcAI.CommDetails.commValue, out _)) return (false, null, null);

            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                var ai = atcAI.VFR_ControlledAircraft[i];
                if (ai == null || !ai.IsPlayer) continue;

                var flags = ai.AircraftStateFlags;
                if (flags.flightServiceType == AircraftStateFlags.FlightServiceType.None) continue;
                if (flags.flightServiceCommValue != atcAI.CommDetails.commValue) continue;
                // Radar-control services, such as an approach check-in, are never handed off here.
                if (flags.flightServiceType == AircraftStateFlags.FlightServiceType.RadarControl) continue;
                if (Time.time - flags.flightServiceStartTime < minServiceSecondsBeforeHandoff) continue;

                // Returns null when no in-range unit has a frequency; the script is still built
                // with that null destination.
                var destination = SelectNearestInRangeUnit(larsData, ai);
                ScriptGenerator script = new UK_VFR_FisFreeCallScript(ai, atcAI, isProxy, destination);

                return (true, script, ai);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }

        /// <summary>
        /// Picks the in-range unit closest to the aircraft, skipping null units and those without a
        /// frequency. The strict comparison keeps the first unit found when distances tie.
        /// </summary>
        static FisUnit SelectNearestInRangeUnit(FisUnitData larsData, Aircraft aircraft)
        {
            FisUnit best = null;
            var bestDist = float.MaxValue;
            var aircraftCoord = aircraft.WorldPosition.worldCoord;
            foreach (var unit in larsData.InRangeUnits)
            {
                if (unit == null || string.IsNullOrEmpty(unit.frequency)) continue;
                var dist = TransformUtilities.WorldCoordDistanceMilesFloat(aircraftCoord, unit.Position);
                if (dist >= bestDist) continue;
                bestDist = dist;
                best = unit;
            }
            return best;
        }
    }
}
