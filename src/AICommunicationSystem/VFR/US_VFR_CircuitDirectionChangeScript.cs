/*
 * Approves a VFR aircraft's request to fly the pattern in a different direction and tells it which
 * traffic pattern to join on which runway. The runway is the circuit runway, or the assigned
 * runway when no circuit runway is set. With no landing clearance, the change is approved at once.
 * With a landing clearance, the aircraft is told to enter the new direction after its cleared
 * manoeuvre. That manoeuvre comes from the landing intention, and the clearance is repeated in the
 * info box. Actions are refreshed on completion.
 */
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_CircuitDirectionChangeScript : ScriptGenerator
    {
        /// <summary>
        /// Circuit direction as given, for example "right"; it is spoken raw and capitalised for
        /// display and written readback.
        /// </summary>
        private string direction;

        public US_VFR_CircuitDirectionChangeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string direction)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.direction = direction;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            var stateFlags = TargetAircraft.AircraftStateFlags;

            string runwayId = stateFlags.vfrCircuitRunway;
            // Falls back to assignedRunway only when vfrCircuitRunway is null or empty.
            if (string.IsNullOrEmpty(runwayId))
            {
                runwayId = stateFlags.assignedRunway;
            }

            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            string capitalizedDirection = StringUtilities.CapitalizeFirstLetterInAllWords(direction);

            atcComm = script.NewAtcCommunication(false);

            // A landing clearance changes the instruction: the direction change takes effect after
            // the cleared manoeuvre, not straight away.
            if (stateFlags.hasLandingClearance)
            {
                string intention = ScriptCommon.GetVFRIntentionClearanceText(stateFlags.vfrLandingIntention);
                string afterPhrase;
                // FullStopLanding and any other unlisted intention fall to "after landing".
                // Example: TouchAndGo gives "After the touch and go, runway 27, enter right
                // traffic."
                switch (stateFlags.vfrLandingIntention)
                {
                    case AircraftStateFlags.VFRLandingIntention.TouchAndGo:
                        afterPhrase = "after the touch and go"; break;
                    case AircraftStateFlags.VFRLandingIntention.TheOption:
                        afterPhrase = "after the option"; break;
                    case AircraftStateFlags.VFRLandingIntention.StopAndGo:
                        afterPhrase = "after the stop and go"; break;
                    case AircraftStateFlags.VFRLandingIntention.LowApproach:
                        afterPhrase = "after the low approach"; break;
                    default:
                        afterPhrase = "after landing"; break;
                }

                // The written text capitalises the after-phrase because it starts a sentence,
                // while the spoken text keeps it lower-case.
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + direction + " traffic approved. " + StringUtilities.CapitalizeFirstInSentence(afterPhrase) + ", runway " + tsRunway.text + ", enter " + direction + " traffic.",
                    callsignSpoken + ", " + direction + " traffic approved. " + afterPhrase + ", runway " + tsRunway.speak + ", enter " + direction + " traffic.");
                atcComm.transmission.NewPhrase(
                    callsignText + ", approved, make " + direction + " traffic. " + StringUtilities.CapitalizeFirstInSentence(afterPhrase) + ", enter " + direction + " downwind runway " + tsRunway.text + ".",
                    callsignSpoken + ", approved, make " + direction + " traffic. " + afterPhrase + ", enter " + direction + " downwind runway " + tsRunway.speak + ".");
                atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry", capitalizedDirection + " downwind");
                string clearance = StringUtilities.CapitalizeFirstInSentence(
                    ScriptCommon.GetVFRIntentionClearanceText(stateFlags.vfrLandingIntention));
                atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", clearance);
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication(false);
                // Both branches expect the same readback, just the direction and callsign, so the
                // clearance does not have to be read back.
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    capitalizedDirection + " traffic, " + callsignText + ".",
                    direction + " traffic, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true);
            }
            else
            {
                atcComm.transmission.NewPhrase(
                    callsignText + ", " + direction + " traffic approved, runway " + tsRunway.text + ".",
                    callsignSpoken + ", " + direction + " traffic approved, runway " + tsRunway.speak + ".");
                atcComm.transmission.NewPhrase(
                    callsignText + ", approved, make " + direction + " traffic, runway " + tsRunway.text + ".",
                    callsignSpoken + ", approved, make " + direction + " traffic, runway " + tsRunway.speak + ".");
                atcComm.infoBoxItemData.NewInfoBoxItem("Runway", tsRunway.text);
                atcComm.infoBoxItemData.NewInfoBoxItem("Pattern Entry", capitalizedDirection + " downwind");
                atcComm.infoBoxItemData.additive = false;

                pilotComm = script.NewPilotCommunication(false);
                action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                    capitalizedDirection + " traffic, " + callsignText + ".",
                    direction + " traffic, " + callsignSpoken + ".");
                evaluator = action.parseEntry.NewEvaluator(true);
            }

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
