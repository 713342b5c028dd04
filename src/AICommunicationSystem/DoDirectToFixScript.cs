/*
 * Clears an aircraft direct to a chosen fix. The controller announces the clearance, the
 * aircraft's waypoint path is moved to the fix, and the pilot reads the clearance back through an
 * evaluator that accepts any reply. The path change is made while the script is being built,
 * before any transmission plays. When the current waypoint and the fix are not in the same
 * segment, the flight path is first advanced toward the destination.
 */
namespace AICommunicationSystem
{
    public class DoDirectToFixScript : ScriptGenerator
    {
        /// <summary>
        /// The fix being cleared to. It is supplied by the handler script once the pilot has
        /// confirmed the request.
        /// </summary>
        private Waypoint requestFix;

        public DoDirectToFixScript(
            Aircraft targetAircraft,
            ControllerAI controllerAI,
            bool isProxy,
            Waypoint requestFix) : base(targetAircraft, controllerAI, isProxy)
        {
            this.requestFix = requestFix;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            Script script = new Script(OnScriptComplete);

            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", roger, cleared direct to " + requestFix.nameId + ".",
                callsignSpoken + ", roger, cleared direct to " + requestFix.nameSpoken + "."
            );

            Waypoint currentWaypoint = TargetAircraft.WaypointPath.CurrentWaypoint;
            // Both points count as the same segment when they are both SID fixes, both en-route
            // fixes or both STAR fixes. For example, a current SID waypoint and a requested STAR
            // fix give true, so the path is advanced.
            bool bothFixesNotInPath =
                    !(currentWaypoint.isSid && requestFix.isSid ||
                      currentWaypoint.isRoute && requestFix.isRoute ||
                      currentWaypoint.isStar && requestFix.isStar);

            if (bothFixesNotInPath)
            {
                WaypointPath targetAircraftWptPath = TargetAircraft.WaypointPath;
                // This lookup depends on the flight plan's destination ICAO code being a key in
                // AirportsByIcao.
                Airport destinationAirport =
                    ControllerAI.CommonData.AirportData.AirportsByIcao[TargetAircraft.FlightPlan.planDestinationIcao];

                Singleton<FlightPlanningUtilities>.main.AdvanceFlightPath(
                    targetAircraftWptPath, TargetAircraft, destinationAirport, commonData);
            }

            // The path index is set from the fix name, and the cleared-direct state flag records
            // the same name.
            TargetAircraft.WaypointPath.SetIndexFromSampleIdMinusOne(requestFix.nameId, false);
            TargetAircraft.AircraftStateFlags.clearedDirectWaypointId = requestFix.nameId;

            pilotComm = script.NewPilotCommunication();
            action = pilotComm.NewAction(
                TargetAircraft,
                commonData,
                ScriptCommon.acknowledgeInstruction,
                true
            );

            action.transmission.NewPhrase(
                $"Cleared direct to {requestFix.nameId}, {callsignText}.",
                $"Cleared direct to {requestFix.nameSpoken}, {callsignSpoken}."
            );

            evaluator = action.parseEntry.NewEvaluator(appendRule:ElementAppendRule.Join);
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
