/*
 * Schedules weather broadcasts from UK approach, approach-departure and departure frequencies to
 * airborne player aircraft receiving a service there, except flight following. The first broadcast
 * comes initialDelaySeconds after the service starts, and later ones come minIntervalSeconds after
 * the last. The weather comes from the METAR of the aircraft's closest airport and needs a QNH or
 * a full wind. lastFlightInfoBroadcastTime is updated only when a script is returned, and at most
 * one aircraft is served per call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/VFR/Approach/Flight Info Broadcast Listener")]
    public class VFR_FlightInfoBroadcastListener : AITaskBase
    {
        /// <summary>
        /// Inspector-tuned, limited to 60 to 1800 seconds, and measured from
        /// lastFlightInfoBroadcastTime.
        /// </summary>
        [SerializeField, Range(60, 1800), Tooltip(
            "Minimum seconds between broadcasts. Real-world ATC scales with comm load; this is a safety floor.")]
        private float minIntervalSeconds = 600f;

        /// <summary>
        /// Inspector-tuned, limited to 0 to 600 seconds, and measured from flightServiceStartTime
        /// until the first broadcast.
        /// </summary>
        [SerializeField, Range(0, 600), Tooltip(
            "Initial delay after service starts before the first weather broadcast. Avoids piling onto the squawk readback.")]
        private float initialDelaySeconds = 60f;

        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            if (!IsApproachFrequency(atcAI)) return (false, null, null);
            if (atcAI.AreCommsBusy()) return (false, null, null);
            // Only the UK uses the scheduled broadcast.
            if (atcAI.VFRAIRegion != ControllerAI.AIRegion.UK) return (false, null, null);

            for (int i = 0; i < atcAI.VFR_ControlledAircraft.Count; i++)
            {
                var ai = atcAI.VFR_ControlledAircraft[i];
                if (ai == null || !ai.IsPlayer) continue;
                // Aircraft on the ground get no broadcast.
                if (ai.AircraftData.IsOnGround) continue;

                var flags = ai.AircraftStateFlags;
                if (flags.flightServiceType == AircraftStateFlags.FlightServiceType.None) continue;
                if (flags.flightServiceType == AircraftStateFlags.FlightServiceType.FlightFollowing) continue;
                if (flags.flightServiceCommValue != atcAI.CommDetails.commValue) continue;
                if (!IsBroadcastDue(flags)) continue;

                var source = ai.ReturnClosestAirport();
                // An aircraft whose closest airport has no usable weather is passed over this call
                // and checked again on later calls.
                if (!HasUsableMetar(source)) continue;

                var script = BuildRegionalScript(ai, atcAI, isProxy, source);
                // BuildRegionalScript returns null for regions that have no broadcast script.
                if (script == null) continue;

                flags.lastFlightInfoBroadcastTime = Time.time;
                return (true, script, ai);
            }

            return (false, null, null);
        }

        public override List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI, CommonData commonData)
        {
            return null;
        }

        /// <summary>
        /// A negative start time means no service has started. A negative last-broadcast time means
        /// none has been sent yet, so the initial delay applies. Example: service starts at 100
        /// with a 60 delay, so the first broadcast is due at 160; with a 600 interval the next is
        /// due at 760.
        /// </summary>
        bool IsBroadcastDue(AircraftStateFlags flags)
        {
            if (flags.flightServiceStartTime < 0f) return false;
            var now = Time.time;
            if (flags.lastFlightInfoBroadcastTime < 0f)
            {
                return (now - flags.flightServiceStartTime) >= initialDelaySeconds;
            }
            return (now - flags.lastFlightInfoBroadcastTime) >= minIntervalSeconds;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the METAR is usable with a QNH, or with both
        /// wind direction and speed. Example: no QNH, direction 270 and an empty speed gives false.
        /// </summary>
        static bool HasUsableMetar(Airport airport)
        {
            if (airport == null) return false;
            var metar = airport.llmMetarData;
            return !string.IsNullOrEmpty(metar.QNH)
                || !string.IsNullOrEmpty(metar.windDirectionDegrees) && !string.IsNullOrEmpty(metar.windSpeed);
        }

        static ScriptGenerator BuildRegionalScript(Aircraft observer, ControllerAI atcAI, bool isProxy, Airport source)
        {
            return atcAI.VFRAIRegion switch
            {
                ControllerAI.AIRegion.UK => new UK_VFR_FlightInfoBroadcastScript(observer, atcAI, isProxy, source),
                _ => null,
            };
        }

        /// <summary>
        /// Only these three approach-type frequencies carry broadcasts.
        /// </summary>
        static bool IsApproachFrequency(ControllerAI atcAI)
        {
            var freq = atcAI.CommDetails.frequency;
            return freq == Frequency.Approach || freq == Frequency.ApproachDeparture || freq == Frequency.Departure;
        }
    }
}
