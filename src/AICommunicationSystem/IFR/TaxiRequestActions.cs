/*
 * Defines the taxi-related pilot calls: taxi to the assigned parking spot, taxi to a gate or ramp
 * after landing, taxi to the active runway for departure, and waiting to cross a runway. Each
 * class sets its labels in the constructor, then calls RegenerateAction to rebuild its phrase list
 * and append one keyword evaluator. ReturnRequest then maps the action to a request, and both
 * taxi-to-gate and taxi-to-runway map to the same TaxiRequest. The assigned-gate action also
 * assigns a gate through the airport's GateController and records the result on the aircraft's
 * state flags. The parking actions pick "Gate", "Cargo Ramp" or "Ramp" from cargo status and gate
 * capability.
 */
using System;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class TaxiToAssignedGateRequestAction : IFRPlayerAction
    {
        /// <summary>
        /// Holds "Gate", "Cargo Ramp" or "Ramp". It must be set before RegenerateAction runs,
        /// because every phrase and several keywords call ToLower on it.
        /// </summary>
        private string actionTarget;
        public TaxiToAssignedGateRequestAction(Aircraft aircraft, ControllerAI controllerAI, CommonData commonData) : base(
            aircraft, commonData)
        {
            // Priority 1 here, against 2 on TaxiToGateRequestAction and 6 on
            // TaxiToRunwayRequestAction. This class only sets the number.
            priority = 1;
            passIfAnyEvaluatorsFound = true;
            
            // Assign the gate (tower AI or player aircraft)
            AircraftStateFlags aircraftStateFlags = aircraft.AircraftStateFlags;
            WorldCoordinate aircraftWorldCoordinate = aircraft.WorldPosition.worldCoord;
            // Assignment is attempted only while gateAssignmentComplete is false. Constructing
            // this action again after a successful assignment therefore keeps the existing gate.
            if (!aircraftStateFlags.gateAssignmentComplete)
            {
                Vector3 coordPosition = aircraft.WorldPosition.Position;
                GateDetails assignedGateDetails = null;
                // Player and traffic aircraft use different GateController methods. Traffic passes
                // its flight plan's destination park position unless that equals
                // WorldCoordinate.invalidCoord, in which case it passes its current world
                // coordinate, along with the flight plan's accuracy flag.
                if (aircraft.IsPlayer)
                {
                    // Player
                    assignedGateDetails = controllerAI.Airport.airportInstance.GateController.AssignGateByPositionPlayer(aircraft, controllerAI.CommonData, false, false);
                }
                else
                {
                    // Traffic
                    assignedGateDetails = controllerAI.Airport.airportInstance.GateController
                        .AssignGateByPositionTraffic(
                            aircraft,
                            commonData,
                            false,
                            false,
                            aircraft.FlightPlan.TrafficDestinationParkPosition.Equals(WorldCoordinate.invalidCoord)
                                ? aircraftWorldCoordinate
                                : aircraft.FlightPlan.TrafficDestinationParkPosition,
                            true,
                            false,
                            aircraft.FlightPlan.TrafficDestinationParkPositionAccurate
                        );
                }
           
                // A null result leaves gateAssignmentComplete false, so the next construction of
                // this action tries again. The flag is set only together with a non-null
                // assignedGate.
                if (assignedGateDetails != null)
                {
                    aircraftStateFlags.assignedGate = assignedGateDetails;
                    aircraftStateFlags.gateAssignmentComplete = true;
                }
            }         
            // The checks run in order and the later one wins. For example, a cargo aircraft that
            // cannot use gates ends up with "Ramp", not "Cargo Ramp".
            actionTarget = "Gate";
            if (aircraft.AircraftData.IsCargo)
            {
                actionTarget = "Cargo Ramp";
            }
            if (!aircraft.AircraftPerformanceData.canUseGates)
            {
                actionTarget = "Ramp";
            }
            
            // actionName uses the capitalised target, as in "Request Taxi to Assigned Cargo Ramp",
            // while the phrases and keywords use the lower-case form.
            actionName = "Request Taxi to Assigned " + actionTarget;
            actionLlmHint =
                "The pilot is requesting taxi clearance to their assigned " + actionTarget + ". "
                + "A " + actionTarget + " number will NOT be supplied. "
                + "Common phrases: 'Request taxi to assigned " + actionTarget.ToLower() + ".', "
                + "'Request taxi to company gate.', "
                + "'Request taxi to ramp.'.";
            // Called only after actionTarget is set, since RegenerateAction lower-cases it.
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // Three variants that differ only in "company", "allocated" or "assigned". For a cargo
            // aircraft that can use gates, the first reads "[callsign], request taxi to company
            // cargo ramp.".
            transmission.textSpeakPhrases = new()
            {
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request taxi to company " +
                                    actionTarget.ToLower() +
                                    ".",
                    aircraft.AircraftData.CallsignSpoken + ", request taxi to company " + actionTarget.ToLower() +
                    "."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request taxi to allocated " +
                                    actionTarget.ToLower() +
                                    ".",
                    aircraft.AircraftData.CallsignSpoken + ", request taxi to allocated " + actionTarget.ToLower() +
                    "."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request taxi to assigned " +
                                    actionTarget.ToLower() +
                                    ".",
                    aircraft.AircraftData.CallsignSpoken + ", request taxi to assigned " + actionTarget.ToLower() +
                    ".")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();

            // Keywords come in groups: the bare request prefixes, the prefixes followed by the
            // lower-case target, and fixed "parking" and "ramp" endings. Each group is repeated
            // below with "the" after "to". The fixed endings still match when the spoken noun
            // differs from actionTarget.
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to company",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to allocated",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to assigned",
                KeywordParseRule.Exact));

            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to company " + actionTarget.ToLower(),
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to assigned " + actionTarget.ToLower(),
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to allocated " + actionTarget.ToLower(),
                KeywordParseRule.Exact));
            
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to allocated parking",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to assigned parking",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to company parking",
                KeywordParseRule.Exact));
            
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to allocated ramp",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to assigned ramp",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to company ramp",
                KeywordParseRule.Exact));
            


            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the company",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the allocated",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the assigned",
                KeywordParseRule.Exact));

            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the company " + actionTarget.ToLower(),
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the assigned " + actionTarget.ToLower(),
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the allocated " + actionTarget.ToLower(),
                KeywordParseRule.Exact));
            
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the allocated parking",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the assigned parking",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the company parking",
                KeywordParseRule.Exact));
            
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the allocated ramp",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the assigned ramp",
                KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi to the company ramp",
                KeywordParseRule.Exact));
            
            
            
            // Single words are keywords as well, including the shorter "assign" alongside
            // "assigned".
            parseEvaluator.keywords.Add(new ParseKeyword("company", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("assigned", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("assign", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("allocated", KeywordParseRule.Exact));
            

            // One evaluator holding every keyword above is appended per regeneration.
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Built from the aircraft alone; the gate chosen in the constructor is held on
            // AircraftStateFlags.assignedGate.
            return new TaxiToAssignedGateRequest(aircraft);
        }
    }

    public class TaxiToGateRequestAction : IFRPlayerAction
    {
        /// <summary>
        /// Uses the same three-way target rule as TaxiToAssignedGateRequestAction, but performs no
        /// gate assignment.
        /// </summary>
        private string actionTarget;

        public TaxiToGateRequestAction(Aircraft aircraft, ControllerAI controllerAI, CommonData commonData) : base(aircraft, commonData)
        {
            priority = 2;
            actionTarget = "Gate";
            if (aircraft.AircraftData.IsCargo)
            {
                actionTarget = "Cargo Ramp";
            }

            // Checked after cargo status, so an aircraft that cannot use gates gets "Ramp" whether
            // or not it is cargo.
            if (!aircraft.AircraftPerformanceData.canUseGates)
            {
                actionTarget = "Ramp";
            }

            actionName = "Request Taxi to " + actionTarget;
            actionLlmHint =
                "The pilot is requesting taxi instructions to a specific " + actionTarget.ToLower() + " after landing or is clear of the runway. "
                + "Common phrases: 'Request taxi to " + actionTarget.ToLower() + " [number].', "
                + "'Runway Vacated.', 'Clear of the active.'.";
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // A single stock phrase with no gate number, for example "[callsign], request taxi to
            // the gate.".
            transmission.textSpeakPhrases = new()
            {
                //approved stock phrase
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request taxi to the " + actionTarget.ToLower() + ".",
                    aircraft.AircraftData.CallsignSpoken + ", request taxi to the " + actionTarget.ToLower() + ".")
            };
            // Besides taxi and parking words, the keywords accept runway-vacated reports such as
            // "clear of the active" and "runway vacated". The last keyword is the lower-case
            // target, such as "cargo ramp".
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("taxi", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("tax", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("request parking", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("parking", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("clear of the active", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("clear of active", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("clear of runway", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("clear of", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("runway vacated", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("vacated", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("vacate", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword(actionTarget.ToLower(), KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            // Returns the same TaxiRequest type as TaxiToRunwayRequestAction. The two actions
            // differ in phrases, keywords, priority and passIfAnyEvaluatorsFound.
            return new TaxiRequest(aircraft);
        }
    }

    public class TaxiToRunwayRequestAction : IFRPlayerAction
    {
        public TaxiToRunwayRequestAction(Aircraft aircraft, ControllerAI controllerAI, CommonData commonData) : base(aircraft, commonData)
        {
            actionName = "Request Taxi to Runway";
            actionLlmHint =
                "The pilot is requesting permission to taxi to the active runway. "
                + "Common phrases: 'Request taxi to runway [runway number].', "
                + "'Ready to taxi.', 'Taxi for departure.'.";
            passIfAnyEvaluatorsFound = true;
            // The highest priority number in this file.
            priority = 6;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            // Four departure variants. The last, plain "request taxi", names no destination.
            transmission.textSpeakPhrases = new()
            {
                //approved stock phrase
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request taxi to the active.", aircraft.AircraftData.CallsignSpoken + ", request taxi to the active."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", ready to taxi to the active.", aircraft.AircraftData.CallsignSpoken + ", ready to taxi to the active."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", taxi for departure.", aircraft.AircraftData.CallsignSpoken + ", taxi for departure."),
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", request taxi.", aircraft.AircraftData.CallsignSpoken + ", request taxi.")
            };
            // "request taxi" also appears among TaxiToGateRequestAction's keywords, so both
            // evaluators contain that keyword.
            ParseEvaluator parseEvaluator = new ParseEvaluator();
            parseEvaluator.keywords.Add(new ParseKeyword("request taxi", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("ready to taxi", KeywordParseRule.Exact));
            parseEvaluator.keywords.Add(new ParseKeyword("taxi for departure", KeywordParseRule.Exact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
            
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new TaxiRequest(aircraft);
        }
    }

    /// <summary>
    /// Derives from PlayerAction rather than IFRPlayerAction, unlike the other classes in this
    /// file.
    /// </summary>
    public class WaitingToCrossRequestAction : PlayerAction
    {
        /// <summary>
        /// Built once in the constructor and reused by every RegenerateAction, so it must be set
        /// before the first regeneration.
        /// </summary>
        private TextSpeakPhrase tsRunway;

        public WaitingToCrossRequestAction(Aircraft aircraft, ControllerAI controllerAI, CommonData commonData) : base(aircraft, commonData)
        {

            // Only the first entry of TaxiReadback.runwayHoldShorts is used. The readback must
            // hold at least one entry, or indexing element 0 throws.
            RunwayHoldShort relevantRwHs = aircraft.TaxiReadback.runwayHoldShorts[0];

            string waitingRw = relevantRwHs.RunwayIdentifier;
            // Runway wording follows controllerAI.Region, whereas the tower and approach actions
            // use aircraft.AircraftData.Region.
            tsRunway = ScriptCommon.ReturnTextSpeakRunway(waitingRw, controllerAI.Region);
            actionName = "Waiting to Cross Runway " + tsRunway.text;
            actionLlmHint =
                "The pilot is reporting that they are waiting to cross a runway. "
                + "Common phrases: 'Holding short of runway [runway number].', "
                + "'Waiting to cross runway [runway number].'.";
            passIfAnyEvaluatorsFound = true;
            RegenerateAction();
        }

        public override void RegenerateAction()
        {
            transmission = new Transmission();
            transmission.textSpeakPhrases = new()
            {
                //approved stock phrase
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", waiting to cross " + tsRunway.text + ".",
                    aircraft.AircraftData.CallsignSpoken + ", waiting to cross " + tsRunway.speak + "."),
                
                new TextSpeakPhrase(aircraft.AircraftData.CallsignText + ", holding short " + tsRunway.text + ".",
                    aircraft.AircraftData.CallsignSpoken + ", holding short " + tsRunway.speak + ".")
            };

            ParseEvaluator parseEvaluator = new ParseEvaluator();
            // These keywords use KeywordParseRule.RunwayExact rather than Exact. The holding-short
            // forms are added with both the text and spoken runway, so either transcription
            // matches.
            parseEvaluator.keywords.Add(new ParseKeyword("waiting to cross", KeywordParseRule.RunwayExact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding short runway " + tsRunway.text, KeywordParseRule.RunwayExact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding short runway " + tsRunway.speak, KeywordParseRule.RunwayExact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding short " + tsRunway.text, KeywordParseRule.RunwayExact));
            parseEvaluator.keywords.Add(new ParseKeyword("holding short " + tsRunway.speak, KeywordParseRule.RunwayExact));
            parseEntry.parseEvaluators.Add(parseEvaluator);
        }

        public override AtcRequestBase ReturnRequest()
        {
            return new WaitingToCrossRequest(aircraft);
        }
    }
}
