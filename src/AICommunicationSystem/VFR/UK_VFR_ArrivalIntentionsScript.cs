/*
 * Supplies the UK wording for the hook of VFR_ArrivalIntentionsScriptBase that asks an arriving
 * VFR aircraft for its next intention. BuildArrivalIntentionsCommunication adds a controller
 * transmission and then a pilot communication with four named options. The transmission either
 * asks for a repeat or asks whether the aircraft wants parking or another departure.
 * CreateArrivalRequestTaxiScript returns the UK taxi request script with its callsign check
 * switched off.
 */
namespace AICommunicationSystem.VFR
{
    public class UK_VFR_ArrivalIntentionsScript : VFR_ArrivalIntentionsScriptBase
    {
        public UK_VFR_ArrivalIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy, failureToUnderstand) { }

        protected override void BuildArrivalIntentionsCommunication(Script script, CommonData commonData)
        {
            // When the inherited failureToUnderstand flag is set, the controller asks for a repeat
            // rather than asking the intentions question.
            if (failureToUnderstand)
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", you broke up, say again.", callsignSpoken + ", you broke up, say again.");
                atcComm.transmission.NewPhrase(callsignText + ", I didn't get your last transmission, say again.", callsignSpoken + ", I didn't get your last transmission, say again.");
            }
            else
            {
                // These are five wordings of one question, each with a display form on
                // callsignText and a spoken form on callsignSpoken. The UK versions say "another
                // departure" where the Australian ones say "another circuit".
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", roger, are you taxiing to parking, or going back up?", callsignSpoken + ", roger, are you taxiing to parking, or going back up?");
                atcComm.transmission.NewPhrase(callsignText + ", roger, say your intentions, parking or another departure?", callsignSpoken + ", roger, say your intentions, parking or another departure?");
                atcComm.transmission.NewPhrase(callsignText + ", roger, will you be parking, or going again?", callsignSpoken + ", roger, will you be parking, or going again?");
                atcComm.transmission.NewPhrase(callsignText + ", roger, are you looking for parking, or back to the active?", callsignSpoken + ", roger, are you looking for parking, or back to the active?");
                atcComm.transmission.NewPhrase(callsignText + ", roger, would you like taxi to parking, or another departure?", callsignSpoken + ", roger, would you like taxi to parking, or another departure?");
            }
            // One pilot communication holds all four options as distinctly labelled actions. Each
            // option gets cacheTranscription and a standalone evaluator on its parse entry.
            pilotComm = script.NewPilotCommunication(false);
            pilotComm.suppressAutoRespond = true;
            action = pilotComm.NewAction(TargetAircraft, commonData, "Cancel Taxi Request", true,
                "Cancel taxi request, " + callsignText + ".", "Cancel taxi request, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Parking is offered here but not in the startup intentions, alongside circuits and
            // departure.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Taxi to Parking", true,
                "Request taxi to parking, " + callsignText + ".", "Request taxi to parking, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "Circuits", true,
                "Request taxi for circuits, " + callsignText + ".", "Request taxi for circuits, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            action = pilotComm.NewAction(TargetAircraft, commonData, "VFR Departure", true,
                "Request taxi for VFR departure, " + callsignText + ".", "Request taxi for VFR departure, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
        }

        /// <summary>
        /// Passing skipCallsignCheck true tells the UK taxi request script not to ask for the
        /// callsign again.
        /// </summary>
        protected override ScriptGenerator CreateArrivalRequestTaxiScript()
        {
            return new UK_VFR_ArrivalRequestTaxiScript(TargetAircraft, ControllerAI, IsProxy, true);
        }
    }
}
