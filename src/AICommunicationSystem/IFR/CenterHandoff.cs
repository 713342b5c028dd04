/*
 * Hands an IFR aircraft to the next center once a coordinate lookup places it under another
 * center, and returns a CenterHandoffScript set to try CPDLC for the first aircraft that
 * qualifies. The handoff is held while this controller has pending requests or speech input is
 * active, or when the next center shares this frequency. For the player, it is also held while on
 * approach or while a descent step is imminent. Issuing it clears centerRadarContact so the
 * receiving center's radar-contact task can contact the aircraft again.
 */
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Center/Center Handoff")]
    public class CenterHandoff : AITaskBase
    {
        public override (bool, ScriptGenerator, Aircraft) OnEvaluate(ControllerAI atcAI, bool isProxy)
        {
            for (int i = 0; i < atcAI.IFR_ControlledAircraft.Count; i++)
            {
                Aircraft currentAircraft = atcAI.IFR_ControlledAircraft[i];
                // Only aircraft for which ReturnAircraftCanBeHandled returns true go on.
                bool cantBeHandled = atcAI.ReturnAircraftCanBeHandled(currentAircraft);

                if (!cantBeHandled)
                {
                    continue;
                }

                if (currentAircraft.IsPlayer && currentAircraft.AircraftStateFlags.isOnApproach)
                {
                    continue;
                }

                // This test does not depend on the aircraft, so while it holds no aircraft is
                // handed off on this pass.
                if (atcAI.PendingRequests.Count > 0 || atcAI.CommonData.SpeechState.State != Speech.SpeechInputState.None)
                {
                    continue;
                }

                // A null result, or this same controller, means the aircraft is still in this
                // sector.
                var nextATC = atcAI.CommonData.OnReturnCenterByCoord.Invoke(currentAircraft);
                if (nextATC == null || nextATC == atcAI)
                {
                    continue;
                }

                if (SameFrequency(nextATC.CommDetails.commValue, atcAI.CommDetails.commValue))
                {
                    continue;
                }

                if (currentAircraft.IsPlayer && DescentStepImminent(currentAircraft))
                {
                    continue;
                }

                atcAI.HandoffAircraft(currentAircraft);
                currentAircraft.AircraftStateFlags.centerRadarContact = false;
                CpdlcHandoffDiagnostics.OnHandoffIssued(
                    currentAircraft,
                    atcAI,
                    nextATC,
                    nextATC.CommDetails.commValue);

                var handoffScript = new CenterHandoffScript(currentAircraft, atcAI, isProxy);
                handoffScript.SetTryHandleAsCPDLC();

                return (true, handoffScript, currentAircraft);
            }

            return (false, null, null);
        }

        public override System.Collections.Generic.List<PlayerAction> ReturnRequestActions(Aircraft aircraft, ControllerAI atcAI,
            CommonData commonData)
        {
            return null;
        }

        /// <summary>
        /// True only if the aircraft has a flight plan, is waiting for a ready-for-descent call,
        /// already has a descent instruction and is not going around, and TryComputeStepDownTarget
        /// then reports success; while true, the player is not handed off.
        /// </summary>
        private static bool DescentStepImminent(Aircraft aircraft)
        {
            AircraftStateFlags flags = aircraft.AircraftStateFlags;

            if (!flags.hasFlightPlan)
            {
                return false;
            }

            if (!flags.waitingCallReadyDescent)
            {
                return false;
            }

            if (!flags.hasDescentInstruction)
            {
                return false;
            }

            if (flags.isGoingAround)
            {
                return false;
            }

            return AircraftDescentHandlerListener.TryComputeStepDownTarget(aircraft, true).Item1;
        }

        /// <summary>
        /// Both strings are parsed with the invariant culture and count as equal within 0.005, so
        /// "118.30" and "118.3" match; if either fails to parse the result is false and the handoff
        /// goes ahead.
        /// </summary>
        private static bool SameFrequency(string first, string second)
        {
            CultureInfo culture = CultureInfo.InvariantCulture;
            return float.TryParse(first, NumberStyles.Float, culture, out float a)
                && float.TryParse(second, NumberStyles.Float, culture, out float b)
                && Mathf.Abs(a - b) < 0.005f;
        }
    }
}
