/*
 * Entry point of the chained VFR departure menu. It also holds the gate phrase helper that
 * VFR_DepartureDirectionAction and VFR_DepartureVrpAction call. Expanding it clears earlier
 * departure picks and sets vfrDepartureMenuStage to ModeChoice or DirectionList, depending on
 * whether the tuned controller's airport has any VRPs. From there VFR_DepartureModeAction,
 * VFR_DepartureVrpAction and VFR_DepartureDirectionAction take over. Choosing it outright instead
 * arms the VFR departure, closes the menus and takes any VRP or direction from the words just
 * spoken.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    // Selecting "VFR Departure" reveals a submenu: the mode choice (VRP or
    // direction) when the airport has VRPs, otherwise the direction options.
    public class VFR_DepartureExpanderAction : VFRPlayerAction
    {
        public VFR_DepartureExpanderAction(Aircraft aircraft, CommonData commonData, int actionPriority) : base(aircraft, commonData)
        {
            actionName = "Taxi: Departure";
            priority = actionPriority;
            passIfAnyEvaluatorsFound = true;
            isSubMenuExpander = true; // reveals submenu
            isExclusiveSubMenu = true;

            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new List<TextSpeakPhrase>()
            {
                new TextSpeakPhrase(
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignText + ReturnGatePhrase(aircraft).text + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi for VFR departure.",
                    aircraft.TunedControllerAI.CommDetails.commName + ", " + aircraft.AircraftData.CallsignSpoken + ReturnGatePhrase(aircraft).speak + ", "
                        + aircraft.AircraftData.AirframeName + ", request taxi for VFR departure.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // Only generic words are keywords here; a VRP or direction in the command is read
            // later in ReturnRequest straight from the transcript.
            parseEvaluator.keywords.Add(new ParseKeyword("taxi", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("departure", KeywordParseRule.Exact));

            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override void OnSubMenuExpand()
        {
            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;

            // Clear any choice left over from an earlier submenu.
            stateFlags.showTaxiIntentionSubMenu = false;
            stateFlags.requestedVfrDepartureDirection = null;
            stateFlags.requestedVfrDepartureVrp = null;

            // A null controller, null airport, null VRP list or empty list all lead to the
            // direction list, so the mode choice appears only when at least one VRP exists.
            Airport airport = aircraft.TunedControllerAI != null ? aircraft.TunedControllerAI.Airport : null;
            bool departureHasVrps = airport != null && airport.VRPs != null && airport.VRPs.Count > 0;
            stateFlags.vfrDepartureMenuStage = departureHasVrps ? AircraftStateFlags.VfrDepartureMenuStage.ModeChoice : AircraftStateFlags.VfrDepartureMenuStage.DirectionList;
        }

        public override AtcRequestBase ReturnRequest()
        {
            AircraftStateFlags stateFlags = aircraft.AircraftStateFlags;

            // The stage is reset before the transcript is read, so a departure requested without
            // opening the submenu also leaves no menu stage open.
            stateFlags.SetLookingForVFRDeparture(true);
            stateFlags.showTaxiIntentionSubMenu = false;
            stateFlags.vfrDepartureMenuStage = AircraftStateFlags.VfrDepartureMenuStage.None;

            // A VRP or direction named in the same command is taken over; a VRP
            // wins over a bare direction.
            List<string> words = commonData.SpeechTranscription.Words;
            // Falls back to LastWords only when the current transcription holds no words.
            if (words.Count == 0)
                words = commonData.SpeechTranscription.LastWords;

            // Uses the same null guard on the tuned controller as OnSubMenuExpand.
            AirportVRP vrp = VRPRouting.FindVrpInWords(aircraft.TunedControllerAI != null ? aircraft.TunedControllerAI.Airport : null, words);
            if (vrp != null)
            {
                // A matched VRP sets both fields, with its cardinalFromAirport becoming the
                // direction, exactly as VFR_DepartureVrpAction does.
                stateFlags.requestedVfrDepartureVrp = vrp.DisplayName;
                stateFlags.requestedVfrDepartureDirection = vrp.cardinalFromAirport;
            }
            else
            {
                stateFlags.requestedVfrDepartureVrp = null;
                // Whatever ParseDirectionFromWords returns is stored directly, replacing any
                // direction already in the flags.
                stateFlags.requestedVfrDepartureDirection = VRPRouting.ParseDirectionFromWords(words);
            }

            return new VFR_TaxiRequest(aircraft);
        }

        // Shared by the departure actions, which open the request with the
        // aircraft's gate when it is at one.
        internal static TextSpeakPhrase ReturnGatePhrase(Aircraft aircraft)
        {
            // Only the Gate and Ramp types produce ", at <gate name>"; any other type, or no gate,
            // yields an empty TextSpeakPhrase, which adds nothing when callers concatenate it.
            GateDetails atGate = aircraft.AircraftData.AtGate;

            if (atGate != null)
            {
                if (atGate.gateType == GateDetails.GateType.Gate || atGate.gateType == GateDetails.GateType.Ramp)
                    return new TextSpeakPhrase(", at " + atGate.TextSpeakGateName.text, ", at " + atGate.TextSpeakGateName.speak);
            }

            return new TextSpeakPhrase();
        }
    }
}
