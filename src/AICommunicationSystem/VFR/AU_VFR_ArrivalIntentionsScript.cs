/*
 * Supplies the Australian wording for the hook of VFR_ArrivalIntentionsScriptBase that asks an
 * arriving VFR aircraft what it wants to do next. BuildArrivalIntentionsCommunication adds one
 * controller transmission and then one pilot communication with four named options. The controller
 * transmission is either a say-again request or a question offering parking or another circuit.
 * CreateArrivalRequestTaxiScript hands back the Australian taxi request script with its callsign
 * check switched off.
 */
namespace AICommunicationSystem.VFR
{
    public class AU_VFR_ArrivalIntentionsScript : VFR_ArrivalIntentionsScriptBase
    {
        public AU_VFR_ArrivalIntentionsScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool failureToUnderstand)
            : base(targetAircraft, controllerAI, isProxy, failureToUnderstand) { }

        protected override void BuildArrivalIntentionsCommunication(Script script, CommonData commonData)
        {
            // failureToUnderstand comes from the base class. When it is set, the controller asks
            // for a repeat rather than putting the parking-or-circuit question.
            if (failureToUnderstand)
            {
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", you broke up, say again.", callsignSpoken + ", you broke up, say again.");
                atcComm.transmission.NewPhrase(callsignText + ", I didn't get your last transmission, say again.", callsignSpoken + ", I didn't get your last transmission, say again.");
            }
            else
            {
                // These are five wordings of the same question. Each phrase pairs display text
                // built on callsignText with spoken text built on callsignSpoken.
                atcComm = script.NewAtcCommunication(false);
                atcComm.transmission.NewPhrase(callsignText + ", roger, are you taxiing to parking, or going back up?", callsignSpoken + ", roger, are you taxiing to parking, or going back up?");
                atcComm.transmission.NewPhrase(callsignText + ", roger, say your intentions, parking or another circuit?", callsignSpoken + ", roger, say your intentions, parking or another circuit?");
                atcComm.transmission.NewPhrase(callsignText + ", roger, will you be parking, or going again?", callsignSpoken + ", roger, will you be parking, or going again?");
                atcComm.transmission.NewPhrase(callsignText + ", roger, are you looking for parking, or back to the active?", callsignSpoken + ", roger, are you looking for parking, or back to the active?");
                atcComm.transmission.NewPhrase(callsignText + ", roger, would you like taxi to parking, or another circuit?", callsignSpoken + ", roger, would you like taxi to parking, or another circuit?");
            }
            // The pilot options are named actions on one pilot communication, each with a distinct
            // label such as "Taxi to Parking". Every one of them gets cacheTranscription and a
            // standalone evaluator on its parse entry.
            pilotComm = script.NewPilotCommunication(false);
            pilotComm.suppressAutoRespond = true;
            action = pilotComm.NewAction(TargetAircraft, commonData, "Cancel Taxi Request", true,
                "Cancel taxi request, " + callsignText + ".", "Cancel taxi request, " + callsignSpoken + ".");
            action.cacheTranscription = true;
            evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);

            // Unlike the startup intentions, the arrival options add a parking choice to circuits
            // and departure.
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
        /// Passing skipCallsignCheck true tells the taxi request script built here not to ask for
        /// the callsign.
        /// </summary>
        protected override ScriptGenerator CreateArrivalRequestTaxiScript()
        {
            return new AU_VFR_ArrivalRequestTaxiScript(TargetAircraft, ControllerAI, IsProxy, true);
        }
    }
}
