/*
 * Gives the first reply to a transit call: it assigns a service squawk and asks the pilot to state
 * the request. For a player aircraft it may first queue a callsign verification step that receives
 * this generator. Its completion callback runs the base OnScriptComplete and then marks the
 * controller as waiting for the player's follow-up call. The wording varies by the controller's
 * VFR region.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>VFR zone transit: initial reply that assigns a squawk and asks the pilot to pass the request.</summary>
    public class VFR_TransitPassMessageScript : ScriptGenerator
    {
        /// <summary>
        /// Not readonly, because GenerateScript sets it to true once the verification step has been
        /// queued.
        /// </summary>
        private bool skipCallsignCheck;

        public VFR_TransitPassMessageScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsignCheck)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsignCheck = skipCallsignCheck;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(() =>
            {
                OnScriptComplete();
                // The waiting state is set only after the base completion logic has run.
                ControllerAI.SetWaitingForPlayerFollowUp();
            });

            if (TargetAircraft.IsPlayer && !skipCallsignCheck)
            {
                var verifyEvaluator = script.NewEvaluatorCommunication(true);
                // This is set before the generator is handed to the verification script, so any
                // later GenerateScript call on the same instance skips the check instead of
                // queuing another one.
                skipCallsignCheck = true;
                verifyEvaluator.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(
                    TargetAircraft,
                    ControllerAI,
                    IsProxy,
                    this,
                    new TextSpeakPhrase("Aircraft calling, say callsign."));
            }

            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            // An existing squawk is kept unless it is a conspicuity code. Otherwise, or when none
            // is assigned, a service code is drawn from the region's pool, and that code appears
            // in the transmission and the info box.
            if (flags.HasAssignedSquawk
                && !FrequencyManagement.FlightServiceSquawkPool.IsConspicuityCode(flags.assignedSquawk))
            {
                // Keep assigned squawk
            }
            else
            {
                flags.assignedSquawk = FrequencyManagement.FlightServiceSquawkPool.GetServiceSquawk(
                    ControllerAI.VFRAIRegion);
            }

            string squawk = flags.assignedSquawk;
            string tower = ControllerAI.CommDetails.commName;

            // When GreetingOnce returns null or empty, greetingPart is empty and the phrase runs
            // straight from callsign to tower name.
            string greeting = ScriptCommon.GreetingOnce(ControllerAI.CommonData, TargetAircraft);
            string greetingPart = !string.IsNullOrEmpty(greeting)
                ? " " + greeting.Trim()
                : "";

            atcComm = script.NewAtcCommunication();
            // US adds three alternative endings and AU one; every other region uses "pass your
            // message". All of them use the full callsign forms.
            switch (ControllerAI.VFRAIRegion)
            {
                case AICommunicationSystem.ControllerAI.AIRegion.US:
                    atcComm.transmission.NewPhrase(
                        callsignTextFull + "," + greetingPart + " " + tower + ", squawk " + squawk + ", go ahead with your request.",
                        callsignSpokenFull + "," + greetingPart + " " + tower + ", squawk " + squawk + ", go ahead with your request.");
                    atcComm.transmission.NewPhrase(
                        callsignTextFull + "," + greetingPart + " " + tower + ", squawk " + squawk + ", go ahead.",
                        callsignSpokenFull + "," + greetingPart + " " + tower + ", squawk " + squawk + ", go ahead.");
                    atcComm.transmission.NewPhrase(
                        callsignTextFull + "," + greetingPart + " " + tower + ", squawk " + squawk + ", say request.",
                        callsignSpokenFull + "," + greetingPart + " " + tower + ", squawk " + squawk + ", say request.");
                    break;
                case AICommunicationSystem.ControllerAI.AIRegion.AU:
                    atcComm.transmission.NewPhrase(
                        callsignTextFull + "," + greetingPart + " " + tower + ", squawk " + squawk + ", go ahead with your request.",
                        callsignSpokenFull + "," + greetingPart + " " + tower + ", squawk " + squawk + ", go ahead with your request.");
                    break;
                default:
                    atcComm.transmission.NewPhrase(
                        callsignTextFull + "," + greetingPart + " " + tower + ", squawk " + squawk + ", pass your message.",
                        callsignSpokenFull + "," + greetingPart + " " + tower + ", squawk " + squawk + ", pass your message.");
                    break;
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Squawk", squawk);

            return script;
        }
    }
}
