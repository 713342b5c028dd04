/*
 * Builds the player's call ending an active flight service. The menu label follows the service
 * type in the aircraft's state flags. The transmission offers the phrasing for the tuned
 * controller's VFR region, and a missing tuned controller is treated as UK. The keywords cover the
 * wording of every region at once, so a reply in another region's phrasing can still match.
 */
using System.Collections.Generic;

namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// Player cancels an active flight service (Basic, Traffic, or Flight Following).
    /// Phrasing depends on the tuned controller's region.
    /// </summary>
    public class VFR_TerminateServiceAction : VFRPlayerAction
    {
        public VFR_TerminateServiceAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            // The label is set only here and not in RegenerateAction, so a service type that
            // changes afterwards keeps the old label until the action is constructed again.
            actionName = BuildActionName(aircraft);
            priority = 3;
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        private static string BuildActionName(Aircraft aircraft)
        {
            switch (aircraft.AircraftStateFlags.flightServiceType)
            {
                case AircraftStateFlags.FlightServiceType.Basic: return "Cancel Basic Service";
                case AircraftStateFlags.FlightServiceType.Traffic: return "Cancel Traffic Service";
                case AircraftStateFlags.FlightServiceType.FlightFollowing: return "Cancel Flight Following";
                // Any other service type value gets the generic label.
                default: return "Cancel Service";
            }
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = BuildRegionalTransmissions();

            ParseEvaluator parser = new ParseEvaluator();
            // Every region's phrases are listed here together, plus generic cancel and terminate
            // forms.
            parser.keywords.Add(new ParseKeyword("service no longer required", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("cancel flight following", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("cancel radar service", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("cancel service", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("terminate service", KeywordParseRule.Exact, "", ""));
            parser.keywords.Add(new ParseKeyword("terminate surveillance service", KeywordParseRule.Exact, "", ""));
            parseEntry.parseEvaluators.Add(parser);
        }

        private List<TextSpeakPhrase> BuildRegionalTransmissions()
        {
            string cs = aircraft.AircraftData.CallsignText;
            string spoken = aircraft.AircraftData.CallsignSpoken;
            // UK and the default give one phrase each, while US and AU each place two alternative
            // phrases in the transmission list.
            switch (aircraft.TunedControllerAI != null ? aircraft.TunedControllerAI.VFRAIRegion : ControllerAI.AIRegion.UK)
            {
                case ControllerAI.AIRegion.UK:
                    return new List<TextSpeakPhrase> {
                        new TextSpeakPhrase($"{cs}, service no longer required.", $"{spoken}, service no longer required.")
                    };
                case ControllerAI.AIRegion.US:
                    return new List<TextSpeakPhrase> {
                        new TextSpeakPhrase($"{cs}, cancel flight following.", $"{spoken}, cancel flight following."),
                        new TextSpeakPhrase($"{cs}, cancel radar service.", $"{spoken}, cancel radar service.")
                    };
                case ControllerAI.AIRegion.AU:
                    return new List<TextSpeakPhrase> {
                        new TextSpeakPhrase($"{cs}, terminate surveillance service.", $"{spoken}, terminate surveillance service."),
                        new TextSpeakPhrase($"{cs}, cancel flight following.", $"{spoken}, cancel flight following.")
                    };
                default:
                    return new List<TextSpeakPhrase> {
                        new TextSpeakPhrase($"{cs}, service no longer required.", $"{spoken}, service no longer required.")
                    };
            }
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new VFR_TerminateServiceRequest(aircraft);
        }
    }
}
