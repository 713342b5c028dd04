/*
 * Asks a joining aircraft for its intentions, or for a repeat when the last call was not
 * understood, and sets up circuits or landing replies whose transcriptions are cached. The runway
 * is given here only if the request-join initial contact has not set hasReceivedRunwayInfo yet.
 * The next step then reads the cached words to resolve a routing VRP, adds a best join type as
 * backup, and passes both to the clearance-with-alternatives script.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_SayJoinIntentionsScript : VFR_SayJoinIntentionsScriptBase
    {
        public UK_VFR_SayJoinIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy, failureToUnderstand)
        {
        }

        protected override void BuildSayIntentionsCommunication(Script script, CommonData commonData)
        {
            // On failure to understand, two say-again variants replace the intentions request; the
            // pilot replies below are the same either way.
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
                // Give the runway here unless it was already given.
                string runwaySuffix      = "";
                string runwaySuffixSpeak = "";
                // The flag is shared with the request-join script so the runway is spoken at most
                // once across both calls.
                if (!TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo)
                {
                    string assignedRunway = TargetAircraft.AircraftStateFlags.assignedRunway;
                    if (!string.IsNullOrEmpty(assignedRunway))
                    {
                        TextSpeakPhrase runwayPhrase = ScriptCommon.ReturnTextSpeakRunway(assignedRunway, ControllerAI.Region);
                        runwaySuffix      = $", runway {runwayPhrase.text}";
                        runwaySuffixSpeak = $", runway {runwayPhrase.speak}";
                        TargetAircraft.AircraftStateFlags.hasReceivedRunwayInfo = true;
                    }
                }

                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(
                    $"{callsignText}, {ControllerAI.CommDetails.commName}, say intentions after join{runwaySuffix}.",
                    $"{callsignSpoken}, {ControllerAI.CommDetails.commName}, say intentions after join{runwaySuffixSpeak}.");
            }

            pilotComm = script.NewPilotCommunication(false);
            // With auto-respond suppressed, the pilot has to say the intention rather than have it
            // chosen automatically.
            pilotComm.suppressAutoRespond = true;

            // --- Intention A: Circuits ---
            action = pilotComm.NewAction(TargetAircraft, commonData, "Circuits", true,
                $"Inbound for circuits, {callsignText}.",
                $"Inbound for circuits, {callsignSpoken}.");
            // Caching lets the join-type step read the words this reply contained.
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // --- Intention B: Landing ---
            action = pilotComm.NewAction(TargetAircraft, commonData, "Landing", true,
                $"Inbound for landing, {callsignText}.",
                $"Inbound for landing, {callsignSpoken}.");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        /// <summary>
        /// UK override: resolves the routing VRP from the cached transcription and the best
        /// join type, then hands both to the clearance-with-alternatives script.
        /// </summary>
        protected override ScriptGenerator CreateJoinTypeChoiceScript()
        {
            var airport = ControllerAI.Airport;
            List<string> cachedWords = ControllerAI.CommonData.SpeechTranscription.Words;
            // An empty current transcription falls back to the previous one, the same fallback the
            // join clearance uses.
            if (cachedWords.Count == 0)
            {
                cachedWords = ControllerAI.CommonData.SpeechTranscription.LastWords;
            }
            AirportVRP resolvedVrp = UK_VFR_IntentionEvaluatorScript.ResolveRoutingVrp(
                TargetAircraft, airport, cachedWords);
            // The backup join type is computed independently of the resolved VRP, which can be
            // null.
            VFRJoinType backup = VFR_RequestJoinScriptBase.DetermineBestJoinType(
                TargetAircraft, airport, ControllerAI);
            return new UK_VFR_JoinClearanceWithAlternativesScript(
                TargetAircraft, ControllerAI, IsProxy, backup, resolvedVrp);
        }
    }
}
