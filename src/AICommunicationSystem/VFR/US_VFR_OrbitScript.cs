/*
 * Tells a VFR aircraft to make a 360-degree turn in the given direction. Three ATC wordings are
 * built, each with trafficClause before the closing period and reportTraffic after it. The
 * expected readback is "Three sixty", the direction and the callsign. Unlike the other instruction
 * scripts here, no info box item is added.
 */
using AICommunicationSystem.VFR;

namespace AICommunicationSystem.VFR
{
    public class US_VFR_OrbitScript : VFR_OrbitScriptBase
    {
        /// <summary>
        /// orbitDirection is passed in already resolved, for example "left", and is spoken
        /// verbatim.
        /// </summary>
        public US_VFR_OrbitScript(Aircraft targetAircraft, ControllerAI controllerAI, bool isProxy, string orbitDirection, string trafficInfo = "")
            : base(targetAircraft, controllerAI, isProxy, orbitDirection, trafficInfo)
        {
        }

        protected override void BuildOrbitCommunication(Script script)
        {
            atcComm = script.NewAtcCommunication(false);
            atcComm.transmission.NewPhrase(
                callsignText + ", make a " + orbitDirection + " three sixty turn" + trafficClause + "." + reportTraffic,
                callsignSpoken + ", make a " + orbitDirection + " three sixty turn" + trafficClause + "." + reportTraffic);
            atcComm.transmission.NewPhrase(
                callsignText + ", three sixty " + orbitDirection + trafficClause + "." + reportTraffic,
                callsignSpoken + ", three sixty " + orbitDirection + trafficClause + "." + reportTraffic);
            atcComm.transmission.NewPhrase(
                callsignText + ", make a " + orbitDirection + " three sixty" + trafficClause + "." + reportTraffic,
                callsignSpoken + ", make a " + orbitDirection + " three sixty" + trafficClause + "." + reportTraffic);

            pilotComm = script.NewPilotCommunication(false);
            // The readback follows the second ATC wording's order, direction after "three sixty",
            // whichever wording was used.
            action = pilotComm.NewAction(TargetAircraft, commonData, "Readback", true,
                "Three sixty " + orbitDirection + ", " + callsignText + ".",
                "Three sixty " + orbitDirection + ", " + callsignSpoken + ".");
            evaluator = action.parseEntry.NewEvaluator(true);
        }
    }
}
