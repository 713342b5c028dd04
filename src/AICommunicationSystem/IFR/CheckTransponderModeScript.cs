/*
 * Builds an exchange in which the controller reports no Mode-C indication and asks the aircraft to
 * check its transponder, and the pilot answers that it is checking. The readback passes on the
 * exact keyword "transponder"; any other reply gets a repeated "check transponder" call.
 */
namespace AICommunicationSystem.IFR
{
    public class CheckTransponderModeScript : ScriptGenerator
    {
        public CheckTransponderModeScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy) : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;

            Script script = new Script(this.OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            // The spoken variant says Mode Charlie, the phonetic word for the letter, while the
            // text variant keeps Mode-C.
            atcComm.transmission.NewPhrase($"{callsignText}, check transponder, no Mode-C indication.",
                                           $"{callsignSpoken}, check transponder, no Mode Charlie indication.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction, true);

            action.transmission.NewPhrase($"Checking transponder, {callsignText}.",
                                          $"Checking transponder, {callsignSpoken}.");

            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Standalone);
            evaluator.NewKeyword("transponder", KeywordParseRule.Exact);
            evaluator.atcResponse.NewPhrase($"{callsignText}, check transponder.", $"{callsignSpoken}, check transponder.");

            return script;
        }
    }
}
