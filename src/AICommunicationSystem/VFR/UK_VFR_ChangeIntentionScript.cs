/*
 * Builds a UK reply to a pilot's change of landing intention. It turns the stored
 * vfrLandingIntention into words and pairs it with the assigned runway in two compact phrasings.
 * It then shows the intention and runway in the info box and expects a readback. On completion it
 * asks the controller to refresh the aircraft's actions.
 */
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// UK change into FS/LA intention.
    /// Called from VFR_ChangeIntentionEvaluator when
    /// a departing pilot reports Left Downwind and requests intention change.
    /// UK phrasing is more compact: "Roger, [callsign], report on final for [type] runway [x]."
    /// </summary>
    public class UK_VFR_ChangeIntentionScript : ScriptGenerator
    {
        public UK_VFR_ChangeIntentionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override AICommunicationSystem.Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            // OnScriptComplete is handed to the script here so that it runs when the exchange
            // finishes.
            Script script = new Script(OnScriptComplete);
            AircraftStateFlags aircraftState = TargetAircraft.AircraftStateFlags;

            // Get intention text
            string intentionText;
            // Maps each listed intention to its spoken wording. Any other value, including None,
            // leaves intentionText empty, and that empty string flows unchanged into the phrases,
            // the info box and the readback.
            switch (aircraftState.vfrLandingIntention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:
                    intentionText = "touch and go"; break;
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding:
                    intentionText = "full stop"; break;
                case AircraftStateFlags.VFRLandingIntention.LowApproach:
                    intentionText = "low approach"; break;
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:
                    intentionText = "stop and go"; break;
                default:
                    intentionText = ""; break;
            }

            // Uses assignedRunway rather than a circuit runway; the returned phrase carries both a
            // display text and a spoken form for the region.
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(
                aircraftState.assignedRunway, ControllerAI.Region);

            atcComm = script.NewAtcCommunication();

            // UK style: direct and compact
            atcComm.transmission.NewPhrase(
                $"{callsignText}, roger, report on final for {intentionText}, runway {tsRunway.text}.",
                $"{callsignSpoken}, roger, report on final for {intentionText}, runway {tsRunway.speak}.");
            atcComm.transmission.NewPhrase(
                $"{callsignText}, roger, {intentionText}, report final runway {tsRunway.text}.",
                $"{callsignSpoken}, roger, {intentionText}, report final runway {tsRunway.speak}.");

            // Only the first letter of the sentence is raised for display, so "touch and go" shows
            // as "Touch and go".
            string displayIntention = StringUtilities.CapitalizeFirstInSentence(intentionText);
            atcComm.infoBoxItemData.NewInfoBoxItem("Intention", displayIntention);
            atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                $"Report final for {intentionText}, {callsignText}.",
                $"Report final for {intentionText}, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator();

            return script;
        }

        /// <summary>
        /// Only refreshes the aircraft's available actions; no state flags are changed on
        /// completion.
        /// </summary>
        public override void OnScriptComplete()
        {
            // Refresh buttons (report-on-final button should already exist, but belt and braces)
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
