/*
 * Gives the Australian wording for asking a VFR pilot on the ground to state intentions. When
 * failureToUnderstand is set, ATC asks for a repeat; otherwise it asks for intentions. Either way
 * the pilot is offered three choices, each caching its transcription. The base class calls
 * BuildSayIntentionsCommunication and then routes a "cancel" keyword to the cancellation
 * acknowledgement and anything else to CreateRequestTaxiScript, which re-enters the AU taxi
 * request.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// AU ATC/pilot exchange for VFR taxi intentions. Offers three pilot
    /// actions: cancel the taxi request, circuits, or a VFR departure.
    /// </summary>
    public class AU_VFR_SayTaxiIntentionsScript : VFR_SayTaxiIntentionsScriptBase
    {
        public AU_VFR_SayTaxiIntentionsScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy, failureToUnderstand)
        {
        }

        /// <summary>
        /// Sets the atcComm, pilotComm, action and evaluator fields in place; the base adds its
        /// cancel evaluator communication only after this returns.
        /// </summary>
        protected override void BuildSayIntentionsCommunication(Script script, CommonData commonData)
        {
            // Two alternative say-again wordings are registered for the same transmission.
            if (failureToUnderstand)
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, you broke up, say again.",
                    $"{callsignSpoken}, you broke up, say again.");
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, I didn't get your last transmission, say again.",
                    $"{callsignSpoken}, I didn't get your last transmission, say again.");
            }
            else
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, roger, please say intentions.",
                    $"{callsignSpoken}, roger, please say intentions.");
            }

            pilotComm = script.NewPilotCommunication(false);
            // Set before any action is added, so it applies to all three choices.
            pilotComm.suppressAutoRespond = true;

            // Three choices: cancel, circuits and VFR departure.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Cancel Taxi Request", true,
                $"Cancel taxi request, {callsignText}.",
                $"Cancel taxi request, {callsignSpoken}.");
            // Each choice caches its transcription. The taxi request script that follows reads the
            // transcription's Words, falling back to LastWords, to check the intention.
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Circuits", true,
                $"Request taxi for circuits, {callsignText}.",
                $"Request taxi for circuits, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "VFR Departure", true,
                $"Request taxi for VFR departure, {callsignText}.",
                $"Request taxi for VFR departure, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        protected override ScriptGenerator CreateRequestTaxiScript()
        {
            // The final true skips the callsign check: the callsign is known in this exchange, and the
            // answer's words are gone from the transcription a new check would read.
            return new AU_VFR_RequestTaxiScript(TargetAircraft, this.ControllerAI, IsProxy, true);
        }
    }
}
