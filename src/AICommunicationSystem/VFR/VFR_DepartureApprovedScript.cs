/*
 * Decides what a VFR aircraft hears once its departure is approved. It first adds the aircraft to
 * the shortened-callsign list and then asks DepartureEvaluationService for a result. If the result
 * holds a ready script generator, that generator is used as is. Otherwise the recommended action
 * selects a hold-short, line-up-and-wait or takeoff clearance script, after the matching state
 * flags are applied. Takeoff clearances are built per VFR region.
 */
using UnityEngine;
using UnityEngine.Splines;
using Unity.Mathematics;
using static AircraftData;
using static AICommunicationSystem.ControllerAI;
namespace AICommunicationSystem.VFR
{
    public class VFR_DepartureApprovedScript : ScriptGenerator
    {
        public VFR_DepartureApprovedScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy)
            : base(targetAircraft, controllerAI, isProxy)
        {
        }

        public override Script GenerateScript()
        {
            // This runs before the evaluation, so the aircraft is added on every path, including
            // the one that returns null.
            ControllerAI.AddAircraftToShortenedCallsignList(TargetAircraft);
            AircraftStateFlags flags = TargetAircraft.AircraftStateFlags;
            string runwayId = flags.assignedRunway;

            var evalResult = DepartureEvaluationService.EvaluateDeparture(
                TargetAircraft, ControllerAI, IsProxy);

            // A script supplied by the evaluation takes precedence over RecommendedAction.
            if (evalResult.Script != null)
                return evalResult.Script.GenerateScript();

            switch (evalResult.RecommendedAction)
            {
                case DepartureEvaluationService.DepartureAction.HoldShort:
                    DepartureEvaluationService.ApplyHoldShortFlags(TargetAircraft);
                    var holdShort = new AircraftTakeoffHoldPositionScript(
                        TargetAircraft, ControllerAI, IsProxy,
                        evalResult.OccupyingAircraft, evalResult.QueuePosition, skipCallsign: true);
                    return holdShort.GenerateScript();

                case DepartureEvaluationService.DepartureAction.LineupAndWait:
                {
                    // IsCommand is read before the line-up flags are applied, so it reflects the
                    // state flags as they were on entry.
                    bool lawIsCommand = DepartureEvaluationService.IsCommand(flags);
                    DepartureEvaluationService.ApplyLineupAndWaitFlags(
                        TargetAircraft, ControllerAI, runwayId);
                    var law = new AircraftTakeoffLineupAndWaitScript(
                        TargetAircraft, ControllerAI, IsProxy, lawIsCommand);
                    return law.GenerateScript();
                }

                // Backtrack shares the takeoff path, and PointAlongRunway from the evaluation goes
                // into the takeoff flags. The last wake and IsCommand are read before those flags
                // are applied.
                case DepartureEvaluationService.DepartureAction.Backtrack:
                case DepartureEvaluationService.DepartureAction.ClearedForTakeoff:
                {
                    WakeDesignation lastWake = DepartureEvaluationService.GetLastWakeOnRunway(
                        ControllerAI, runwayId);
                    bool isCommand = DepartureEvaluationService.IsCommand(flags);
                    DepartureEvaluationService.ApplyTakeoffClearanceFlags(
                        TargetAircraft, ControllerAI, runwayId, evalResult.PointAlongRunway);
                    return CreateTakeoffScript(isCommand, lastWake).GenerateScript();
                }

                // Any other action yields null instead of a script.
                default:
                    return null;
            }
        }

        ScriptGenerator CreateTakeoffScript(bool isCommand, WakeDesignation lastWake)
        {
            // UK and AU get their own phraseology, while US and every other region use the US
            // script.
            switch (ControllerAI.VFRAIRegion)
            {
                case AIRegion.US:
                    return new US_VFR_TakeoffClearanceScript(TargetAircraft, ControllerAI, IsProxy,
                        isCommand, lastWake);
                case AIRegion.UK:
                    return new UK_VFR_TakeoffClearanceScript(TargetAircraft, ControllerAI, IsProxy,
                        isCommand, lastWake);
                case AIRegion.AU:
                    return new AU_VFR_TakeoffClearanceScript(TargetAircraft, ControllerAI, IsProxy,
                        isCommand, lastWake);
                default:
                    return new US_VFR_TakeoffClearanceScript(TargetAircraft, ControllerAI, IsProxy,
                        isCommand, lastWake);
            }
        }
    }
}
