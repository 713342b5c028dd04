/*
 * Approves a VFR aircraft's current landing intention on its assigned runway. It reads
 * vfrLandingIntention from the aircraft flags and uses two switches over the same cases: one gives
 * the controller approval phrase and the other the pilot readback wording. The info box shows the
 * clearance text from ScriptCommon and the runway. When the script completes, the aircraft's
 * available actions are refreshed.
 */
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ChangeIntentionScript : ScriptGenerator
    {
        public US_VFR_ChangeIntentionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;

            string intentionPhrase;
            // Any intention not listed, including None, falls to the default, so the reply becomes
            // "roger, runway X" with no approval.
            switch (stateFlags.vfrLandingIntention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:
                    intentionPhrase = "touch and go approved"; break;
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding:
                    intentionPhrase = "full stop landing approved"; break;
                case AircraftStateFlags.VFRLandingIntention.LowApproach:
                    intentionPhrase = "low approach approved"; break;
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:
                    intentionPhrase = "stop and go approved"; break;
                case AircraftStateFlags.VFRLandingIntention.TheOption:
                    intentionPhrase = "the option approved"; break;
                default:
                    intentionPhrase = "roger"; break;
            }

            // The runway comes from assignedRunway, not from the circuit runway.
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(stateFlags.assignedRunway, ControllerAI.Region);

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, " + intentionPhrase + ", runway " + tsRunway.text + ".",
                callsignSpoken + ", roger, " + intentionPhrase + ", runway " + tsRunway.speak + ".");
            atcComm.transmission.NewPhrase(
                callsignText + ", " + intentionPhrase + ", runway " + tsRunway.text + ".",
                callsignSpoken + ", " + intentionPhrase + ", runway " + tsRunway.speak + ".");
            string clearanceText = StringUtilities.CapitalizeFirstInSentence(
                ScriptCommon.GetVFRIntentionClearanceText(stateFlags.vfrLandingIntention));
            atcComm.infoBoxItemData.NewInfoBoxItem("Clearance", clearanceText);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);
            atcComm.infoBoxItemData.additive = false;

            string readbackText;
            // The readback words sometimes differ from the ATC phrase. Example: FullStopLanding is
            // read back as "Full stop approved" while ATC says "full stop landing approved".
            switch (stateFlags.vfrLandingIntention)
            {
                case AircraftStateFlags.VFRLandingIntention.TouchAndGo:
                    readbackText = "touch and go"; break;
                case AircraftStateFlags.VFRLandingIntention.FullStopLanding:
                    readbackText = "full stop"; break;
                case AircraftStateFlags.VFRLandingIntention.LowApproach:
                    readbackText = "low approach"; break;
                case AircraftStateFlags.VFRLandingIntention.StopAndGo:
                    readbackText = "stop and go"; break;
                case AircraftStateFlags.VFRLandingIntention.TheOption:
                    readbackText = "the option"; break;
                // The default is an empty string, so for an unlisted intention the readback begins
                // directly with " approved".
                default:
                    readbackText = ""; break;
            }

            pilotComm = script.NewPilotCommunication(false);
            // Capitalised so the readback starts a sentence; the same capitalised form is used for
            // both the text and the spoken version.
            string capReadback = StringUtilities.CapitalizeFirstInSentence(readbackText);
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                capReadback + " approved, " + callsignText + ".",
                capReadback + " approved, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true);

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
