/*
 * Builds the landing clearance. The controller gives the callsign, the facility name (only until
 * the continue call has been spoken), the wind, the runway and any embedded IFR/VFR traffic
 * advisory, and the pilot reads back the runway. A player who has neither heard the continue call
 * nor been asked already first goes through a callsign verification step. A wrong runway in the
 * readback draws a correction, and completion refreshes the controller's actions.
 */
using UnityEngine;
using AICommunicationSystem.IFR;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// Landing clearance. Two communications on one script instance: the eval-comm has
    /// the pilot say his callsign (skipped once hasSpokenContinue is true), the
    /// atc-comm clears the aircraft to land.
    /// </summary>
    public class LandingClearanceScript : ScriptGenerator
    {
        private bool skipCallsign;

        public LandingClearanceScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool skipCallsign) : base(targetAircraft, controllerAI, isProxy)
        {
            this.skipCallsign = skipCallsign;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(OnScriptComplete);

            Phraseology phraseology = ControllerAI.Region;

            AircraftStateFlags asf = TargetAircraft.AircraftStateFlags;
            // The facility name is added only before hasSpokenContinue is set, e.g. ", <commName>"
            // on the first call and nothing afterwards.
            string callsignContinue = !asf.hasSpokenContinue ? ", " + ControllerAI.CommDetails.commName : string.Empty;
            string windSpeech = ScriptCommon.ReturnWindAtAirport(ControllerAI.Airport, commonData);
            windSpeech = string.IsNullOrEmpty(windSpeech) ? string.Empty : ", " + windSpeech;
            // Wind from 000 is spoken as 360; Replace rewrites every "000" in the wind string.
            if (!string.IsNullOrEmpty(windSpeech) && windSpeech.Contains("000"))
            {
                windSpeech = windSpeech.Replace("000", "360");
            }

            TextSpeakPhrase tsRunway = ScriptCommon.ReturnTextSpeakRunway(TargetAircraft.AircraftStateFlags.assignedRunway, phraseology);

            if (TargetAircraft.IsPlayer && !asf.hasSpokenContinue && !skipCallsign)
            {
                EvaluatorCommunication evalAtcComm = script.NewEvaluatorCommunication(true);

                // This is flipped here so that regenerating this same instance, which the verify
                // script receives, does not add the callsign step twice.
                skipCallsign = true;
                TextSpeakPhrase no_prepend_tsp = new TextSpeakPhrase(string.Empty);
                evalAtcComm.pushScriptOnStart = new GenericVerifyCallsignEvaluatorScript(TargetAircraft, ControllerAI, IsProxy, this, no_prepend_tsp);
            }

            string ifrVfrTrafficAdvisory = string.Empty;
            string ifrVfrTrafficAdvisorySpoken = string.Empty;
            string pilotTrafficAckWithLanding = string.Empty;
            string pilotTrafficAckWithLandingSpoken = string.Empty;
            // When TryGetEmbed succeeds, the advisory is appended after "cleared to land". The
            // pilot's traffic acknowledgement is added only if PickAiAckPhrase returns a non-empty
            // phrase, and the same string serves as both text and speech.
            if (IfrVfrTrafficAdvisoryScript.TryGetEmbed(ControllerAI, TargetAircraft, out ifrVfrTrafficAdvisory, out ifrVfrTrafficAdvisorySpoken))
            {
                string pilotAck = IfrVfrTrafficAdvisoryScript.PickAiAckPhrase(TargetAircraft, ControllerAI.CommonData.PlayerData.playerAircraft);
                if (!string.IsNullOrEmpty(pilotAck))
                {
                    pilotTrafficAckWithLanding = ", " + pilotAck;
                    pilotTrafficAckWithLandingSpoken = ", " + pilotAck;
                }
            }

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + callsignContinue + windSpeech + ", runway " + tsRunway.text + " cleared to land" + ifrVfrTrafficAdvisory + ".",
                callsignSpoken + callsignContinue + windSpeech + ", runway " + tsRunway.speak + " cleared to land" + ifrVfrTrafficAdvisorySpoken + ".");
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared for Landing", tsRunway.text);

            pilotComm = script.NewPilotCommunication(false);
            // This action uses ScriptCommon.landing rather than the acknowledgeInstruction used by
            // the plain readbacks.
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.landing);
            action.transmission.NewPhrase("Runway " + tsRunway.text + " cleared to land" + pilotTrafficAckWithLanding + ", " + callsignText + ".",
                "Runway " + tsRunway.speak + " cleared to land" + pilotTrafficAckWithLandingSpoken + ", " + callsignSpoken + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
            // The readback must contain the exact spoken runway; otherwise the controller answers
            // with the "NO! ..." correction naming the runway.
            evaluator.NewKeyword(tsRunway.speak ?? string.Empty, KeywordParseRule.RunwayExact);
            evaluator.atcResponse.NewPhrase("NO! " + callsignText + " cleared to land runway " + tsRunway.text + "!", "NO! " + callsignSpoken + " cleared to land runway " + tsRunway.speak + "!");

            return script;
        }

        public override void OnScriptComplete()
        {
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
