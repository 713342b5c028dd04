/*
 * GenerateScript builds one ATC reply naming the station and readability, and one pilot
 * acknowledgement that passes on any reply. A supplied chained script is attached to that
 * acknowledgement as the script pushed on success. No aircraft state flags are changed.
 */
using UnityEngine;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// ATC response to a radio check made when opening contact with the Aerodrome Service.  After the pilot's acknowledgement, continues with the chained script, if any.
    /// </summary>
    public class AerodromeServiceChainedRadioCheckScript : ScriptGenerator
    {
        private readonly ScriptGenerator chainNext;

        public AerodromeServiceChainedRadioCheckScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, ScriptGenerator chainNext = null) : base(targetAircraft, controllerAI, isProxy)
        {
            this.chainNext = chainNext;
        }

        public override Script GenerateScript()
        {
            Script script = new Script(OnScriptComplete);

            // Capitalises each word of the comm name so the text and the spoken form use the same
            // casing.
            string commName = StringUtilities.CapitalizeFirstLetterInAllWords(ControllerAI.CommDetails.commName);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase($"{callsignText}, {commName}, readability 5.", $"{callsignSpoken}, {commName}, readability 5.");

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, ControllerAI.CommonData, "Acknowledge", true, $"Readability 5 also, {callsignText}.", $"Readability 5 also, {callsignSpoken}.");
            evaluator = action.parseEntry.NewEvaluator(true);
            evaluator.passOnAnyResponse = true;

            // Without a chained script, the exchange ends after the acknowledgement.
            if (chainNext != null)
                action.pushScriptOnSuccess = chainNext;

            return script;
        }
    }
}
