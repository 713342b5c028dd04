/*
 * Tells the target aircraft that a similar callsign is on frequency, addressing it by its full
 * callsign, and then adds a pilot "Readback" action. That action's evaluator is set to pass on any
 * response, so the exchange continues whatever the pilot says.
 */
namespace AICommunicationSystem
{
    public class SimilarCallsignAdvisoryScript : ScriptGenerator
    {
        public SimilarCallsignAdvisoryScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication(false);
            // Uses the full-callsign fields rather than callsignText and callsignSpoken. The
            // second phrase differs only by adding "caution".
            atcComm.transmission.NewPhrase(callsignTextFull + ", similar callsign on frequency, use full callsign.",
                callsignSpokenFull + ", similar callsign on frequency, use full callsign.");
            atcComm.transmission.NewPhrase(callsignTextFull + ", caution, similar callsign on frequency, use full callsign.",
                callsignSpokenFull + ", caution, similar callsign on frequency, use full callsign.");

            pilotComm = script.NewPilotCommunication(false);
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Readback", true, 
                "Wilco, full callsign, " + callsignTextFull + ".", 
                "Wilco, full callsign, " + callsignSpokenFull + ".");

            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
            // Set right after the evaluator is created, with no keywords added. The readback
            // strings given to NewAction are therefore not matched against the pilot's reply.
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
