/*
 * Defines two ground-start calls that share one phrase-building pattern: pushback with engine
 * start, and engine start alone. Each RegenerateAction reads the aircraft's current gate. For a
 * Gate or Ramp type, it inserts the gate name after the callsign, choosing between ", [gate]" and
 * ", at [gate]" by a coin toss. It then replaces the transmission with two phrase variants and
 * appends a keyword evaluator. Each ReturnRequest maps its action to a different request type.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class PushbackRequestAction : IFRPlayerAction
    {
        public PushbackRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Push and Start";
            actionLlmHint =
                "The pilot is requesting pushback and engine start from the gate. "
                + "Common phrases: 'Request pushback.', "
                + "'Request pushback and engine start.'.";
            // Set only on the pushback action, not on StartupRequestAction.
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Switch the gate phrase between default value and gate.
            TextSpeakPhrase tsGateName = new TextSpeakPhrase();
            // Null when the aircraft is not at a gate. In that case, and for gate types other than
            // Gate and Ramp, the parameterless phrase is inserted instead of a gate name.
            GateDetails gateLocation = aircraft.AircraftData.AtGate;
            if (gateLocation != null && (gateLocation.gateType == GateDetails.GateType.Gate || gateLocation.gateType == GateDetails.GateType.Ramp))
            {
                // UnityEngine.Random.Range with int arguments excludes the upper bound, so this
                // yields 0 or 1 with equal odds. Each regeneration tosses again, so the gate
                // wording can change between calls.
                if (UnityEngine.Random.Range(0, 2) == 0)
                {
                    tsGateName = new TextSpeakPhrase(", " + gateLocation.TextSpeakGateName.text, ", " +
                                                                                              gateLocation.TextSpeakGateName.speak);
                }
                else
                {
                    tsGateName = new TextSpeakPhrase(", at " + gateLocation.TextSpeakGateName.text, ", at " +
                                                                                                    gateLocation.TextSpeakGateName.speak);
                }
            }



            // Both variants share the same tsGateName, so the two phrases from one regeneration
            // always use the same gate wording.
            transmission = new Transmission();
            transmission.textSpeakPhrases = new()
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + tsGateName.text + ", request pushback.",
                    aircraft.AircraftData.CallsignSpoken + tsGateName.speak + ", request pushback."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + tsGateName.text + ", request pushback and engine start.",
                    aircraft.AircraftData.CallsignSpoken + tsGateName.speak + ", request pushback and engine start.")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // Both the joined "pushback" and the split "push back" are listed, so either
            // transcription is recognised. None of these keywords mentions engine start.
            parseEvaluator.keywords.Add(new ParseKeyword("request pushback", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("pushback", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("push back", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Both pushback variants, with or without engine start, map to the same
            // PushbackRequest.
            return new PushbackRequest(aircraft);
        }
    }

    
    
    public class StartupRequestAction : IFRPlayerAction
    {
        public StartupRequestAction(Aircraft aircraft, CommonData commonData) : base(aircraft, commonData)
        {
            actionName ="Request Startup Only";
            actionLlmHint =
                "The pilot is requesting only start the engines without the aid of a pushback tug. "
                + "Common phrases: 'Request startup.', "
                + "'Request engine start.'.";
            // Unlike the pushback action, this one leaves passIfAnyEvaluatorsFound unset.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            // Switch the gate phrase between default value and gate.
            TextSpeakPhrase tsGateName = new TextSpeakPhrase();
            GateDetails gateLocation = aircraft.AircraftData.AtGate;
            // Same gate rule as PushbackRequestAction: only Gate and Ramp types get the gate name,
            // with a fresh coin toss per regeneration.
            if (gateLocation != null && (gateLocation.gateType == GateDetails.GateType.Gate || gateLocation.gateType == GateDetails.GateType.Ramp))
            {
                if (UnityEngine.Random.Range(0, 2) == 0)
                {
                    tsGateName = new TextSpeakPhrase(", " + gateLocation.TextSpeakGateName.text, ", " +
                                                                                              gateLocation.TextSpeakGateName.speak);
                }
                else
                {
                    tsGateName = new TextSpeakPhrase(", at " + gateLocation.TextSpeakGateName.text, ", at " +
                                                                                                    gateLocation.TextSpeakGateName.speak);
                }
            }


            
            transmission = new Transmission();
            transmission.textSpeakPhrases = new()
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + tsGateName.text + ", request startup.",
                    aircraft.AircraftData.CallsignSpoken + tsGateName.speak + ", request startup."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + tsGateName.text + ", request engine start.", 
                    aircraft.AircraftData.CallsignSpoken + tsGateName.speak + ", request engine start.")
            };
            
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // Both the joined "startup" and the split "start up" spellings are listed to match
            // either transcription.
            parseEvaluator.keywords.Add(new ParseKeyword("request startup", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request start up", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("engine start", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns IFRStartupRequest rather than PushbackRequest, so the two start actions lead
            // to different requests.
            return new IFRStartupRequest(aircraft);
        }
    }
}
