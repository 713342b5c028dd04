/*
 * Supplies the US wording for the hook of VFR_ArrivalIntentionsScriptBase that asks an arriving
 * VFR aircraft what it will do next. BuildArrivalIntentionsCommunication adds one controller
 * transmission and then a pilot communication with four named options.
 * CreateArrivalRequestTaxiScript returns the US taxi request script with its callsign check
 * switched off.
 */
namespace AICommunicationSystem.VFR
{
    public class US_VFR_ArrivalIntentionsScript : VFR_ArrivalIntentionsScriptBase
    {
        public US_VFR_ArrivalIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy, failureToUnderstand) { }

        protected override void BuildArrivalIntentionsCommunication(Script script, CommonData commonData)
        {
            // When the inherited failureToUnderstand flag is set, the controller uses US say-again
            // wording rather than the intentions question.
            if (failureToUnderstand)
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", you're broken, say again.", callsignSpoken + ", you're broken, say again.");
                atcComm.transmission.NewPhrase(callsignText + ", readback unreadable, say again.", callsignSpoken + ", readback unreadable, say again.");
            }
            else
            {
                // The US question inserts the controller's commName after the callsign. The three
                // wordings offer parking against the pattern, a departure, or closed traffic.
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", " + ControllerAI.CommDetails.commName + ", say intentions, taxi to parking or staying in the pattern?",
                                               callsignSpoken + ", " + ControllerAI.CommDetails.commName + ", say intentions, taxi to parking or staying in the pattern?");
                atcComm.transmission.NewPhrase(callsignText + ", " + ControllerAI.CommDetails.commName + ", are you taxiing to parking, or back out for departure?",
                                               callsignSpoken + ", " + ControllerAI.CommDetails.commName + ", are you taxiing to parking, or back out for departure?");
                atcComm.transmission.NewPhrase(callsignText + ", " + ControllerAI.CommDetails.commName + ", say intentions, parking or closed traffic?",
                                               callsignSpoken + ", " + ControllerAI.CommDetails.commName + ", say intentions, parking or closed traffic?");
            }
            // All four options sit on one pilot communication as distinctly labelled actions. Each
            // gets cacheTranscription and a standalone evaluator on its parse entry.
            pilotComm = script.NewPilotCommunication(false);
            pilotComm.suppressAutoRespond = true;
            action = pilotComm.NewAction(TargetAircraft, commonData, "Cancel Taxi Request", true,
                "Cancel taxi request, " + callsignText + ".", "Cancel taxi request, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Taxi to Parking", true,
                "Request taxi to parking, " + callsignText + ".", "Request taxi to parking, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // The US version offers "Closed Traffic" in the slot where the other regions offer
            // "Circuits".
            action = pilotComm.NewAction(TargetAircraft, commonData, "Closed Traffic", true,
                "Closed traffic, " + callsignText + ".", "Closed traffic, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "VFR Departure", true,
                "Request taxi for VFR departure, " + callsignText + ".", "Request taxi for VFR departure, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        /// <summary>
        /// Passing skipCallsignCheck true tells the US taxi request script not to ask for the
        /// callsign again.
        /// </summary>
        protected override ScriptGenerator CreateArrivalRequestTaxiScript()
        {
            return new US_VFR_ArrivalRequestTaxiScript(TargetAircraft, ControllerAI, IsProxy, true);
        }
    }
}
