/*
 * Instructs a VFR aircraft to extend its downwind leg and tells it the controller will call its
 * base turn. Three alternative wordings are given, each with trafficClause inserted after the
 * instruction and reportTraffic appended at the end. Either one can be empty, leaving the plain
 * instruction. The expected readback is "Extending downwind" and the callsign, and the base class
 * sets up the surrounding flow.
 */
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_ExtendDownwindScript : VFR_ExtendDownwindScriptBase
    {
        /// <summary>
        /// trafficInfo defaults to empty and is handed on unchanged to the base constructor.
        /// </summary>
        public US_VFR_ExtendDownwindScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, trafficInfo)
        {
        }

        protected override void BuildExtendDownwindCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication(false);
            // reportTraffic comes after the closing period, so a non-empty value must bring its
            // own leading space.
            atcComm.transmission.NewPhrase(
                callsignText + ", extend your downwind" + trafficClause + ", I'll call your base." + reportTraffic,
                callsignSpoken + ", extend your downwind" + trafficClause + ", I'll call your base." + reportTraffic);
            atcComm.transmission.NewPhrase(
                callsignText + ", continue downwind" + trafficClause + ", I'll call your base." + reportTraffic,
                callsignSpoken + ", continue downwind" + trafficClause + ", I'll call your base." + reportTraffic);
            atcComm.transmission.NewPhrase(
                callsignText + ", extend downwind" + trafficClause + ", expect base call shortly." + reportTraffic,
                callsignSpoken + ", extend downwind" + trafficClause + ", expect base call shortly." + reportTraffic);
            atcComm.infoBoxItemData.NewInfoBoxItem("Instruction", "Extend downwind");
            atcComm.infoBoxItemData.additive = false;

            pilotComm = script.NewPilotCommunication(false);
            // The readback leaves out the traffic clause and any traffic-in-sight report; only the
            // extension and callsign are expected.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Extending downwind, " + callsignText + ".",
                "Extending downwind, " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true);
        }
    }
}
