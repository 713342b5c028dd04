/*
 * Asks a VFR aircraft to report its intentions and offers three possible pilot answers: touch and
 * go, low approach and full stop landing. Each answer is an action with transcription caching
 * turned on. Auto-respond is suppressed on the pilot side, so the reply comes from the player. A
 * trailing evaluator communication pushes the report intentions script, which interprets the
 * answer; the aircraft's state is not changed here.
 */
using UnityEngine;
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class UK_VFR_QueryIntentionsScript : ScriptGenerator
    {
        public UK_VFR_QueryIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(callsignText + ", report intentions.", callsignSpoken + ", report intentions.");

            pilotComm = script.NewPilotCommunication(false);
            // The pilot reply is not generated automatically; one of the three actions below has
            // to match what is said.
            pilotComm.suppressAutoRespond = true;

            // The three actions share one pilot communication, and each replaces the action and
            // evaluator fields in turn, so those fields end up holding the full stop landing
            // entries.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Touch and Go", true,
                "Looking to do a touch and go, " + callsignText + ".",
                "Looking to do a touch and go, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Low Approach", true,
                "We'll be doing a low approach, " + callsignText + ".",
                "We'll be doing a low approach, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Full Stop Landing", true,
                "It'll be a full stop landing, " + callsignText + ".",
                "It'll be a full stop landing, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true);

            // The reported intention is handled by the report intentions script.
            script.NewEvaluatorCommunication(true).pushScriptOnStart =
                new UK_VFR_ReportIntentionsScript(TargetAircraft, ControllerAI, IsProxy, true, true);

            return script;
        }
    }
}
