/*
 * Builds the tower's runway crossing instruction for a transiting aircraft in one of three modes:
 * route via the runway threshold, orbit and wait, or continue after such a hold. The runway comes
 * from vfrTransitRunwayId in the flags, and the traffic wording from
 * VFR_TransitCrossingSupport.CrossingTrafficPhrase. The cross and continue modes share one helper
 * for the info box and readback, and completion refreshes the controller's actions.
 */
using System;

namespace AICommunicationSystem.VFR
{
    /// <summary>VFR zone transit: tower crossing authorization, orbit, or continue after hold.</summary>
    public class VFR_TransitTowerCrossingScript : ScriptGenerator
    {
        /// <summary>
        /// Cross is handled by the switch's default branch, so any value other than Orbit or
        /// Continue gets the cross wording.
        /// </summary>
        public enum CrossingMode
        {
            Cross,
            Orbit,
            Continue
        }

        private readonly CrossingMode mode;
        /// <summary>
        /// First contact adds the tower name, a one-time greeting and the full callsign forms.
        /// </summary>
        private readonly bool isFirstContact;

        public VFR_TransitTowerCrossingScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            CrossingMode mode,
            bool isFirstContact)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.mode = mode;
            this.isFirstContact = isFirstContact;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            Airport ap = ControllerAI.Airport;

            Script script = new Script(OnScriptComplete);

            string runwayId = flags.vfrTransitRunwayId;
            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);
            var traffic = VFR_TransitCrossingSupport.CrossingTrafficPhrase(
                ControllerAI, runwayId, TargetAircraft);
            string trafficText = traffic.text;
            string trafficSpeak = traffic.speak;
            bool hasTraffic = !string.IsNullOrEmpty(trafficText);
            string trafficPart = hasTraffic ? " " + trafficText + "." : "";
            string trafficSpeakPart = hasTraffic ? " " + trafficSpeak + "." : "";

            string tower = ControllerAI.CommDetails.commName;
            string opener = isFirstContact ? " " + tower + "," : "";
            string greeting = isFirstContact
                ? ScriptCommon.GreetingOnce(commonData, TargetAircraft)
                : "";
            string greetingPart = !string.IsNullOrEmpty(greeting)
                ? " " + greeting.Trim()
                : "";
            string callsignForm = isFirstContact ? callsignTextFull : callsignText;
            string callsignFormSpeak = isFirstContact ? callsignSpokenFull : callsignSpoken;

            atcComm = script.NewAtcCommunication();

            switch (mode)
            {
                case CrossingMode.Orbit:
                    // The orbit direction is the runway's circuit direction, or "right" when the
                    // controller has no airport.
                    string orbitDir = ap != null
                        ? ap.GetCircuitDirection(runwayId)
                        : "right";
                    // Capitalized when a traffic sentence precedes it, since that sentence ends in
                    // a full stop; otherwise the instruction follows a comma.
                    string orbitInstruction = hasTraffic
                        ? "Orbit " + orbitDir
                        : "orbit " + orbitDir;
                    atcComm.transmission.NewPhrase(
                        callsignForm + "," + opener + greetingPart + trafficPart + " " + orbitInstruction + ", I'll call your crossing.",
                        callsignFormSpeak + "," + opener + greetingPart + trafficSpeakPart + " " + orbitInstruction + ", I'll call your crossing.");
                    atcComm.infoBoxItemData.NewInfoBoxItem("Crossing", "Orbit " + orbitDir + "<br>Hold for traffic");
                    atcComm.infoBoxItemData.additive = false;

                    pilotComm = script.NewPilotCommunication();
                    action = pilotComm.NewAction(
                        TargetAircraft,
                        commonData,
                        "Readback",
                        true,
                        "Orbiting " + orbitDir + ", " + callsignText + ".",
                        "Orbiting " + orbitDir + ", " + callsignSpoken + ".");
                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                    // The orbit readback is not checked; any response passes.
                    evaluator.passOnAnyResponse = true;
                    break;

                // Continue never adds the opener or greeting, yet it still uses the full callsign
                // form when isFirstContact is set.
                case CrossingMode.Continue:
                    string continueInstruction = hasTraffic ? "Continue crossing" : "continue crossing";
                    atcComm.transmission.NewPhrase(
                        callsignForm + "," + trafficPart + " " + continueInstruction + ", route via the runway " + tsRunway.text + " threshold.",
                        callsignFormSpeak + "," + trafficSpeakPart + " " + continueInstruction + ", route via the runway " + tsRunway.speak + " threshold.");
                    BuildCrossInfoBoxAndReadback(script, commonData, tsRunway);
                    break;

                default:
                    string crossVerb = hasTraffic ? "Cleared to route via" : "cleared to route via";
                    atcComm.transmission.NewPhrase(
                        callsignForm + "," + opener + greetingPart + trafficPart + " " + crossVerb + " the runway " + tsRunway.text + " threshold.",
                        callsignFormSpeak + "," + opener + greetingPart + trafficSpeakPart + " " + crossVerb + " the runway " + tsRunway.speak + " threshold.");
                    BuildCrossInfoBoxAndReadback(script, commonData, tsRunway);
                    break;
            }

            return script;
        }

        /// <summary>
        /// Assigns the shared atcComm, pilotComm, action and evaluator fields, so it must run after
        /// GenerateScript has created atcComm.
        /// </summary>
        private void BuildCrossInfoBoxAndReadback(Script script, CommonData commonData, TextSpeakPhrase tsRunway)
        {
            atcComm.infoBoxItemData.NewInfoBoxItem("Crossing", "RWY " + tsRunway.text + " threshold");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                "Readback",
                true,
                "Route via the runway " + tsRunway.text + " threshold, " + callsignText + ".",
                "Route via the runway " + tsRunway.speak + " threshold, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Join);
            // The keyword is the spoken runway designator under the runway-exact rule, and the ATC
            // response asks the pilot to confirm the threshold routing.
            evaluator.NewKeyword(tsRunway.speak ?? "", KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase(
                "confirm routing via the runway " + tsRunway.text + " threshold",
                "confirm routing via the runway " + tsRunway.speak + " threshold");
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
