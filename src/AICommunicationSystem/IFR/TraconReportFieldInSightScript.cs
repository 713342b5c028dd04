/*
 * Builds the approach call that gives the airport's clock direction and distance, then asks the
 * aircraft to report the field in sight. A matching pilot reply pushes the visual-approach
 * clearance script next. A player may instead say they are looking, which leads to a separate
 * action. Generation also raises the aircraft's waiting-for-field-in-sight flag, except when the
 * assigned runway is not found.
 */
using UnityEngine;

namespace AICommunicationSystem.IFR
{
    public class TraconReportFieldInSightScript : ScriptGenerator
    {
        public
        TraconReportFieldInSightScript
        (
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy
        )
            :base
            (
                targetAircraft,
                controllerAI,
                isProxy
            )
        {

        }

        public override
        Script
        GenerateScript
        ()
        {
            var commonData = ControllerAI.CommonData;
            
            var _script = new Script(OnScriptComplete);
            var stateFlags = TargetAircraft.AircraftStateFlags;
            // The assigned runway value is used as the key into the destination airport's runway
            // table.
            var destAirportIcao = stateFlags.assignedRunway;
            if (!TargetAircraft.ReturnDestAirport().runwaysById.TryGetValue(destAirportIcao,
                    out var destinationRunway))
            {
                // With no matching runway the script is returned empty. The waiting flag further
                // down is then not set.
                return _script;
            }

            // Both the position and the coordinate depend on the assigned extended threshold. The
            // position is used for bearing and the coordinate for distance.
            var startPosition = destinationRunway.ReturnStartPos(ControllerAI.CommonData.PlayerData,
                stateFlags.assignedExtendedThreshold);
            
            var startCoord = destinationRunway.ReturnStartCoord(stateFlags.assignedExtendedThreshold);

            var acWorldCoord = TargetAircraft.WorldPosition.worldCoord;

            // The bearing to the runway start is made relative to the aircraft's true heading,
            // then turned into a clock direction.
            var fieldBearing = PositionUtilities.ReturnBearingToPosition(startPosition, TargetAircraft.WorldPosition.Position);
            var fieldDir = StringUtilities.GetCompassDirectionClock(PositionUtilities.ReturnRelativeBearing(TargetAircraft.AircraftData.HeadingTrue, fieldBearing));
            
            // The distance is rounded to whole miles. For example, 7.6 miles is spoken as 8 and
            // 7.4 as 7.
            var distanceToField = Mathf.RoundToInt(TransformUtilities.WorldCoordDistanceMilesFloat(startCoord, acWorldCoord));
            atcComm = _script.NewAtcCommunication();
            atcComm.transmission.NewPhrase
            (
                $"{callsignText}, airport is at your {fieldDir.text} {distanceToField} miles. Report the field in sight.",
                $"{callsignSpoken}, airport is at your {fieldDir.speak} {distanceToField} miles. Report the field in sight."
            );
            atcComm.infoBoxItemData.NewInfoBoxItem("Airport Direction", fieldDir.text);

            pilotComm = _script.NewPilotCommunication();
                action = pilotComm.NewAction
                (
                    TargetAircraft,
                    commonData,
                    "Field in Sight",
                    true
                );
                // Clears failed evaluators on this action, as the looking-for-field action below
                // also does.
                action.clearFailedEvaluators = true;
                action.transmission.NewPhrase
                (
                    $"Field in sight, {callsignText}.",
                    $"Field in sight, {callsignSpoken}."
                );
                action.transmission.NewPhrase
                (
                    $"We have the field, {callsignText}.",
                    $"We have the field, {callsignSpoken}."
                );
                
                // Alongside the real wording, it accepts close-sounding variants such as "field
                // insight" and "film sight", so a transcription that mishears the phrase still
                // matches.
                evaluator = action.parseEntry.NewEvaluator(true, 0, "" , ElementAppendRule.Standalone);
                evaluator.NewKeyword("field in sight");
                evaluator.NewKeyword("have the field");
                evaluator.NewKeyword("field in sight");
                evaluator.NewKeyword("airport in sight");
                evaluator.NewKeyword("air port in sight");
                evaluator.NewKeyword("runway in sight");
                evaluator.NewKeyword("field insight");
                evaluator.NewKeyword("fields insight");
                evaluator.NewKeyword("field and site");
                evaluator.NewKeyword("airport insight");
                evaluator.NewKeyword("air port insight");
                evaluator.NewKeyword("airport and site");
                evaluator.NewKeyword("air port and site");
                evaluator.NewKeyword("runway insight");
                evaluator.NewKeyword("runway and site");
                evaluator.NewKeyword("have the field");
                evaluator.NewKeyword("we have the field");
                evaluator.NewKeyword("we have the runway");
                evaluator.NewKeyword("happy field");
                evaluator.NewKeyword("field inside");
                evaluator.NewKeyword("feel inside");
                evaluator.NewKeyword("field and side");
                evaluator.NewKeyword("film set");
                evaluator.NewKeyword("film side");
                evaluator.NewKeyword("film sight");
                evaluator.NewKeyword("feel in sight");
                evaluator.NewKeyword("field assign");
                // A successful field-in-sight readback leads straight into the visual approach
                // clearance.
                action.pushScriptOnSuccess = new TraconClearedVisualScript(
                    TargetAircraft, ControllerAI, IsProxy);
                evaluator.atcResponse.NewPhrase
                (
                    $"{callsignText}, verify you have the field in sight.",
                    $"{callsignSpoken}, verify you have the field in sight."
                );

                // Failed evaluation
                if (TargetAircraft.IsPlayer)
                {
                    // Only a player gets this second action, which lets them say they are still
                    // looking instead of confirming the field.
                    action = pilotComm.NewAction
                    (
                        TargetAircraft,
                        commonData,
                        "Looking for Field",
                        true
                    );
                    action.clearFailedEvaluators = true;
                    action.transmission.NewPhrase
                    (
                        $"Will report field in sight, {callsignText}.",
                        $"Will report field in sight, {callsignSpoken}."
                    );
                    action.transmission.NewPhrase
                    (
                        $"Looking for field, {callsignText}.",
                        $"Looking for field, {callsignSpoken}."
                    );

                    evaluator = action.parseEntry.NewEvaluator(true, 0, "", ElementAppendRule.Standalone);
                    evaluator.NewKeyword("will report");
                    evaluator.NewKeyword("looking");
                    evaluator.NewKeyword("looking for field");
                    evaluator.NewKeyword("looking 4 field");
                    evaluator.NewKeyword("not in sight");
                    evaluator.NewKeyword("not in view");
                    evaluator.NewKeyword("cannot find");
                    evaluator.NewKeyword("can't find");
                    evaluator.NewKeyword("cannot see");
                    evaluator.NewKeyword("can't see");
                    evaluator.NewKeyword("report");
                    
                    evaluator.atcResponse.NewPhrase
                    (
                        $"{callsignText}, verify you have the field in sight.",
                        $"{callsignSpoken}, verify you have the field in sight."
                    );
                }
                // Set while the script is being built, not when it completes. This holds on every
                // path except the runway-not-found return.
                TargetAircraft.AircraftStateFlags.waitingCallFieldInSight = true;
            return _script;
        }

        public override
        void
        OnScriptComplete()
        {
            // Lets the controller re-check the aircraft for its next action once the exchange
            // ends.
            ControllerAI.TryRefreshActions(TargetAircraft);
        }
    }
}
