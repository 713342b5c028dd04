/*
 * Builds the departure controller's first exchange with an IFR aircraft that has just checked in
 * after takeoff. GenerateScript fills the shared fields (facility name, the altitude phrase, the
 * radar-contact wording, the greeting and whether to issue a climb), then hands off to one of
 * three builders chosen by the assigned SID type. If the call is a call-in, a callsign exchange
 * comes first. OnScriptComplete runs when the script finishes. It marks takeoff clearance and, for
 * the vectoring branch only, records the vector instruction just issued.
 */
using System;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class TraconDepartureWithYouScript : ScriptGenerator
    {
        /// <summary>
        /// Spoken and written form of the altitude used in the climb instructions. It is built from
        /// the assigned altitude after any climb has been applied.
        /// </summary>
        private TextSpeakPhrase tsDepartureAlt;
        private string commName;
        /// <summary>
        /// Stays null unless this is the first radar-contact call for the aircraft. Null
        /// interpolates as nothing, so later transmissions simply omit it.
        /// </summary>
        private string radarIdentified;
        private string climbPhrase;
        private int departureAlt;
        /// <summary>
        /// Set only on the vectors path. OnScriptComplete reads it later to decide whether to save
        /// the vector instruction.
        /// </summary>
        private bool inVectoring;
        /// <summary>
        /// When true, the script opens with the pilot giving a callsign before the controller's
        /// reply.
        /// </summary>
        private bool isCallIn;
        /// <summary>
        /// Decided in GenerateScript. HybridSid and RNavSid read it to choose between the climb and
        /// no-climb phrasing.
        /// </summary>
        private bool shouldIssueClimb;
        private CommonData commonData;
        /// <summary>
        /// Filled in GenerateScript from ScriptCommon.Greeting. Every transmission places it
        /// straight after the facility name's comma, so its own text supplies any leading space.
        /// </summary>
        string greeting = String.Empty;

        public TraconDepartureWithYouScript
        (
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            bool isCallIn
        )
            : base
            (
                targetAircraft,
                controllerAI,
                isProxy
            )
        {
            // Only isCallIn is kept here; the other arguments go to the ScriptGenerator base.
            this.isCallIn = isCallIn;
        }

        public override
        Script
        GenerateScript
        ()
        {
            commonData = ControllerAI.CommonData;
            
            // OnScriptComplete is handed to the Script as its completion callback.
            var _script = new Script(OnScriptComplete);

            if (isCallIn)
            {
                pilotComm = _script.NewPilotCommunication();
                action = pilotComm.NewAction
                (
                    TargetAircraft,
                    commonData,
                    "Say Callsign",
                    true,
                    $"{callsignText}.",
                    $"{callsignSpoken}"
                );
                evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                // The callsign number must match exactly as a numeric callsign. The
                // null-coalescing operator turns a missing number into an empty keyword instead of
                // passing null.
                evaluator.NewKeyword(callsignNumber ?? "", KeywordParseRule.CallsignExactNumeric);
                
                // Controller phrase tied to this evaluator, asking the unknown caller to identify.
                evaluator.atcResponse.NewPhrase($"Aircraft calling, say callsign.");
            }

            var phraseology = ControllerAI.Region;
            departureAlt = TargetAircraft.FlightPlan.planDepartureAltFeet;
            // Int32.Parse throws if the transition altitude string is not numeric, so the flight
            // plan must carry a numeric value.
            var transitionAltitude = Int32.Parse(TargetAircraft.FlightPlan.planOriginTransitionAltitude);
            // A frequency already of Departure type uses its name as is. Any other frequency has
            // its name converted into departure-facility form.
            commName = ControllerAI.CommDetails.frequency == Frequency.Departure
                ? ControllerAI.CommDetails.commName
                : $"{ScriptCommon.DepartureFacilityForm(ControllerAI.CommDetails.commName)}";

            var climbedTo = Int32.Parse(TargetAircraft.FlightPlan.planCruiseLevelFeet);
            // The climb target is capped by cruise level. With a 5000 ft departure altitude and
            // 35000 ft cruise it is 5000; with a 4000 ft cruise it is 4000.
            var canClimbTo = Mathf.Min(departureAlt, climbedTo);
            // A climb is issued only when the plan allows a higher departure climb and the capped
            // target is above the altitude already assigned. For example, with 3000 assigned and a
            // target of 5000, a climb is issued.
            shouldIssueClimb = TargetAircraft.FlightPlan.planDepartureClimbsHigher &&
                               canClimbTo > TargetAircraft.AircraftStateFlags.assignedAltitude;
            if (shouldIssueClimb)
            {
                TargetAircraft.AircraftStateFlags.SetAssignedAltitude(canClimbTo, useMetricAltitude, TargetAircraft.ReturnRouteBearing());
                departureAlt = canClimbTo;
            }
            else
            {
                // With no climb, the departure altitude stays equal to what is already assigned.
                departureAlt = TargetAircraft.AircraftStateFlags.assignedAltitude;
            }

            // Reads the assigned altitude after the possible SetAssignedAltitude call above, so
            // the phrase matches any new climb.
            tsDepartureAlt = StringUtilities.ReturnAltitudeDynamic
            (
                TargetAircraft.AircraftStateFlags.assignedAltitude,
                transitionAltitude,
                phraseology, out _, false, useMetricAltitude
            );

            // Sets the flag so radar contact is announced once per aircraft. Later check-ins leave
            // radarIdentified null.
            if (!TargetAircraft.AircraftStateFlags.hasSpokenRadarContact)
            {
                TargetAircraft.AircraftStateFlags.hasSpokenRadarContact = true;
                // FAA phraseology says "radar contact"; every other region says "identified".
                radarIdentified = (int)phraseology == (int)Phraseology.FAA
                    ? "radar contact, "
                    : "identified, ";
            }

            climbPhrase = ScriptCommon.ReturnClimbDescendFromAssignedAlt(TargetAircraft, phraseology);
            greeting = ScriptCommon.Greeting(commonData);

            var flightPlan = TargetAircraft.FlightPlan;

            // No SID or a vectors-type SID goes to the vectoring builder, a hybrid SID to
            // HybridSid, and any other type to RNavSid.
            if (!flightPlan.planHasSid || flightPlan.assignedSid.Type == ProcedureRoute.ProcedureType.Vectors)
            {
                inVectoring = true;
                VectorsOrNoSid(ref _script);
            }
            else if (flightPlan.assignedSid.Type == ProcedureRoute.ProcedureType.Hybrid)
            {
                HybridSid(ref _script);
            }
            else
            {
                RNavSid(ref _script);
            }

            return _script;
        }

        private
        void
        VectorsOrNoSid
        (
            ref Script script
        )
        {
            var stateFlags = TargetAircraft.AircraftStateFlags;
            
            // Derives the next vector from the aircraft's current vector instruction. The result
            // also carries info-box items and parse evaluators for the readback.
            var temp = ScriptCommon.ReturnVectorInstruction
            (
                TargetAircraft, ControllerAI, stateFlags.currentVectorInstruction
            );
            
            var instruction = temp.instruction;
            if (temp.hasInstruction)
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase
                (
                    $"{callsignText}, {commName},{greeting} {radarIdentified}{instruction.text}.",
                    $"{callsignSpoken}, {commName},{greeting} {radarIdentified}{instruction.speak}."
                );
                // Copies each info-box item from the vector result onto the controller
                // transmission.
                foreach (var infoBoxItem in temp.infoBoxItems.infoBoxItems)
                {
                    atcComm.infoBoxItemData.NewInfoBoxItem(infoBoxItem.title, infoBoxItem.info);
                }

                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction
                (
                    TargetAircraft,
                    commonData,
                    ScriptCommon.acknowledgeInstruction,
                    true
                );
                action.transmission.NewPhrase
                (
                    $"{StringUtilities.CapitalizeFirstInSentence(instruction.text)}, {callsignText}.",
                    $"{StringUtilities.CapitalizeFirstInSentence(instruction.speak)}, {callsignSpoken}."
                );
                // The readback is judged by the evaluators that came with the vector instruction,
                // converted to a list.
                action.parseEntry.parseEvaluators = temp.evaluators.ToList();
            }
            else
            {
                // With no vector to give and no radar-contact phrase pending, the call falls back
                // to "roger" so the transmission is not left empty after the facility name.
                if (string.IsNullOrEmpty(radarIdentified))
                {
                    radarIdentified = ("roger");
                }
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase
                (
                    $"{callsignText}, {commName}, {radarIdentified}.",
                    $"{callsignSpoken}, {commName}, {radarIdentified}."
                );
            }
        }

        private
        void
        HybridSid
        (
            ref Script script
        )
        {
            // Uses the aircraft's current waypoint if it is valid and part of the flight plan.
            // Otherwise it uses the first waypoint of the assigned SID.
            var bestWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;
            if (bestWaypoint.Equals(Waypoint.invalidWaypoint) || !bestWaypoint.isInFlightPlan)
            {
                bestWaypoint = TargetAircraft.FlightPlan.assignedSid.ReturnFirstWaypointInProcedure();
            }

            var actualWaypointId = bestWaypoint.nameId;
            var actualWaypointSpoken = bestWaypoint.nameSpoken;
            var sidName = TargetAircraft.FlightPlan.assignedSid.ProcedureName;

            // The climb variant adds the climb phrase and altitude to both transmissions and the
            // info box, plus a second evaluator for the altitude.
            if (shouldIssueClimb)
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase
                (
                    $"{callsignText}, {commName},{greeting} {radarIdentified}cleared direct {actualWaypointId}, resume the {sidName.text}. {climbPhrase} {tsDepartureAlt.text}.",
                    $"{callsignSpoken}, {commName},{greeting} {radarIdentified}cleared direct {actualWaypointSpoken}, resume the {sidName.speak}. {climbPhrase} {tsDepartureAlt.speak}."
                );
                atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", actualWaypointId);
                atcComm.infoBoxItemData.NewInfoBoxItem("Resume SID", sidName.text);
                // The climb phrase is capitalised word by word so it can serve as the info-box
                // title.
                atcComm.infoBoxItemData.NewInfoBoxItem(StringUtilities.CapitalizeFirstLetterInAllWords(climbPhrase), tsDepartureAlt.text);
                
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction
                (
                    TargetAircraft,
                    commonData,
                    ScriptCommon.acknowledgeInstruction,
                    true
                );
                action.transmission.NewPhrase
                (
                    $"Cleared direct {actualWaypointId}, resume the {sidName.text}. {climbPhrase} {tsDepartureAlt.text}, {callsignText}.",
                    $"Cleared direct {actualWaypointSpoken}, resume the {sidName.speak}. {climbPhrase} {tsDepartureAlt.speak}, {callsignSpoken}."
                );
                // The first evaluator checks the readback for "cleared" and "direct".
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword("cleared");
                evaluator.NewKeyword("direct");
                evaluator.atcResponse.NewPhrase($"cleared direct {actualWaypointId}", $"cleared direct {actualWaypointSpoken}");
                // The second evaluator accepts either the spoken climb wording or the altitude
                // text as an exact number.
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword($"climb {tsDepartureAlt.speak}");
                evaluator.NewKeyword(tsDepartureAlt.text ?? "", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"{climbPhrase} {tsDepartureAlt.text}", $"{climbPhrase} {tsDepartureAlt.speak}");
            }
            else
            {
                // The no-climb variant only clears direct to the waypoint and resumes the SID,
                // with one evaluator.
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase
                (
                    $"{callsignText}, {commName},{greeting} {radarIdentified}cleared direct {actualWaypointId}, resume the {sidName.text}.",
                    $"{callsignSpoken}, {commName},{greeting} {radarIdentified}cleared direct {actualWaypointSpoken}, resume the {sidName.speak}."
                );
                atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Direct", actualWaypointId);
                atcComm.infoBoxItemData.NewInfoBoxItem("Resume SID", sidName.text);
                
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction
                (
                    TargetAircraft,
                    commonData,
                    ScriptCommon.acknowledgeInstruction,
                    true
                );
                action.transmission.NewPhrase
                (
                    $"Cleared direct {actualWaypointId}, resume the {sidName.text}. {callsignText}.",
                    $"Cleared direct {actualWaypointSpoken}, resume the {sidName.speak}. {callsignSpoken}."
                );
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword("cleared");
                evaluator.NewKeyword("direct");
                evaluator.atcResponse.NewPhrase($"cleared direct {actualWaypointId}", $"cleared direct {actualWaypointSpoken}");
            }
        }

        private
        void
        RNavSid
        (
            ref Script script
        )
        {
            // On an RNAV SID no routing is restated; the only possible instruction is the climb.
            if (shouldIssueClimb)
            {
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase
                (
                    $"{callsignText}, {commName},{greeting} {radarIdentified}{climbPhrase} {tsDepartureAlt.text}.",
                    $"{callsignSpoken}, {commName},{greeting} {radarIdentified}{climbPhrase} {tsDepartureAlt.speak}."
                );
                atcComm.infoBoxItemData.NewInfoBoxItem(climbPhrase, tsDepartureAlt.text);
                pilotComm = script.NewPilotCommunication();
                action = pilotComm.NewAction
                (
                    TargetAircraft,
                    commonData,
                    ScriptCommon.acknowledgeInstruction,
                    true
                );
                action.transmission.NewPhrase
                (
                    $"{StringUtilities.CapitalizeFirstInSentence(climbPhrase)} {tsDepartureAlt.text}, {callsignText}.",
                    $"{StringUtilities.CapitalizeFirstInSentence(climbPhrase)} {tsDepartureAlt.speak}, {callsignSpoken}."
                );
                evaluator = action.parseEntry.NewEvaluator();
                evaluator.NewKeyword($"climb {tsDepartureAlt.speak}");
                evaluator.NewKeyword(tsDepartureAlt.text ?? "", KeywordParseRule.NumericExact);
                evaluator.atcResponse.NewPhrase($"{climbPhrase} {tsDepartureAlt.text}", $"{climbPhrase} {tsDepartureAlt.speak}");
            }
            else
            {
                // With no climb to give, the controller only states callsign, facility, greeting
                // and any radar-contact phrase, and no pilot reply is added.
                atcComm = script.NewAtcCommunication();
                atcComm.transmission.NewPhrase
                (
                    $"{callsignText}, {commName},{greeting} {radarIdentified}.",
                    $"{callsignSpoken}, {commName},{greeting} {radarIdentified}."
                );
            }
        }

        public override
        void
        OnScriptComplete()
        {
            var aircraftStateFlags = TargetAircraft.AircraftStateFlags;
            
            // Only the vectors path records the instruction. It flags that a vector was given and
            // copies current into last, so the next vector can be compared against it.
            if (inVectoring)
            {
                aircraftStateFlags.wasInVectorInstruction = true;
                aircraftStateFlags.lastVectorInstruction.CopyInstruction(aircraftStateFlags.currentVectorInstruction);
            }

            // Set on completion of every branch, not only those that issued an instruction.
            aircraftStateFlags.hasTakeoffClearance = true;
        }
    }
}
