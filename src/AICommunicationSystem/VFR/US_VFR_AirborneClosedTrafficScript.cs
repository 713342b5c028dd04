
/*
 * Builds the US/Canada tower instruction for an airborne VFR aircraft to fly closed traffic: make
 * left or right traffic for the given runway and report midfield downwind. If the aircraft holds a
 * squawk other than 1200, the squawk flag is reset to 1200 while the script is being generated,
 * before anything is transmitted. A "squawk VFR" clause is then added to both the instruction and
 * the readback.
 */
namespace AICommunicationSystem.VFR
{
    /// <summary>
    /// US/Canada closed traffic clearance.
    /// </summary>
    public class US_VFR_AirborneClosedTrafficScript : ScriptGenerator
    {
        /// <summary>
        /// Runway identifier supplied by the caller. It is used for both the spoken runway and the
        /// circuit direction lookup.
        /// </summary>
        private readonly string runwayId;

        public US_VFR_AirborneClosedTrafficScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy,
            string runwayId)
            : base(targetAircraft, controllerAI, isProxy)
        {
            this.runwayId = runwayId;
        }

        public override Script GenerateScript()
        {
            CommonData commonData = ControllerAI.CommonData;
            AircraftStateFlags stateFlags = TargetAircraft.AircraftStateFlags;
            Airport airport = ControllerAI.Airport;

            TextSpeakPhrase runwayTS = ScriptCommon.ReturnTextSpeakRunway(runwayId, ControllerAI.Region);

            // Any circuit direction text containing "right", in any case, gives "right". Anything
            // else gives "left".
            string dir = airport.GetCircuitDirection(runwayId).ToLowerInvariant().Contains("right") ? "right" : "left";

            // Return to VFR squawk if another code was assigned
            bool hasDiverted = !string.IsNullOrEmpty(stateFlags.assignedSquawk) && stateFlags.assignedSquawk != "1200";
            if (hasDiverted)
                stateFlags.assignedSquawk = "1200";

            string squawkClause = hasDiverted ? ", squawk VFR" : string.Empty;

            Script script = new Script(OnScriptComplete);
            atcComm = script.NewAtcCommunication();
            atcComm.transmission.NewPhrase(
                callsignText + ", make " + dir + " traffic runway " + runwayTS.text + ", report midfield downwind" + squawkClause + ".",
                callsignSpoken + ", make " + dir + " traffic runway " + runwayTS.speak + ", report midfield downwind" + squawkClause + "."
            );
            atcComm.infoBoxItemData.NewInfoBoxItem("Traffic Pattern", "Make " + dir + " traffic");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication();
            // The readback omits the runway and ends with the callsign.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Make " + dir + " traffic, report midfield downwind" + squawkClause + ", " + callsignText + ".",
                "Make " + dir + " traffic, report midfield downwind" + squawkClause + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator();
            evaluator.passOnAnyResponse = true;

            return script;
        }
    }
}
