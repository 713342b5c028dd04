using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// TRACON "cleared visual approach" script. The controller stops vectoring and
    /// clears the aircraft for the visual approach to its assigned runway.
    /// </summary>
    public class TraconClearedVisualScript : ScriptGenerator
    {
        public TraconClearedVisualScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            string assignedRunway = asf.assignedRunway;
            Airport responsibleAirport = ControllerAI.IsCenter ? TargetAircraft.ReturnDestAirport() : ControllerAI.Airport;
            // Runway phrasing follows the responsible airport's region, not the controller's.
            Phraseology region = responsibleAirport.region;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(assignedRunway, region);

            // Mark the field as called in sight now that the visual approach clearance is issued.
            asf.calledFieldInSight = true;

            // Clearing visual wipes any scheduled radar instruction (vector or speed) still pending.
            asf.currentVectorInstruction?.ClearPendingInstructions();

            // Close the player's vectoring session as cleared for the visual approach.
            if (TargetAircraft.IsPlayer)
            {
                // Only the player has a vectoring session; it is closed with the runway as the
                // reason.
                asf.vectoringSession.Close(TargetAircraft, "cleared visual approach runway " + assignedRunway);
            }

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", cleared visual approach runway " + tsRunway.text + ".",
                                          callsignSpoken + ", cleared visual approach runway " + tsRunway.speak + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Visual", tsRunway.text);

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

            action.transmission.NewPhrase("Cleared visual approach " + tsRunway.text + ", " + callsignText + ".",
                                         "Cleared visual approach " + tsRunway.speak + ", " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
            // The runway text is used as the keyword here, while other scripts match on its spoken
            // form.
            evaluator.NewKeyword(tsRunway.text ?? string.Empty, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("Negative, cleared visual approach runway " + tsRunway.text + ".",
                                          "Negative, cleared visual approach runway " + tsRunway.speak + ".");

            return script;
        }

        public override void OnScriptComplete()
        {
            // Refreshing lets the controller move to the next step once the clearance is
            // acknowledged.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
