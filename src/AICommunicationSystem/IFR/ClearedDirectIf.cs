/*
 * Builds an approach clearance that pairs a turn or present-heading instruction toward a target
 * waypoint with an altitude to maintain until established, plus the pilot's readback and the
 * keyword checks on it. The constructor stores two waypoints. procedureWaypoint only supplies an
 * optional 'N miles from' lead-in, while targetWaypoint drives the heading worked out through the
 * aircraft's custom vector instruction. With isProceduralTransition set, the lead-in, the turn and
 * the heading are left out of the ATC call, the info box and the readback, so only the altitude
 * and the approach clearance are spoken. OnScriptComplete is handed to the Script as its callback
 * and asks the controller to refresh the aircraft's actions.
 */
using UnityEngine;
using static AICommunicationSystem.ScriptCommon;

namespace AICommunicationSystem.IFR
{
    public class ClearedDirectIf : ScriptGenerator
    {
        /// <summary>
        /// Compared against Waypoint.invalidWaypoint in GenerateScript; an invalid or internally
        /// named waypoint gives no distance lead-in.
        /// </summary>
        private Waypoint procedureWaypoint; // Distance from
        private Waypoint targetWaypoint; // Waypoint we're clearing direct to
        private int wpAlt;
        private bool isProcedureApproach;
        private bool isProceduralTransition;
        
        public ClearedDirectIf(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            Waypoint procedureWaypoint,
            Waypoint targetWaypoint,
            int wpAlt,
            bool isProcedureApproach,
            bool isProceduralTransition = false) // This dialog is being used to setup  for a procedural transition 
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.procedureWaypoint = procedureWaypoint;
            this.targetWaypoint = targetWaypoint;
            this.wpAlt = wpAlt;
            this.isProcedureApproach = isProcedureApproach;
            this.isProceduralTransition = isProceduralTransition;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script commScript = new(OnScriptComplete);
            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;
            Phraseology region = ControllerAI.Region;

            // Get approach name information'
            TextSpeakPhrase tsRunway = TargetAircraft.FlightPlan.approachName;
            
            // For example, 'ILS runway 9' becomes 'approach runway 9', and the change is made to
            // both the text and speech forms.
            if (!isProcedureApproach)
            {
                // If not actually clearing for procedure approach, this must be a vector to finals
                // so instead of any procedure, use a standard 'approach'
                tsRunway.text = tsRunway.text.Replace("ILS", "approach");
                tsRunway.speak = tsRunway.speak.Replace("ILS", "approach");
            }
            
            // Parsing throws unless the destination transition altitude is a plain integer string;
            // the parsed value shapes how wpAlt is worded.
            int aircraftTransistionAlt = int.Parse(TargetAircraft.FlightPlan.planDestinationTransitionAltitude);
            TextSpeakPhrase tsWpAlt = StringUtilities.ReturnAltitudeDynamic(wpAlt, aircraftTransistionAlt, region, out _, false, useMetricAltitude);
            
            // Miles from intercept point
            float distanceFromPoint =
                TransformUtilities.WorldCoordDistanceMilesFloat(TargetAircraft.WorldPosition.worldCoord,
                    procedureWaypoint.worldPos.worldCoord);

            // Below one mile the phrase is fixed text; otherwise the distance is rounded to the
            // nearest whole mile, so 0.6 gives 'less than one mile' and 7.6 gives '8 miles'.
            string mileFormat = distanceFromPoint < 1.0f ? "less than one mile" : string.Format("{0} miles", Mathf.Round(distanceFromPoint));

            // Instructions for the vector we've got to turn onto
            VectorInstructions.VectorInstruction vectorInstruction = stateFlags.customVectorInstruction;
            // Recalculates the vector toward targetWaypoint, with no second waypoint, before its
            // side and heading are read below.
            vectorInstruction.CalculateCustomVectorInstruction(targetWaypoint, Waypoint.invalidWaypoint);
            
            // Front means the target is already ahead, so the call says 'fly present heading' with
            // no heading number. Left gives 'turn left', and any other side gives 'turn right',
            // each followed by ', heading' and the formatted heading.
            bool isHeadingToFix = vectorInstruction.VectorLR == PositionUtilities.LeftRight.Front;
            
            string customInstructionString =
                isHeadingToFix ? "fly present heading" : 
                    vectorInstruction.VectorLR == PositionUtilities.LeftRight.Left ? "turn left" : "turn right";
            string customHeadingSpoken = isHeadingToFix ? string.Empty : ", heading " + vectorInstruction.VectorHeadingFormatted;
            
            // Starts empty so that, when no lead-in applies, the transmission goes straight from
            // the callsign to the turn instruction.
            TextSpeakPhrase tsIntroPhrase = new TextSpeakPhrase(string.Empty);

            // Cleared to map
            if (!procedureWaypoint.Equals(Waypoint.invalidWaypoint) && !procedureWaypoint.hasInternalName)
            {
                TextSpeakPhrase tsProcedureWaypoint = new TextSpeakPhrase(procedureWaypoint.nameId, procedureWaypoint.nameSpoken);
                tsIntroPhrase = new TextSpeakPhrase(
                    mileFormat +" from " + tsProcedureWaypoint.text + ", ",
                    mileFormat + " from " + tsProcedureWaypoint.speak + ", ");
            }
            
            
            atcComm = commScript.NewAtcCommunication(false);
            
            // proc transitions are different as they need to maintain alt until established
            if (isProceduralTransition)
            {
                // Each NewPhrase call adds one more wording for the same transmission: a long form
                // ending 'on the final approach course' and a short form with just 'until
                // established'.
                atcComm.transmission.NewPhrase(callsignText + ", maintain " + tsWpAlt.text + " until established on the final approach course, cleared " + tsRunway.text + ".",
                    callsignSpoken + ", maintain " + tsWpAlt.speak + " until established on the final approach course, cleared " + tsRunway.speak + ".");
                atcComm.transmission.NewPhrase(callsignText + ", maintain " + tsWpAlt.text + " until established, cleared " + tsRunway.text + ".",
                    callsignSpoken + ", maintain " + tsWpAlt.speak + " until established, cleared " + tsRunway.speak + ".");
            }
            else
            {
                atcComm.transmission.NewPhrase(callsignText + ", " 
                                                            + tsIntroPhrase.text + customInstructionString + customHeadingSpoken
                                                            + ", maintain " + tsWpAlt.text + " until established on the final approach course, cleared " + tsRunway.text + ".",
                    callsignSpoken + ", "
                                   + tsIntroPhrase.speak + customInstructionString + customHeadingSpoken
                                   + ", maintain " + tsWpAlt.speak + " until established on the final approach course, cleared " + tsRunway.speak + ".");
                atcComm.transmission.NewPhrase(callsignText + ", " 
                                                            + tsIntroPhrase.text + customInstructionString + customHeadingSpoken
                                                            + ", maintain " + tsWpAlt.text + " until established, cleared " + tsRunway.text + ".",
                    callsignSpoken + ", "
                                   + tsIntroPhrase.speak + customInstructionString + customHeadingSpoken
                                   + ", maintain " + tsWpAlt.speak + " until established, cleared " + tsRunway.speak + ".");
            }


            // A turn-and-heading item is added only when a turn was actually given; present
            // heading and procedural transitions get just the altitude and approach items.
            if (!isProceduralTransition && !isHeadingToFix)
            {
                // The title is the turn wording with each word capitalized, such as 'Turn Left',
                // and the value is the formatted heading.
                atcComm.infoBoxItemData.NewInfoBoxItem(StringUtilities.CapitalizeFirstLetterInAllWords(customInstructionString), vectorInstruction.VectorHeadingFormatted);
            }
            atcComm.infoBoxItemData.NewInfoBoxItem("Maintain", tsWpAlt.text);
            atcComm.infoBoxItemData.NewInfoBoxItem("Cleared Approach", tsRunway.text);

            pilotComm = commScript.NewPilotCommunication(false);

            action = pilotComm.NewAction(TargetAircraft,
                commonData, ScriptCommon.acknowledgeInstruction, true, string.Empty, string.Empty);
            
            // Proc transitions are different as they need to maintain alt until established
            if (isProceduralTransition)
            {
                action.transmission.NewPhrase("Maintain " + tsWpAlt.text + " until established, cleared " + tsRunway.text + ", "
                                                            + callsignText + ".",
                    "Maintain " + tsWpAlt.speak + " until established, cleared " + tsRunway.speak + ", "
                                + callsignSpoken + ".");
            }
            else
            {
                // The non-transition readback repeats the turn and heading, then the altitude, the
                // approach and the callsign.
                action.transmission.NewPhrase(
                    StringUtilities.CapitalizeFirstInSentence(customInstructionString) + customHeadingSpoken + ", "
                                                                                       + tsWpAlt.text + " until established, cleared " + tsRunway.text + ", "
                                                                                       + callsignText + ".",
                    StringUtilities.CapitalizeFirstInSentence(customInstructionString) + customHeadingSpoken + ", "
                                                                                       + tsWpAlt.speak + " until established, cleared " + tsRunway.speak + ", "
                                                                                       + callsignSpoken + ".");

                // No heading check is added when flying present heading, since no heading number
                // was given to read back.
                if (!isHeadingToFix)
                {
                    // Need to set a value for the heading keywords, so we can parse out for it
                    // This is for the "rest of the string" that we check against
                    evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
                    evaluator.NewKeyword(vectorInstruction.VectorHeadingFormatted, KeywordParseRule.NumericExact);
                    // Both forms of the heading are accepted, so a formatted '090' also matches a
                    // readback of '90'.
                    evaluator.NewKeyword(vectorInstruction.VectorHeadingFormatted.TrimStart('0'), KeywordParseRule.NumericExact);
                    evaluator.atcResponse.NewPhrase(customInstructionString + customHeadingSpoken);
                }
            }
            
            // Need to set a value for the altitude keywords, so we can parse out for it
            // This is for the "rest of the string" that we check against
            evaluator = action.parseEntry.NewEvaluator(true, 0, string.Empty, ElementAppendRule.Join);
            // This check is added after any heading check and in every case, procedural
            // transitions included, so the altitude is always matched as an exact number.
            evaluator.NewKeyword(tsWpAlt.text, KeywordParseRule.NumericExact);
            evaluator.atcResponse.NewPhrase("maintain " + tsWpAlt.text, "maintain " + tsWpAlt.speak);
            
            return commScript;
        }

        public override void OnScriptComplete()
        {
            // Handed to the Script in GenerateScript as its callback, this asks the controller to
            // refresh the aircraft's actions when the Script calls it back.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
