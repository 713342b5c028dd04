using AICommunicationSystem;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    /// <summary>
    /// This script is used to issue a vector instruction to an aircraft. A vector instruction may include one or more of the 
    /// following: A heading, an altitude restriction and a speed restriction. Optionally, hints may be passed to the vector 
    /// instruction script about whether the vector instruction should prepend a phrase asking about the reason the aircraft has been 
    /// given a vector instruction (e.g. in the case of intercepting vectors on downwind or base leg), whether the vector phrase 
    /// should forcibly query for an altitude restriction, whether the vector phrase should forcibly query for a speed restriction,
    /// or whether the vector instruction should be forcibly "spoken" (e.g., when a heading change is issued for traffic vectors.)
    /// </summary>
    public class VectorInstructionScript : ScriptGenerator
    {
        private readonly bool queryVectorReason;
        private readonly bool forceAltQuery;
        private readonly bool forceSpeedQuery;
        private readonly bool forceSpeakInstruction;
        private readonly bool forceSpeedOnly;
        /// <summary>
        /// Unlike the other flags this one is not readonly; it can be switched on after
        /// construction through SetForceVectorContext.
        /// </summary>
        private bool forceVectorContext;
        private readonly bool allowPostClearanceVector;
        /// <summary>
        /// invalidWaypoint means no crossing restriction is attached to the instruction.
        /// </summary>
        private Waypoint crossingRestrictionFix = Waypoint.invalidWaypoint;

        public VectorInstructionScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, bool queryVectorReason, bool forceAltQuery, bool forceSpeedQuery = false, bool forceSpeakInstruction = false, bool forceSpeedOnly = false, bool allowPostClearanceVector = false) : base(targetAircraft, controllerAI, isProxy)
        {
            this.queryVectorReason = queryVectorReason;
            this.forceAltQuery = forceAltQuery;
            this.forceSpeedQuery = forceSpeedQuery;
            this.forceSpeakInstruction = forceSpeakInstruction;
            this.forceSpeedOnly = forceSpeedOnly;
            this.allowPostClearanceVector = allowPostClearanceVector;
        }

        public void SetCrossingRestriction(Waypoint fix)
        {
            crossingRestrictionFix = fix;
        }

        public void SetForceVectorContext()
        {
            forceVectorContext = true;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new(OnScriptComplete);

            AircraftStateFlags aircraftState = TargetAircraft.AircraftStateFlags;
            Waypoint currentWp = TargetAircraft.WaypointPath.CurrentWaypoint;

            // Determine vector instruction.
            ScriptCommon.TsVectorInstruction vectorInstruction = ScriptCommon.ReturnVectorInstruction(TargetAircraft, ControllerAI, aircraftState.currentVectorInstruction, forceAltQuery, forceSpeedQuery, forceSpeakInstruction, false, false, forceSpeedOnly, crossingRestrictionFix, allowPostClearanceVector);
            TextSpeakPhrase vectorInstructionPhrase = vectorInstruction.instruction;

            // Returning null means there is nothing to say, unless speaking was forced. Callers
            // must handle a null script.
            if (!vectorInstruction.hasInstruction && !forceSpeakInstruction)
            {
                return null;
            }

            // Determine whether TTS should append a "vectors" event text at the end of the instruction, either in the context of
            // "Leaving Fix X, verctors for (the) Approach" or "Leaving Fix, vectors for the Final Approach/Visual Approach to Runway {0}"
            TextSpeakPhrase intentPhrase = new(string.Empty);

            // Reason text is suppressed while recovering from a bridge waypoint, and only when
            // that feature constant is on.
            bool isRecoveringFromBridge = Constants.EnableStageBNonStarArrival
                && TargetAircraft.WaypointPath.CurrentWaypoint.isBridge;

            // Only issue vector consideration text if the aircraft has been cleared to descend or approach has already been cleared.
            bool departureInVectoringContext = aircraftState.hasDescentInstruction || aircraftState.isOnApproach;
            // For the player, an open vectoring session replaces the descent/approach test. Only
            // the approach, runway or recovery modes count as vectoring context.
            if (TargetAircraft.IsPlayer && aircraftState.vectoringSession.IsOpen)
            {
                VectorInstructions.VectoringMode currentMode = aircraftState.vectoringSession.Mode;
                departureInVectoringContext = currentMode == VectorInstructions.VectoringMode.VectorsToApproach
                    || currentMode == VectorInstructions.VectoringMode.VectorsToRunway
                    || currentMode == VectorInstructions.VectoringMode.Recovery;
            }

            if (forceVectorContext && departureInVectoringContext)
            {
                TextSpeakPhrase runwayPhrase = ScriptCommon.ReturnTextSpeakRunway(aircraftState.assignedRunway, ControllerAI.Region);
                bool isVisualApproach;
                if (TargetAircraft.IsPlayer && aircraftState.vectoringSession.IsOpen)
                {
                    VectorInstructions.VectoringSession session = aircraftState.vectoringSession;
                    // Recovery counts as visual only when it followed vectors to the runway.
                    isVisualApproach = session.Mode == VectorInstructions.VectoringMode.VectorsToRunway
                        || (session.Mode == VectorInstructions.VectoringMode.Recovery
                            && session.PreviousMode == VectorInstructions.VectoringMode.VectorsToRunway);
                }
                else
                {
                    isVisualApproach = false;

                    string arrivalIcao = TargetAircraft.FlightPlan.planDestinationIcao;
                    Dictionary<string, Airport> airportsByIcao = commonData.AirportData.AirportsByIcao;
                    // An unknown or empty destination leaves the approach as non-visual, not an
                    // error.
                    if (!string.IsNullOrEmpty(arrivalIcao) && airportsByIcao.ContainsKey(arrivalIcao))
                    {
                        isVisualApproach = TargetAircraft.ReturnApproachType(airportsByIcao[arrivalIcao], aircraftState.assignedRunway) == Airport.ApproachType.Visual;
                    }
                }

                // The visual wording needs a runway name; otherwise it falls back to the generic
                // approach phrase.
                intentPhrase = isVisualApproach && !string.IsNullOrEmpty(runwayPhrase.text) ? new TextSpeakPhrase(", vectors for the visual approach runway " + runwayPhrase.text, ", vectors for the visual approach runway " + runwayPhrase.speak) : new TextSpeakPhrase(", vectors for the approach");
                // Setting this flag keeps the "vectors for the approach" reason from being
                // repeated in later vector scripts.
                aircraftState.hasSpokenVectorsForApproach = true;
            }
            else if (queryVectorReason && !isRecoveringFromBridge)
            {
                // Will happen in normal instructions to fly to an arrival wp - script may be forced as speak instruction if aircraft hasn't been cleared to planned destination airport.
                bool hasClearedForApproachOrVisual = aircraftState.hasDescentInstruction;
                // The approach reason is given once; the airport reason only at cruise before
                // descent, also only once.
                if (hasClearedForApproachOrVisual && !aircraftState.hasSpokenVectorsForApproach)
                {
                    intentPhrase = new TextSpeakPhrase(", vectors for the approach");
                    aircraftState.hasSpokenVectorsForApproach = true;
                }
                else if (aircraftState.hasReachedCruise && !hasClearedForApproachOrVisual && !aircraftState.hasSpokenVectorsAirport
                    && !string.IsNullOrEmpty(TargetAircraft.FlightPlan.planDestinationIcao)
                    && ControllerAI.CommonData.AirportData.AirportsByIcao.ContainsKey(TargetAircraft.FlightPlan.planDestinationIcao))
                {
                    string destinationIcao = TargetAircraft.FlightPlan.planDestinationIcao;
                    string airportNameWordsOnly = WordConverter.FormatAirportName(ControllerAI.CommonData.AirportData.AirportsByIcao[destinationIcao].name);
                    intentPhrase = new TextSpeakPhrase(", vectors for " + airportNameWordsOnly);
                    aircraftState.hasSpokenVectorsAirport = true;
                }
            }

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(callsignText + ", " + vectorInstructionPhrase.text + intentPhrase.text + vectorInstruction.nextInstructionAddition.text + ".", callsignSpoken + ", " + vectorInstructionPhrase.speak + intentPhrase.speak + vectorInstruction.nextInstructionAddition.speak + ".");

            foreach (InfoBoxItemData.InfoBoxData item in vectorInstruction.infoBoxItems.infoBoxItems)
            {
                atcComm.infoBoxItemData.NewInfoBoxItem(item.title, item.info);
            }

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(TargetAircraft, commonData, ScriptCommon.acknowledgeInstruction);
            action.transmission.NewPhrase(StringUtilities.CapitalizeFirstInSentence(vectorInstructionPhrase.text) + ", " + callsignText + ".", StringUtilities.CapitalizeFirstInSentence(vectorInstructionPhrase.speak) + ", " + callsignSpoken + ".");
            // The generated evaluators replace any on the action, so readback checks come from the
            // vector instruction itself.
            action.parseEntry.parseEvaluators = vectorInstruction.evaluators.ToList();

            return script;
        }
    }
}
