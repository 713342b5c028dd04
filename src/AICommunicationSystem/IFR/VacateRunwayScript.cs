/*
 * Builds the runway vacate instruction. With no completed gate assignment, the controller gives a
 * generic exit call. Otherwise it asks the airport's path calculator for an exit taxiway and side,
 * using the aircraft's projected turnoff position and the assigned gate, and shows the expected
 * parking. In both cases any pilot reply passes, and completion refreshes the controller's
 * actions.
 */
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Issues a vacate-the-runway clearance.  If the aircraft already has an assigned
    /// gate (gateAssignmentComplete), the controller names a specific exit and the
    /// expected parking is shown.  Otherwise a simple "exit next available taxiway" is used.
    /// </summary>
    public class VacateRunwayScript : ScriptGenerator
    {
        public VacateRunwayScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData           = ControllerAI.CommonData;
            AircraftStateFlags asf          = TargetAircraft.AircraftStateFlags;
            Script script                   = new Script(OnScriptComplete);
            
            GateDetails gate = asf.assignedGate;
            // Only a gate of type Gate marks the assignment complete here; Cargo and other types
            // reach the specific-exit branch only if gateAssignmentComplete was already true.
            if (gate != null && gate.gateType == GateDetails.GateType.Gate)
            {
                asf.gateAssignmentComplete = true;
            }

            if (gate == null || !asf.gateAssignmentComplete)
            {
                // Simple vacate clearance - no gate assignment yet.
                atcComm = script.NewAtcCommunication(false);
                // Two alternative wordings are registered for both the controller call and the
                // readback.
                atcComm.transmission.NewPhrase(callsignText + ", exit next available taxiway.", callsignSpoken + ", exit next available taxiway.");
                atcComm.transmission.NewPhrase(callsignText + ", vacate when able.", callsignSpoken + ", vacate when able.");

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

                action.transmission.NewPhrase("Exit next available taxiway, " + callsignText + ".", "Exit next available taxiway, " + callsignSpoken + ".");
                action.transmission.NewPhrase("Vacate when able, " + callsignText + ".", "Vacate when able, " + callsignSpoken + ".");

                // passOnAnyResponse means the readback wording is not checked in this branch.
                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
                evaluator.passOnAnyResponse = true;
            }

            else
            {
                string gateNameText             = gate.TextSpeakGateName.text;
                string infoBoxTitle             = string.Empty;
                Vector3 gatePosition            = gate.Position;

                switch (gate.gateType)
                {
                    // The title is chosen by gate type; anything other than Gate or Cargo is shown
                    // as ramp parking.
                    case GateDetails.GateType.Gate:   infoBoxTitle = "Expect Gate"; break;
                    case GateDetails.GateType.Cargo:  infoBoxTitle = "Expect Cargo"; break;
                    default:                          infoBoxTitle = "Expect Ramp"; break;
                }

                // Pathing uses the destination airport for a center controller, otherwise the
                // controller's own airport.
                Airport pathAirport = ControllerAI.IsCenter ? TargetAircraft.ReturnDestAirport() : ControllerAI.Airport;
                string assignedRunway           = asf.assignedRunway;
                // The traffic turnoff projection point is used when it exists and its coordinate
                // is valid; otherwise the aircraft's position is projected by its speed with an
                // argument of 5.
                Vector3 projectedPositionTraffic = asf.turnoffProjectionPointTraffic != null && !asf.turnoffProjectionPointTraffic.worldCoord.Equals(WorldCoordinate.invalidCoord)
                    ? asf.turnoffProjectionPointTraffic.Position
                    : PositionUtilities.ProjectAircraftPositionBySpeed(TargetAircraft, 5);

                // Attempt to compute a specific exit taxiway; fall back to generic if unavailable.
                var (exitTaxiway, exitLR) = pathAirport.airportInstance.Pathing.PathCalculator.ReturnExitOffRunway(pathAirport.icaoId, assignedRunway, projectedPositionTraffic, gatePosition);
                // The phonetic form of the taxiway is used only in the spoken phrases; the text
                // keeps the raw name.
                string phoneticTaxiway          = StringUtilities.ParsePhoneticAlphabet(exitTaxiway, ControllerAI.CommonData.PhoneticAlphabet);
                // Left gives "exit left", Front gives plain "exit", and any other side gives "exit
                // right". Example: taxiway "B" on the left yields "exit left at B", and an empty
                // taxiway yields "exit left next available taxiway".
                string exitDirection            = exitLR == PositionUtilities.LeftRight.Left ? "exit left" : "exit right";
                if (exitLR == PositionUtilities.LeftRight.Front) exitDirection = "exit";
                string taxiwayAlternate = string.IsNullOrEmpty(exitTaxiway) ? "next available taxiway" : "at " + exitTaxiway;
                string taxiwayAlternateSpeak = string.IsNullOrEmpty(exitTaxiway) ? "next available taxiway" : "at " + phoneticTaxiway;

                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", " + exitDirection + " " + taxiwayAlternate + ".",
                    callsignSpoken + ",  " + exitDirection +  " " + taxiwayAlternateSpeak + ".");

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);

                // Only the text readback gets a capitalized first letter, e.g. "Exit left at B,
                // <callsign>."
                action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(exitDirection) + " " + taxiwayAlternate + ", " + callsignText + ".", exitDirection + " " + taxiwayAlternateSpeak + ", " + callsignSpoken + ".");

                evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
                evaluator.passOnAnyResponse = true;

                // The expected parking line is attached to the controller call, e.g. "Expect Gate"
                // with the gate's text name.
                atcComm.infoBoxItemData.NewInfoBoxItem(infoBoxTitle, gateNameText);
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
